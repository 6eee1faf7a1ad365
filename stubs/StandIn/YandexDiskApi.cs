// Stand-in for Yandex Disk's public download API (GET /cloud-api.yandex.net/v1/disk/public/resources/download
// ?public_key=LINK[&path=P]). A public link https://HOST/d/KEY stands for the file (or folder) stored at
// CONTENT/HOST/d/KEY; the answer's href is this host's own address of that file, as the real API answers
// with its downloader's.
using System.Net;
using System.Text.Json.Nodes;

namespace Zallator.StandIn;

public static class YandexDiskApi
{
    public const string Path = "/cloud-api.yandex.net/v1/disk/public/resources/download";

    public static async Task HandleAsync(HttpListenerContext context, string root, string baseUrl)
    {
        var key = context.Request.QueryString["public_key"];
        var inner = context.Request.QueryString["path"];
        string? relative = null;
        if (Uri.TryCreate(key, UriKind.Absolute, out var link))
            relative = (link.Host + link.AbsolutePath.TrimEnd('/') + (string.IsNullOrEmpty(inner) ? "" : "/" + inner.TrimStart('/'))).Replace("//", "/");
        var file = relative is null ? null : System.IO.Path.GetFullPath(System.IO.Path.Combine(root, relative));
        if (file is null || !file.StartsWith(root + System.IO.Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
        {
            await StandInHost.WriteAsync(context.Response, 404, "application/json", new JsonObject
            {
                ["message"] = "Не удалось найти запрошенный ресурс.",
                ["description"] = "Resource not found.",
                ["error"] = "DiskNotFoundError",
            }.ToJsonString());
            return;
        }
        await StandInHost.WriteAsync(context.Response, 200, "application/json", new JsonObject
        {
            ["href"] = baseUrl + "/" + string.Join('/', relative!.Split('/').Select(Uri.EscapeDataString)),
            ["method"] = "GET",
            ["templated"] = false,
        }.ToJsonString());
    }
}
