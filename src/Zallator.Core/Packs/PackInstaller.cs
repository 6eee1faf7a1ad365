using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Zallator.Core.Manifest;
using Zallator.Core.Net;
using Zallator.Core.Util;

namespace Zallator.Core.Packs;

/// <summary>
/// Архив сборки и её отдельные файлы в папке экземпляра — по правилам PackInfo. Метка .zallator-pack.json
/// называет источник установленной сборки и её файлы с SHA-1.
/// </summary>
public sealed class PackInstaller
{
    private const string MarkerName = ".zallator-pack.json";

    private readonly GamePaths paths;
    private readonly Downloader downloader;

    public PackInstaller(GamePaths paths, Downloader downloader)
    {
        this.paths = paths;
        this.downloader = downloader;
    }

    public static bool IsInstalled(string instanceDir) => ReadMarker(instanceDir) is not null;

    public async Task EnsureAsync(string packId, PackInfo pack, string instance, bool verify, StageReporter reporter, CancellationToken ct)
    {
        var source = pack.Source ?? throw new InvalidOperationException("У сборки нет архива");
        if (!verify && ReadMarker(instance) is { } marker && marker.Names(source)) return;
        var archive = await EnsureArchiveAsync(packId, pack, reporter, ct).ConfigureAwait(false);
        Install(archive, pack, instance, reporter);
    }

    /// <summary>Отдельные файлы сборки: качаются в свой Path, если их нет или они не сходятся.</summary>
    public async Task EnsureExtraFilesAsync(PackInfo pack, string instance, bool verify, StageReporter reporter, CancellationToken ct)
    {
        if (pack.ExtraFiles.Count == 0) return;
        reporter.Status("pack", "Проверка файлов сборки", pack.Name, -1);
        var items = pack.ExtraFiles.Select(f => new DownloadItem(f.Url, Fs.SafeCombine(instance, f.Path), f.Size ?? -1) { Sha1 = f.Sha1 });
        var missing = await Downloader.SelectMissingAsync(items, verify, ct).ConfigureAwait(false);
        if (missing.Count == 0) return;
        var resolved = new List<DownloadItem>();
        foreach (var item in missing)
            resolved.Add(YandexDisk.IsPublicLink(item.Url)
                ? item with { Url = await YandexDisk.ResolveDownloadUrlAsync(item.Url, null, ct).ConfigureAwait(false) }
                : item);
        var tracker = new TransferTracker(resolved.Sum(i => Math.Max(0, i.Size)), resolved.Count);
        await reporter.TrackAsync("pack", "Загрузка файлов сборки", tracker, () => downloader.RunAsync(resolved, tracker, ct), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Сборка разошлась с установленной — метка называет другой источник, или файлы под StrictPaths пропали,
    /// изменены или лишние: восстанавливает её из архива в кэше (скачивая заново, если кэш очищен).
    /// </summary>
    public async Task CatchUpAsync(string packId, PackInfo pack, string instance, StageReporter reporter, Action reopen, Action complete, CancellationToken ct)
    {
        var source = pack.Source ?? throw new InvalidOperationException("У сборки нет архива");
        var marker = ReadMarker(instance);
        var drift = marker is null || !marker.Names(source) ? "установлена другая версия" : await StrictDriftAsync(marker, pack, instance, ct).ConfigureAwait(false);
        if (drift is null) return;
        Log.Info($"Сборка {packId} разошлась с опубликованной ({drift}), восстанавливаю");
        reopen();
        var archive = await EnsureArchiveAsync(packId, pack, reporter, ct).ConfigureAwait(false);
        Install(archive, pack, instance, reporter);
        complete();
    }

    private static async Task<string?> StrictDriftAsync(Marker marker, PackInfo pack, string instance, CancellationToken ct)
    {
        if (pack.StrictPaths.Count == 0) return null;
        var strict = marker.Files.Where(f => Under(pack.StrictPaths, f.Key) && !Kept(pack, f.Key))
            .Select(f => new DownloadItem("", Fs.SafeCombine(instance, f.Key)) { Sha1 = f.Value });
        if ((await Downloader.SelectMissingAsync(strict, true, ct).ConfigureAwait(false)).FirstOrDefault() is { } changed)
            return "изменён или удалён " + Path.GetRelativePath(instance, changed.Path);
        return FilesUnder(instance, pack.StrictPaths).FirstOrDefault(f => !marker.Files.ContainsKey(f) && !Kept(pack, f)) is { } extra
            ? "лишний " + extra
            : null;
    }

    /// <summary>Архив сборки в cache/packs, проверенный по Size и Sha256 или Sha1.</summary>
    private async Task<string> EnsureArchiveAsync(string packId, PackInfo pack, StageReporter reporter, CancellationToken ct)
    {
        var source = pack.Source!;
        var key = Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes($"{source.Url}|{source.Version}|{source.Size}|{source.Sha256}|{source.Sha1}")))[..12];
        var item = new DownloadItem(source.Url!, Path.Combine(paths.Cache, "packs", $"{packId}-{key}.{source.Type}"), source.Size ?? -1)
        {
            Sha256 = source.Sha256,
            Sha1 = source.Sha1,
        };
        reporter.Status("pack", "Проверка сборки", pack.Name, -1);
        if (await Downloader.IsValidAsync(item.Path, item, true, ct).ConfigureAwait(false)) return item.Path;
        if (YandexDisk.IsPublicLink(item.Url))
            item = item with { Url = await YandexDisk.ResolveDownloadUrlAsync(item.Url, null, ct).ConfigureAwait(false) };
        var tracker = new TransferTracker(Math.Max(0, item.Size), 1);
        await reporter.TrackAsync("pack", "Загрузка сборки " + pack.Name, tracker, () => downloader.DownloadAsync(item, tracker, ct), ct).ConfigureAwait(false);
        return item.Path;
    }

    /// <summary>
    /// Распаковка по правилам: StripRoot срезает единственную верхнюю папку; Exclude, раз появившись, не
    /// перезаписываются; KeepIfExists пишутся, только если их нет; в ManagedDirs и StrictPaths удаляется то,
    /// чего в сборке больше нет (кроме Exclude и отдельных файлов сборки).
    /// </summary>
    private static void Install(string archive, PackInfo pack, string instance, StageReporter reporter)
    {
        reporter.Status("pack", "Распаковка сборки", pack.Name, -1);
        using var zip = ZipFile.OpenRead(archive);
        var entries = zip.Entries.Where(e => !e.FullName.EndsWith('/')).ToList();
        var prefix = "";
        if (pack.Source!.StripRoot && entries.Count > 0 && entries.All(e => e.FullName.Contains('/'))
            && entries.Select(e => e.FullName[..e.FullName.IndexOf('/')]).Distinct().Count() == 1)
            prefix = entries[0].FullName[..(entries[0].FullName.IndexOf('/') + 1)];

        var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var done = 0;
        foreach (var entry in entries)
        {
            var relative = entry.FullName[prefix.Length..];
            var target = Fs.SafeCombine(instance, relative);
            var keep = File.Exists(target) && (Under(pack.Exclude, relative) || Under(pack.KeepIfExists, relative));
            // Оставленный файл метка называет таким, каков он на диске: иначе StrictPaths каждый раз видели бы его изменённым.
            using var input = keep ? File.OpenRead(target) : entry.Open();
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using (var output = keep ? Stream.Null : File.Create(target))
            {
                var buffer = new byte[81920];
                for (int read; (read = input.Read(buffer)) > 0;)
                {
                    hash.AppendData(buffer, 0, read);
                    output.Write(buffer, 0, read);
                }
            }
            files[relative] = Convert.ToHexString(hash.GetHashAndReset());
            reporter.Status("pack", "Распаковка сборки", relative, (double)++done / entries.Count);
        }

        foreach (var relative in FilesUnder(instance, pack.ManagedDirs.Concat(pack.StrictPaths)).ToList())
            if (!files.ContainsKey(relative) && !Kept(pack, relative))
                File.Delete(Fs.SafeCombine(instance, relative));

        var source = pack.Source;
        Fs.WriteJson(Path.Combine(instance, MarkerName), new Marker
        {
            Url = source.Url, Version = source.Version, Size = source.Size, Sha256 = source.Sha256, Sha1 = source.Sha1, Files = files,
        });
        Log.Info($"Сборка распакована: {files.Count} файлов в {instance}");
    }

    /// <summary>Exclude и отдельные файлы сборки: их не удаляют и не считают лишними.</summary>
    private static bool Kept(PackInfo pack, string relative) => Under(pack.Exclude.Concat(pack.ExtraFiles.Select(f => f.Path)), relative);

    /// <summary>Путь — это правило или лежит в его папке; пути с '/', без учёта регистра.</summary>
    private static bool Under(IEnumerable<string> rules, string relative)
    {
        relative = relative.Replace('\\', '/');
        return rules.Select(r => r.Replace('\\', '/').Trim('/')).Where(r => r.Length > 0).Any(r =>
            relative.Equals(r, StringComparison.OrdinalIgnoreCase) || relative.StartsWith(r + "/", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Файлы экземпляра под этими путями, относительные, с '/'.</summary>
    private static IEnumerable<string> FilesUnder(string instance, IEnumerable<string> rules)
    {
        foreach (var rule in rules.Where(r => r.Trim('/', '\\').Length > 0).Distinct())
        {
            var full = Fs.SafeCombine(instance, rule);
            if (File.Exists(full)) yield return Path.GetRelativePath(instance, full).Replace('\\', '/');
            else if (Directory.Exists(full))
                foreach (var file in Directory.EnumerateFiles(full, "*", SearchOption.AllDirectories))
                    yield return Path.GetRelativePath(instance, file).Replace('\\', '/');
        }
    }

    private static Marker? ReadMarker(string instance) => Fs.ReadJson<Marker>(Path.Combine(instance, MarkerName));

    private sealed class Marker
    {
        public string? Url { get; set; }
        public string? Version { get; set; }
        public long? Size { get; set; }
        public string? Sha256 { get; set; }
        public string? Sha1 { get; set; }
        public Dictionary<string, string> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        public bool Names(PackSource source) =>
            Url == source.Url && Version == source.Version && Size == source.Size
            && string.Equals(Sha256, source.Sha256, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Sha1, source.Sha1, StringComparison.OrdinalIgnoreCase);
    }
}
