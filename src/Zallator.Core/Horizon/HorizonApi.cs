namespace Zallator.Core.Horizon;

/// <summary>Ответ инструмента Horizon на <c>--launch-api</c>.</summary>
public sealed record HorizonApi(string Api, string? Loader, string? Minecraft, int? JavaMajor, IReadOnlySet<string> Options);

/// <summary>Файлы ванильного клиента, из которых <c>--prepare</c> готовит ресурсы Horizon.</summary>
public sealed record HorizonInputs(
    string VersionJson,
    string ClientJar,
    string LibrariesDir,
    string AssetsDir,
    string ServerJar,
    string JavaHome);
