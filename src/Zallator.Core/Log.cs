namespace Zallator.Core;

/// <summary>
/// Журнал лаунчера: строки с временем дописываются в файл, который программа открывает при старте.
/// До Open строки никуда не пишутся; папку файла создаёт первая строка, не Open — лаунчер успевает перенести старую папку.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();
    private static string? path;

    public static void Open(string file)
    {
        path = file;
    }

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message, Exception exception) => Write("ERROR", message + ": " + exception);

    private static void Write(string level, string message)
    {
        if (path is null) return;
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
}
