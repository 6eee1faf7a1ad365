using Zallator.Core.Manifest;
using Zallator.Core.Net;

namespace Zallator.Core.Packs;

/// <summary>Архив сборки и её дополнительные файлы. Заглушка до issue 6 ([Packs]).</summary>
public sealed class PackInstaller
{
    public PackInstaller(GamePaths paths, Downloader downloader) { }

    public static bool IsInstalled(string instanceDir) => throw new NotImplementedException("issue 6 [Packs]");

    public Task EnsureAsync(string packId, PackInfo pack, string instance, bool verify, StageReporter reporter, CancellationToken ct) =>
        throw new NotImplementedException("issue 6 [Packs]");

    public Task EnsureExtraFilesAsync(PackInfo pack, string instance, bool verify, StageReporter reporter, CancellationToken ct) =>
        throw new NotImplementedException("issue 6 [Packs]");

    public Task CatchUpAsync(string packId, PackInfo pack, string instance, StageReporter reporter, Action reopen, Action complete, CancellationToken ct) =>
        throw new NotImplementedException("issue 6 [Packs]");
}
