using System.IO.Compression;
using System.Text.Json.Nodes;
using Zallator.Core.Net;
using Zallator.Core.Util;

namespace Zallator.Core.Minecraft;

/// <summary>Файлы игры по версии: client.jar, библиотеки и нативы, ресурсы (assets).</summary>
public sealed class GameFilesInstaller
{
    /// <summary>
    /// Object URLs are this base plus a two-character hash folder plus the full hash.
    /// </summary>
    public const string ResourcesUrl = "https://resources.download.minecraft.net/";

    private readonly GamePaths paths;
    private readonly Downloader downloader;

    public GameFilesInstaller(GamePaths paths, Downloader downloader)
    {
        this.paths = paths;
        this.downloader = downloader;
    }

    /// <summary>client.jar и все библиотеки с адресом, нативы тоже; шаг "client".</summary>
    public async Task EnsureClientAsync(ResolvedVersion version, bool verify, StageReporter reporter, CancellationToken ct)
    {
        var items = new List<DownloadItem>();
        // The client jar is stored under JarVersionId rather than Id. BuildClasspath falls back to
        // the same path when no jar exists for Id.
        if (version.ClientJar is { } jar)
            items.Add(new DownloadItem(jar.Url, paths.VersionJar(version.JarVersionId), jar.Size) { Sha1 = jar.Sha1 });
        // Libraries without a URL are not downloaded here. MissingGeneratedLibraries reports the
        // ones whose files are absent.
        items.AddRange(version.Libraries.Where(l => !string.IsNullOrEmpty(l.Url))
            .Select(l => new DownloadItem(l.Url!, paths.Library(l.Path), l.Size) { Sha1 = l.Sha1 }));
        reporter.Status("client", "Проверка файлов Minecraft", version.Id, -1);
        // Deduplicating by target path fetches each file once, and the first item for a path wins.
        await DownloadMissingAsync(items.DistinctBy(i => i.Path).ToList(), verify, reporter, "client",
            "Загрузка Minecraft " + version.JarVersionId, ct).ConfigureAwait(false);
    }

    /// <summary>Индекс ресурсов и его объекты; для «virtual» и «map_to_resources» — копия в assets/virtual/ID.</summary>
    public async Task EnsureAssetsAsync(ResolvedVersion version, bool verify, StageReporter reporter, CancellationToken ct)
    {
        if (version.AssetIndex is not { } index || string.IsNullOrEmpty(version.AssetsId)) return;
        reporter.Status("assets", "Проверка ресурсов", version.AssetsId, -1);
        var indexPath = Path.Combine(paths.AssetIndexes, version.AssetsId + ".json");
        var indexItem = new DownloadItem(index.Url, indexPath, index.Size) { Sha1 = index.Sha1 };
        // The index is checked with the third argument fixed to true, whatever `verify` is,
        // because its contents are parsed right after.
        if (!await Downloader.IsValidAsync(indexPath, indexItem, true, ct).ConfigureAwait(false))
            await downloader.DownloadAsync(indexItem, new TransferTracker(0), ct).ConfigureAwait(false);

        var json = JsonNode.Parse(await File.ReadAllTextAsync(indexPath, ct).ConfigureAwait(false)) as JsonObject
                   ?? throw new InvalidDataException("Повреждён индекс ресурсов " + version.AssetsId);
        // A missing "objects" gives an empty list and a missing "size" gives -1. An entry without
        // "hash" throws.
        var objects = (json["objects"] as JsonObject ?? []).Select(o => (Name: o.Key,
            Hash: o.Value!["hash"]!.GetValue<string>(), Size: o.Value["size"]?.GetValue<long>() ?? -1)).ToList();
        // Objects with equal content share one hash and are fetched once. The hash also serves as
        // the expected SHA-1. For example, hash "ab12…" goes to "…/ab/ab12…".
        var items = objects.DistinctBy(o => o.Hash).Select(o => new DownloadItem(ResourcesUrl + o.Hash[..2] + "/" + o.Hash,
            ObjectPath(o.Hash), o.Size) { Sha1 = o.Hash }).ToList();
        await DownloadMissingAsync(items, verify, reporter, "assets", "Загрузка ресурсов", ct).ConfigureAwait(false);

        // The virtual copy is made only when "virtual" or "map_to_resources" is true.
        if (json["virtual"]?.GetValue<bool>() != true && json["map_to_resources"]?.GetValue<bool>() != true) return;
        var virtualDir = Path.Combine(paths.Assets, "virtual", version.AssetsId);
        // This uses the full list, not the deduplicated one, because several names may point to
        // one hash.
        foreach (var (name, hash, size) in objects)
        {
            var target = Fs.SafeCombine(virtualDir, name);
            // A size of -1 never equals a file length, so objects without a size are copied again
            // on every run.
            if (File.Exists(target) && new FileInfo(target).Length == size) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(ObjectPath(hash), target, true);
        }
    }

    /// <summary>Библиотеки без адреса, чьих файлов нет: их делают процессоры Forge.</summary>
    public IReadOnlyList<LibraryFile> MissingGeneratedLibraries(ResolvedVersion version) =>
        version.Libraries.Where(l => string.IsNullOrEmpty(l.Url) && !File.Exists(paths.Library(l.Path))).ToList();

    /// <summary>Распаковывает нативы без исключённых записей в новую папку под natives/ и отдаёт её путь.</summary>
    public string PrepareNatives(ResolvedVersion version)
    {
        // Older native folders of this version are removed. A folder that cannot be deleted is
        // left as is so the launch still proceeds.
        if (Directory.Exists(paths.Natives))
            foreach (var old in Directory.EnumerateDirectories(paths.Natives, version.Id + "-*"))
                try { Directory.Delete(old, true); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

        // An 8-hex random suffix gives a fresh folder per launch, so it never collides with a
        // folder that was not deleted.
        var dir = Path.Combine(paths.Natives, version.Id + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        foreach (var lib in version.Libraries.Where(l => l.IsNative))
        {
            using var zip = ZipFile.OpenRead(paths.Library(lib.Path));
            foreach (var entry in zip.Entries)
            {
                // Directory entries are skipped. Exclusions are ordinal prefix matches, so one
                // prefix drops a whole subtree.
                if (entry.FullName.EndsWith('/') || lib.ExtractExclude.Any(x => entry.FullName.StartsWith(x, StringComparison.Ordinal)))
                    continue;
                var target = Fs.SafeCombine(dir, entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, true);
            }
        }
        return dir;
    }

    private string ObjectPath(string hash) => Path.Combine(paths.AssetObjects, hash[..2], hash);

    private async Task DownloadMissingAsync(List<DownloadItem> items, bool verify, StageReporter reporter, string step, string title, CancellationToken ct)
    {
        var missing = await Downloader.SelectMissingAsync(items, verify, ct).ConfigureAwait(false);
        if (missing.Count == 0) return;
        // Unknown sizes (-1) count as 0 toward the byte total.
        var tracker = new TransferTracker(missing.Sum(i => Math.Max(0, i.Size)), missing.Count);
        await reporter.TrackAsync(step, title, tracker, () => downloader.RunAsync(missing, tracker, ct), ct).ConfigureAwait(false);
    }
}
