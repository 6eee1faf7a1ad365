namespace Zallator.Core.Net;

/// <summary>
/// Hash algorithm of a downloaded file's checksum.
/// </summary>
public enum HashKind
{
    /// <summary>
    /// Values are set explicitly, so reordering members does not change them.
    /// </summary>
    None = 0,
    Sha1 = 1,
    Sha256 = 2,
    Md5 = 3,
}
