using System.Net;
using System.Text.Json.Nodes;

namespace Zallator.Core.Net;

/// <summary>
/// Общий HttpClient лаунчера. Переменная ZALLATOR_MIRROR (Mirror) направляет каждый запрос
/// https://HOST/PATH на MIRROR/HOST/PATH — так запуски и тесты на машине без сети ходят к заменам серверов.
/// </summary>
public static class Http
{
    public static string? Mirror { get; set; } = Environment.GetEnvironmentVariable("ZALLATOR_MIRROR");

    public static readonly HttpClient Client = CreateClient();

    private static HttpClient CreateClient()
    {
        var client = new HttpClient(new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        }) { Timeout = Timeout.InfiniteTimeSpan };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Zallator/1.0");
        return client;
    }

    /// <summary>Адрес, по которому запрос уходит на самом деле: с зеркалом — MIRROR/HOST/PATH.</summary>
    public static string Resolve(string url) =>
        string.IsNullOrEmpty(Mirror) || !Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps
            ? url
            : Mirror.TrimEnd('/') + "/" + uri.Host + uri.PathAndQuery;

    public static async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (response.IsSuccessStatusCode) return response;
        response.Dispose();
        throw new HttpRequestException($"Сервер ответил {(int)response.StatusCode} на {Shorten(request.RequestUri!.ToString())}",
            null, response.StatusCode);
    }

    public static async Task<string> GetStringAsync(string url, CancellationToken ct, TimeSpan? timeout = null)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout ?? TimeSpan.FromSeconds(30));
        using var response = await SendAsync(new HttpRequestMessage(HttpMethod.Get, Resolve(url)), cts.Token).ConfigureAwait(false);
        return await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
    }

    public static async Task<JsonNode> GetJsonAsync(string url, CancellationToken ct) =>
        JsonNode.Parse(await GetStringAsync(url, ct).ConfigureAwait(false))
        ?? throw new InvalidDataException("Пустой ответ " + Shorten(url));

    /// <summary>Хост и путь адреса — для строк лога, без параметров и ключей.</summary>
    public static string Shorten(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host + uri.AbsolutePath : url;
}
