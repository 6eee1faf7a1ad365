namespace Zallator.Core.Net;

/// <summary>Файл для загрузки: адрес, путь на диске, размер (-1 — неизвестен) и контрольная сумма.</summary>
public sealed record DownloadItem(string Url, string Path, long Size = -1)
{
    public string? Sha1 { get; init; }

    /// <summary>SHA-256, как у архивов сборок; если задана, проверяется вместо SHA-1.</summary>
    public string? Sha256 { get; init; }

    /// <summary>
    /// SHA-256 takes precedence. Empty strings count as absent, so only the size gets checked.
    /// </summary>
    public (HashKind Kind, string? Value) Hash =>
        !string.IsNullOrEmpty(Sha256) ? (HashKind.Sha256, Sha256)
        : !string.IsNullOrEmpty(Sha1) ? (HashKind.Sha1, Sha1)
        : (HashKind.None, null);
}
