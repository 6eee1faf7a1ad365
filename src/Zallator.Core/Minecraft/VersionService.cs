using System.Text.Json;
using System.Text.Json.Nodes;
using Zallator.Core.Net;
using Zallator.Core.Util;

namespace Zallator.Core.Minecraft;

/// <summary>
/// Манифест версий Mojang и файлы версий (version.json / inheritsFrom).
/// </summary>
public sealed class VersionService
{
    public const string ManifestUrl = "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json";

    private readonly GamePaths paths;
    private readonly Downloader downloader;
    private JsonObject? manifest;
    private DateTime manifestFetchedAt;

    public VersionService(GamePaths paths, Downloader downloader)
    {
        this.paths = paths;
        this.downloader = downloader;
    }

    private string ManifestCachePath => Path.Combine(paths.Cache, "version_manifest_v2.json");

    public async Task<JsonObject?> GetManifestAsync(CancellationToken ct)
    {
        // The in-memory manifest is reused for 30 minutes.
        if (manifest is not null && DateTime.UtcNow - manifestFetchedAt < TimeSpan.FromMinutes(30))
            return manifest;
        try
        {
            string text = await Http.GetStringAsync(ManifestUrl, ct).ConfigureAwait(false);
            manifest = JsonNode.Parse(text) as JsonObject;
            manifestFetchedAt = DateTime.UtcNow;
            Fs.TryWriteAllTextAtomic(ManifestCachePath, text);
            return manifest;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            Log.Warn("Манифест версий Mojang недоступен: " + ex.Message);
            if (File.Exists(ManifestCachePath))
            {
                string text = await File.ReadAllTextAsync(ManifestCachePath, ct).ConfigureAwait(false);
                manifest = JsonNode.Parse(text) as JsonObject;
                // Backdating by 25 minutes means a cached copy is reused for only 5 minutes before
                // the network is tried again.
                manifestFetchedAt = DateTime.UtcNow - TimeSpan.FromMinutes(25);
                return manifest;
            }
            // Returns null when neither the network nor the cache gives a manifest.
            return null;
        }
    }

    public async Task<JsonObject> EnsureVersionJsonAsync(string id, CancellationToken ct)
    {
        string path = paths.VersionJson(id);
        var man = await GetManifestAsync(ct).ConfigureAwait(false);
        var entry = (man?["versions"] as JsonArray)?.OfType<JsonObject>()
            .FirstOrDefault(v => v["id"]?.GetValue<string>() == id);
        if (entry is null)
        {
            // An id missing from the manifest, or no manifest at all, is served from a local file
            // if one exists.
            if (File.Exists(path)) return Load(id);
            throw new InvalidOperationException(man is null
                ? $"Нет связи с серверами Mojang, а версия {id} ещё не скачана. Проверьте интернет."
                : $"Версия Minecraft {id} не найдена.");
        }
        string url = entry["url"]!.GetValue<string>();
        string? sha1 = entry["sha1"]?.GetValue<string>();
        var item = new DownloadItem(url, path) { Sha1 = sha1 };
        // The full hash is checked on every call; the file is downloaded only when missing or
        // mismatched.
        if (!await Downloader.IsValidAsync(path, item, true, ct).ConfigureAwait(false))
            await downloader.DownloadAsync(item, new TransferTracker(0), ct).ConfigureAwait(false);
        return Load(id);
    }

    public bool IsInstalled(string id) => File.Exists(paths.VersionJson(id));

    public JsonObject Load(string id)
    {
        string path = paths.VersionJson(id);
        return JsonNode.Parse(File.ReadAllText(path)) as JsonObject
            ?? throw new InvalidDataException("Повреждён файл версии " + id);
    }

    /// <summary>Цепочка версий от конечной к корневой (id от child к parent).</summary>
    public List<JsonObject> LoadChain(string id)
    {
        var chain = new List<JsonObject>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (string? current = id; current is not null; )
        {
            // A repeated id throws instead of looping forever. A missing parent file throws from
            // Load.
            if (!seen.Add(current)) throw new InvalidDataException("Циклическое наследование версий: " + current);
            var doc = Load(current);
            chain.Add(doc);
            // The chain ends at a version without inheritsFrom.
            current = doc["inheritsFrom"]?.GetValue<string>();
        }
        return chain;
    }
}
