using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Zallator.Launcher;

/// <summary>
/// Файлы лаунчера — страница интерфейса и шрифты — лежат внутри TSOD.exe как встроенные ресурсы
/// и отдаются из памяти.
///
/// При разработке оставлена лазейка: переменная ZALLATOR_WWWROOT или ключ --wwwroot указывают папку,
/// и страницу можно править без пересборки.
/// </summary>
internal static class EmbeddedFiles
{
    private static readonly Assembly Assembly = typeof(EmbeddedFiles).Assembly;

    /// <summary>Имя ресурса → полное имя в сборке. Регистр имён в ресурсах случайный.</summary>
    private static readonly Dictionary<string, string> Names = Assembly.GetManifestResourceNames()
        .ToDictionary(n => n.Replace('\\', '/'), n => n, StringComparer.OrdinalIgnoreCase);

    /// <summary>Папка для чтения с диска вместо встроенных ресурсов (режим разработки).</summary>
    public static string? DevRoot { get; set; } = Environment.GetEnvironmentVariable("ZALLATOR_WWWROOT");

    /// <summary>
    /// Файл страницы интерфейса по виртуальному пути. Пути — относительные, как на диске: index.html,
    /// js/app.js, img/icos/discord.svg.
    /// </summary>
    public static Stream? OpenWeb(string relative)
    {
        // Backslashes become '/' and leading slashes are dropped, so "/index.html" and
        // "\js\app.js" match the same keys as resource names.
        relative = relative.Replace('\\', '/').TrimStart('/');
        // Any path containing ".." anywhere returns null, including a file name such as "a..b.js".
        if (relative.Contains("..", StringComparison.Ordinal)) return null;

        // When DevRoot is set, embedded resources are never consulted; a file missing on disk
        // gives null.
        if (!string.IsNullOrEmpty(DevRoot))
        {
            var file = Path.Combine(DevRoot, relative.Replace('/', Path.DirectorySeparatorChar));
            // The whole file is read into memory, so its handle is closed before the stream is
            // returned.
            return File.Exists(file) ? new MemoryStream(File.ReadAllBytes(file)) : null;
        }

        // Keys in Names use '/' and match case-insensitively, so "WWWROOT/Index.HTML" finds the
        // same resource.
        return Names.TryGetValue("wwwroot/" + relative, out var name) ? Assembly.GetManifestResourceStream(name) : null;
    }

    /// <summary>Текст встроенного файла.</summary>
    public static string ReadText(string logicalName)
    {
        // Unlike OpenWeb, an unknown name throws instead of returning null.
        using var stream = (Names.TryGetValue(logicalName, out var name) ? Assembly.GetManifestResourceStream(name) : null)
                           ?? throw new FileNotFoundException("Нет встроенного файла " + logicalName);
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// The extension is matched case-insensitively; an unknown or missing extension gives
    /// application/octet-stream.
    /// </summary>
    public static string MimeType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".html" => "text/html; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".js" or ".mjs" => "text/javascript; charset=utf-8",
        ".json" => "application/json; charset=utf-8",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".webp" => "image/webp",
        ".gif" => "image/gif",
        ".ico" => "image/x-icon",
        ".woff2" => "font/woff2",
        ".woff" => "font/woff",
        ".ttf" => "font/ttf",
        ".ogg" => "audio/ogg",
        ".mp3" => "audio/mpeg",
        _ => "application/octet-stream",
    };
}
