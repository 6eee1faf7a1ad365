namespace Zallator.Core.Net;

/// <summary>Счётчики загрузки, общие для параллельных потоков: байты и файлы.</summary>
public sealed class TransferTracker
{
    private long bytesDone;
    private int filesDone;

    public TransferTracker(long totalBytes, int totalFiles = 0)
    {
        TotalBytes = totalBytes;
        TotalFiles = totalFiles;
    }

    public long TotalBytes { get; }
    public int TotalFiles { get; }
    public long BytesDone => Interlocked.Read(ref bytesDone);
    public int FilesDone => Volatile.Read(ref filesDone);

    public void AddBytes(long count) => Interlocked.Add(ref bytesDone, count);

    public void FileDone() => Interlocked.Increment(ref filesDone);
}
