/*
 * Installs a Java runtime component under paths.Runtime/<component>, using a published runtime
 * catalog and that component's file manifest. A marker JSON in the runtime directory records the
 * component, version name and manifest SHA-1. With that marker, EnsureAsync can return with no
 * network access, or after reading the catalog when the manifest hash is unchanged. If the catalog
 * cannot be fetched but a marker and javaw.exe exist, the installed runtime is used as-is.
 * Otherwise only files chosen by Downloader.SelectMissingAsync are downloaded, and the marker is
 * written once javaw.exe is confirmed present.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Zallator.Core.Net;
using Zallator.Core.Util;

namespace Zallator.Core.Minecraft;

/// <summary>
/// JavaExe and JavawExe point to bin/java.exe and bin/javaw.exe inside Directory. Version is the
/// catalog's version name, or the component name when the catalog gives none.
/// </summary>
public sealed record JavaInstallation(string Directory, string JavaExe, string JavawExe, string Version);

/// <summary>Установка официального Java Runtime от Mojang (каталог runtime/&lt;component&gt;).</summary>
public sealed class JavaRuntimeInstaller
{
    /// <summary>Стабильный каталог Java Runtime от Mojang.</summary>
    public const string RuntimesUrl = "https://launchermeta.mojang.com/v1/products/java-runtime/2ec0cc96c44e5a76b9c8b7c39df7210883d12871/all.json";

    private readonly GamePaths paths;
    private readonly Downloader downloader;

    public JavaRuntimeInstaller(GamePaths paths, Downloader downloader)
    {
        this.paths = paths;
        this.downloader = downloader;
    }

    /// <summary>Имя платформы в метаданных Mojang.</summary>
    private static string Platform =>
        RuntimeInformation.OSArchitecture switch
        {
            Architecture.X86 => "windows-x86",
            Architecture.Arm64 => "windows-arm64",
            _ => "windows-x64"
        };

    /// <summary>
    /// The verify flag skips both marker shortcuts and is passed to the manifest check and to
    /// SelectMissingAsync.
    /// </summary>
    public async Task<JavaInstallation> EnsureAsync(
        string component, bool verify, StageReporter reporter, CancellationToken ct)
    {
        var dir = Path.Combine(paths.Runtime, component);
        var markerPath = Path.Combine(dir, ".zallator-runtime.json");
        var marker = Fs.ReadJson<Marker>(markerPath);
        var java = Path.Combine(dir, "bin", "java.exe");
        var javaw = Path.Combine(dir, "bin", "javaw.exe");

        // First shortcut, with no network access: a marker exists, both executables exist, and no
        // verification was asked for.
        if (marker != null && File.Exists(javaw) && File.Exists(java) && !verify) return new(dir, java, javaw, marker.Version);

        reporter.Status("java", "Проверка Java", component, -1);
        JsonNode root;
        // The fallback catches any error except cancellation, but only when a marker and javaw.exe
        // exist; otherwise the error propagates.
        try { root = await Http.GetJsonAsync(RuntimesUrl, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException && marker != null && File.Exists(javaw))
        {
            Log.Warn("Список Java недоступен, использую установленную: " + ex.Message);
            return new(dir, java, javaw, marker.Version);
        }
        // The catalog is indexed by platform, then component, then an array whose first entry is
        // used. A missing platform, a missing component or an empty array throws.
        if (root[Platform]?[component] is not JsonArray entries || entries.FirstOrDefault() is not JsonNode entry)
            throw new InvalidOperationException($"Mojang не публикует Java «{component}» для {Platform}.");
        var manifestUrl = entry["manifest"]!["url"]!.GetValue<string>();
        // A missing SHA-1 becomes the empty string, and a missing version name falls back to the
        // component name.
        var manifestSha1 = entry["manifest"]?["sha1"]?.GetValue<string>() ?? "";
        var versionName = entry["version"]?["name"]?.GetValue<string>() ?? component;

        // Second shortcut: the marker's manifest hash equals the catalog's, so the installed files
        // are assumed current without checking them.
        if (!verify && marker?.ManifestSha1 == manifestSha1 && File.Exists(javaw))
            return new(dir, java, javaw, marker.Version);

        // The manifest is cached at paths.Cache/java/<component>.json and downloaded again only
        // when IsValidAsync rejects the cached copy against the expected SHA-1.
        var manifestPath = Path.Combine(paths.Cache, "java", component + ".json");
        var manifestItem = new DownloadItem(manifestUrl, manifestPath, -1) { Sha1 = manifestSha1 };
        if (!await Downloader.IsValidAsync(manifestPath, manifestItem, true, ct).ConfigureAwait(false))
            await downloader.DownloadAsync(manifestItem, new TransferTracker(0, 0), ct).ConfigureAwait(false);

        var manifest = JsonNode.Parse(await File.ReadAllTextAsync(manifestPath, ct).ConfigureAwait(false))?["files"]
                       as JsonObject ?? throw new InvalidDataException("Повреждён манифест Java");
        var jobs = new List<DownloadItem>();
        // Directory entries are created at once. Only "file" entries with a raw download become
        // jobs; other entry types and files with no raw download are skipped.
        foreach (var (relPath, node) in manifest)
        {
            var type = node?["type"]?.GetValue<string>();
            var target = Fs.SafeCombine(dir, relPath);
            if (type == "directory")
            {
                Directory.CreateDirectory(target);
                continue;
            }
            if (type != "file" || node!["downloads"]?["raw"] is not JsonObject raw) continue;
            jobs.Add(new DownloadItem(raw["url"]!.GetValue<string>(), target,
                raw["size"]?.GetValue<long>() ?? -1)
            { Sha1 = raw["sha1"]?.GetValue<string>() });
        }
        var missing = await Downloader.SelectMissingAsync(jobs, verify, ct).ConfigureAwait(false);
        if (missing.Count > 0)
        {
            // Unknown sizes (-1) count as 0 in the byte total: sizes 100, -1 and 50 give 150 bytes
            // over 3 files.
            var tracker = new TransferTracker(missing.Sum(i => Math.Max(0, i.Size)), missing.Count);
            await reporter.TrackAsync("java", "Загрузка Java " + versionName, tracker,
                () => downloader.RunAsync(missing, tracker, ct), ct).ConfigureAwait(false);
        }
        // javaw.exe is the only file checked to decide whether the install is complete.
        if (!File.Exists(javaw))
            throw new InvalidOperationException("Java установлена не полностью: нет javaw.exe");

        // Written only after that check, so a run that fails earlier leaves any previous marker
        // with its older hash, and the next run does not take the hash shortcut.
        Fs.WriteJson(markerPath, new Marker { Component = component, Version = versionName, ManifestSha1 = manifestSha1 });
        Log.Info("Java " + versionName + " готова: " + javaw);
        return new(dir, java, javaw, versionName);
    }

    /// <summary>
    /// On-disk form of the marker; ManifestSha1 drives the second shortcut and Version is returned
    /// by both shortcuts.
    /// </summary>
    private sealed class Marker
    {
        public string Component { get; set; } = "";
        public string Version { get; set; } = "";
        public string ManifestSha1 { get; set; } = "";
    }
}
