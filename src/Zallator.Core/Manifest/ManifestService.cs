/*
 * Loads the launcher manifest by trying each non-blank URL in order, resolving Yandex Disk public
 * links to a download URL first, and returns the first copy that parses and validates. If every
 * URL fails, the cached copy is used when URLs were configured and the file exists; otherwise, or
 * if it is corrupt, the embedded JSON is parsed. The result records which source won and an
 * optional user warning.
 */
using System.Text.Json;
using Zallator.Core.Net;
using Zallator.Core.Util;

namespace Zallator.Core.Manifest;

public sealed record ManifestResult(LauncherManifest Manifest, string Source, string? Warning);

public sealed class ManifestService
{
    private readonly string embeddedJson;
    private readonly IReadOnlyList<string> urls;
    private readonly string cachePath;

    public ManifestService(string embeddedJson, IReadOnlyList<string> urls, string cachePath)
    {
        this.embeddedJson = embeddedJson;
        this.urls = urls;
        this.cachePath = cachePath;
    }

    public static LauncherManifest Parse(string json)
    {
        // A JSON literal null deserializes to null and is turned into an InvalidDataException.
        var m = JsonSerializer.Deserialize<LauncherManifest>(json, Fs.Json)
                ?? throw new InvalidDataException("Пустой манифест");
        Validate(m);
        return m;
    }

    public static void Validate(LauncherManifest manifest)
    {
        foreach (var s in manifest.Servers)
        {
            if (string.IsNullOrWhiteSpace(s.Id)) throw new InvalidDataException("У сервера не указан id");
            // Only enabled servers must reference an existing pack; a disabled one may name a
            // missing pack.
            if (s.Enabled && !manifest.Packs.ContainsKey(s.Pack))
                throw new InvalidDataException($"Сервер «{s.Name}» ссылается на неизвестную сборку «{s.Pack}»");
            // Rejects ports such as 0 or 70000.
            if (s.Port is < 1 or > 65535)
                throw new InvalidDataException($"У сервера «{s.Name}» неверный порт {s.Port}");
        }
    }

    /// <summary>Манифест, запечённый в саму программу: последняя линия обороны.</summary>
    public LauncherManifest Embedded() => Parse(embeddedJson);

    public async Task<ManifestResult> LoadAsync(CancellationToken ct)
    {
        string? lastError = null;
        foreach (var url in urls.Where(u => !string.IsNullOrWhiteSpace(u)))
        {
            try
            {
                var fetchUrl = YandexDisk.IsPublicLink(url)
                    ? await YandexDisk.ResolveDownloadUrlAsync(url, null, ct).ConfigureAwait(false)
                    : url;
                var json = await Http.GetStringAsync(fetchUrl, ct, TimeSpan.FromSeconds(12)).ConfigureAwait(false);
                var manifest = Parse(json);
                // The cache is written only after Parse succeeded, so invalid JSON never
                // overwrites a good cached copy.
                Fs.TryWriteAllTextAtomic(cachePath, json);
                Log.Info("Манифест загружен: " + Http.Shorten(url));
                return new ManifestResult(manifest, "remote", null);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // The catch filter lets cancellation via ct propagate, while other errors,
                // including an OperationCanceledException that did not come from ct, fall through
                // to the next URL.
                lastError = ex.Message;
                Log.Warn("Манифест по ссылке " + Http.Shorten(url) + " недоступен: " + ex.Message);
            }
        }

        // Закэшированный — новее запечённого, его и берём.
        if (urls.Count > 0 && File.Exists(cachePath))
        {
            try
            {
                var json = await File.ReadAllTextAsync(cachePath, ct).ConfigureAwait(false);
                var manifest = Parse(json);
                return new ManifestResult(manifest, "cache",
                    "Не удалось обновить список серверов — показан сохранённый.");
            }
            catch (Exception ex) when (ex is JsonException or InvalidDataException or IOException)
            {
                Log.Warn("Сохранённый манифест повреждён: " + ex.Message);
            }
        }

        // With no URLs lastError stays null, so no warning is shown; if the embedded JSON itself
        // fails validation, this throws.
        return new ManifestResult(Embedded(), "embedded",
            lastError == null ? null : "Не удалось обновить список серверов.");
    }
}
