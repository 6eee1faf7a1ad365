// Stand-in for the site's account API (auth.apiUrl): POST {apiUrl}/login, {apiUrl}/license, {apiUrl}/game-token.
// Accounts come from CONTENT/accounts.json: [{"login","password","username","uuid","microsoftAccount"}].
// A licence server's stand-in: the licence check always refuses.
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json.Nodes;

namespace Zallator.StandIn;

public sealed class AccountSite
{
    private readonly string root;
    private readonly ConcurrentDictionary<string, string> sessions = new();

    public AccountSite(string root) => this.root = root;

    public async Task HandleAsync(HttpListenerContext context, string path)
    {
        JsonObject body;
        try { body = JsonNode.Parse(context.Request.InputStream) as JsonObject ?? []; }
        catch (System.Text.Json.JsonException) { body = []; }
        var bearer = context.Request.Headers["Authorization"] is { } auth && auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth[7..] : null;
        var user = bearer is not null && sessions.TryGetValue(bearer, out var name) ? name : null;
        var (status, answer) = path[(path.LastIndexOf('/') + 1)..] switch
        {
            "login" => Login(body["login"]?.GetValue<string>(), body["password"]?.GetValue<string>()),
            "license" when user is not null => (403, Error("Лицензия Minecraft не подтверждена.")),
            "game-token" when user is not null => (200, new JsonObject { ["gameToken"] = Guid.NewGuid().ToString("N") }),
            "license" or "game-token" => (401, Error("Войдите заново.")),
            _ => (404, Error("Нет такого метода.")),
        };
        await StandInHost.WriteAsync(context.Response, status, "application/json", answer.ToJsonString());
    }

    private (int, JsonObject) Login(string? login, string? password)
    {
        var file = Path.Combine(root, "accounts.json");
        var account = (File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) as JsonArray : null)?.OfType<JsonObject>()
            .FirstOrDefault(a => a["login"]?.GetValue<string>() == login && a["password"]?.GetValue<string>() == password);
        if (login is null || account is null) return (401, Error("Неверный логин или пароль."));
        var token = Guid.NewGuid().ToString("N");
        sessions[token] = login;
        return (200, new JsonObject
        {
            ["username"] = account["username"]?.GetValue<string>() ?? login,
            ["uuid"] = account["uuid"]?.GetValue<string>(),
            ["accessToken"] = token,
            ["microsoftAccount"] = account["microsoftAccount"]?.GetValue<string>(),
        });
    }

    private static JsonObject Error(string message) => new() { ["message"] = message };
}
