using System.Security.Cryptography;

namespace Zallator.Core.Net;

/// <summary>
/// Загрузка файлов: во временный файл, проверка размера и суммы, затем на место цели.
/// </summary>
public sealed class Downloader
{
    public int Parallelism { get; init; } = 8;

    /// <summary>Файл на месте и верен: размер — всегда, сумма — только с verifyHash.</summary>
    public static async Task<bool> IsValidAsync(string path, DownloadItem item, bool verifyHash, CancellationToken ct)
    {
        var info = new FileInfo(path);
        // A size of -1 skips the size check.
        if (!info.Exists || (item.Size >= 0 && info.Length != item.Size)) return false;
        var (kind, expected) = item.Hash;
        // Without verifyHash or an expected hash, existence and size are enough.
        if (!verifyHash || expected is null) return true;
        await using var stream = File.OpenRead(path);
        using var hash = IncrementalHash.CreateHash(Algorithm(kind));
        var buffer = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            hash.AppendData(buffer, 0, read);
        // The comparison ignores case because ToHexString produces uppercase.
        return string.Equals(Convert.ToHexString(hash.GetHashAndReset()), expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Файлы, которых нет или которые не сходятся с описанием.</summary>
    public static async Task<List<DownloadItem>> SelectMissingAsync(IEnumerable<DownloadItem> items, bool verify, CancellationToken ct)
    {
        var missing = new List<DownloadItem>();
        foreach (var item in items)
            if (!await IsValidAsync(item.Path, item, verify, ct).ConfigureAwait(false))
                missing.Add(item);
        return missing;
    }

    public async Task DownloadAsync(DownloadItem item, TransferTracker tracker, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(item.Path))!);
        // Data goes to ".part", and the target is replaced only after the size and hash checks
        // pass.
        var temp = item.Path + ".part";
        var (kind, expected) = item.Hash;
        try
        {
            long size = 0;
            string actual;
            using (var response = await Http.SendAsync(new HttpRequestMessage(HttpMethod.Get, Http.Resolve(item.Url)), ct).ConfigureAwait(false))
            await using (var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var target = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
            {
                // With no expected hash, SHA-1 is still computed but never compared.
                using var hash = IncrementalHash.CreateHash(Algorithm(kind));
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    hash.AppendData(buffer, 0, read);
                    size += read;
                    // The tracker also counts bytes from attempts that later fail.
                    tracker.AddBytes(read);
                }
                actual = Convert.ToHexString(hash.GetHashAndReset());
            }
            var name = Path.GetFileName(item.Path);
            // Size and hash are checked after the streams are closed, so the move below finds the
            // file released.
            if (item.Size >= 0 && size != item.Size)
                throw new InvalidDataException($"Файл {name} скачан не полностью: {size} байт из {item.Size}.");
            if (expected is not null && !string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Файл {name} скачан с ошибкой: контрольная сумма не совпала.");
            File.Move(temp, item.Path, true);
            tracker.FileDone();
        }
        finally
        {
            // After a successful move the temp file no longer exists. On failure or cancellation
            // the partial file is deleted and any existing target is left as it was.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>Все файлы, не больше Parallelism одновременно.</summary>
    public Task RunAsync(IEnumerable<DownloadItem> items, TransferTracker tracker, CancellationToken ct) =>
        Parallel.ForEachAsync(items, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Parallelism), CancellationToken = ct },
            async (item, token) => await DownloadAsync(item, tracker, token).ConfigureAwait(false));

    /// <summary>
    /// HashKind.None falls through to SHA-1, so a hash object can always be created.
    /// </summary>
    private static HashAlgorithmName Algorithm(HashKind kind) => kind switch
    {
        HashKind.Sha256 => HashAlgorithmName.SHA256,
        HashKind.Md5 => HashAlgorithmName.MD5,
        _ => HashAlgorithmName.SHA1,
    };
}
