namespace Zallator.Core.Minecraft;

/// <summary>
/// Библиотека или натив из манифеста версии, уже привязанная к целевой ОС
/// </summary>
public sealed record LibraryFile(
    string Name,
    string Key,
    string Path,
    string? Url,
    string? Sha1,
    long Size,
    bool IsNative,
    IReadOnlyList<string> ExtractExclude);
