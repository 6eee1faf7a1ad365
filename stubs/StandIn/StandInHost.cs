// Stand-in HTTP host for the servers Zallator talks to, on 127.0.0.1 only:
// - a file host for the mirror: GET /HOST/PATH serves CONTENT/HOST/PATH (Mojang, Forge, the project's files);
// - Yandex Disk's public download API (YandexDiskApi);
// - the site's account API (AccountSite): POST …/login, …/license, …/game-token;
// - a Minecraft server's status over TCP (GameServer).
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Zallator.StandIn;

public sealed class StandInHost : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly GameServer? game;
    private readonly AccountSite accounts;

    /// <summary>httpPort 0 — a free port; gamePort 0 — a free port, -1 — no game server.</summary>
    public StandInHost(string contentRoot, int httpPort, int gamePort, GameStatus status)
    {
        ContentRoot = Path.GetFullPath(contentRoot);
        HttpPort = httpPort > 0 ? httpPort : FreePort();
        accounts = new AccountSite(ContentRoot);
        listener.Prefixes.Add($"http://127.0.0.1:{HttpPort}/");
        listener.Start();
        _ = Task.Run(AcceptAsync);
        if (gamePort >= 0) game = new GameServer(gamePort, status);
    }

    public string ContentRoot { get; }
    public int HttpPort { get; }
    public int GamePort => game?.Port ?? -1;
    public string BaseUrl => $"http://127.0.0.1:{HttpPort}";

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task AcceptAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath);
            if (path.StartsWith(YandexDiskApi.Path, StringComparison.Ordinal))
                await YandexDiskApi.HandleAsync(context, ContentRoot, BaseUrl);
            else if (context.Request.HttpMethod == "POST")
                await accounts.HandleAsync(context, path);
            else
                await ServeFileAsync(response, path);
        }
        catch (Exception e) when (e is IOException or HttpListenerException or InvalidOperationException)
        {
            Console.Error.WriteLine("StandIn: " + e.Message);
        }
        finally
        {
            try { response.Close(); } catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { }
        }
    }

    private async Task ServeFileAsync(HttpListenerResponse response, string path)
    {
        var file = Path.GetFullPath(Path.Combine(ContentRoot, path.TrimStart('/')));
        if (!file.StartsWith(ContentRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
        {
            await WriteAsync(response, 404, "text/plain", "Not Found");
            return;
        }
        var bytes = await File.ReadAllBytesAsync(file);
        response.ContentType = "application/octet-stream";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
    }

    public static async Task WriteAsync(HttpListenerResponse response, int status, string type, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        response.StatusCode = status;
        response.ContentType = type + "; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
    }

    public void Dispose()
    {
        listener.Close();
        game?.Dispose();
    }
}
