using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zallator.Core.Manifest;

/// <summary>
/// Сборка сервера. Всё, что нужно, чтобы скачать и запустить нужную версию игры.
/// </summary>
public sealed class PackInfo
{
    /// <summary>Название для показа игроку.</summary>
    public string? Name { get; set; }

    /// <summary>Версия Minecraft, например "1.20.1".</summary>
    public string? Minecraft { get; set; }

    /// <summary>Какой загрузчик модов нужен.</summary>
    public LoaderInfo? Loader { get; set; }

    /// <summary>Сколько памяти выделять игре.</summary>
    public MemoryInfo? Memory { get; set; }

    /// <summary>Дополнительные аргументы JVM.</summary>
    public List<string>? JvmArgs { get; set; }

    /// <summary>Как скачать файлы сборки.</summary>
    public PackSource? Source { get; set; }

    /// <summary>
    /// Пути, которые НЕ трогать при обновлении сборки. Там игрок хранит
    /// свои настройки: биндинги, графику, скин.
    /// </summary>
    public List<string> Exclude { get; set; } = [];

    /// <summary>
    /// Файлы, которые достаются из сборки, только если их ещё нет
    /// (например, world/).
    /// </summary>
    public List<string> KeepIfExists { get; set; } = [];

    /// <summary>
    /// Папки, которыми управляет сама сборка (mods/, config/ и т.п.).
    /// Файлы, убранные из пака, из них надо удалить.
    /// </summary>
    public List<string> ManagedDirs { get; set; } = [];

    public List<string> StrictPaths { get; set; } = [];

    /// <summary>
    /// Файлы, которые не лежат в zip’е сборки, а качаются отдельно.
    /// </summary>
    public List<PackExtraFile> ExtraFiles { get; set; } = [];

    /// <summary>
    /// Количество модов в сборке. Поле для витрины.
    /// </summary>
    public int? ModsCount { get; set; }

    /// <summary>
    /// Ожидаемый размер сетевой загрузки. Поле для витрины и прогресса, не для
    /// проверки файла.
    /// </summary>
    public long? DownloadSizeHint { get; set; }

    /// <summary>
    /// Требуется ли для сборки лицензия.
    /// </summary>
    public bool RequiresLicense { get; set; }
}

public static class PackRules
{
    /// <summary>
    /// A null pack counts as not needing a license, because comparing the nullable result with true
    /// turns null into false.
    /// </summary>
    public static bool NeedsLicense(PackInfo? pack) => pack?.RequiresLicense == true;
}

/// <summary>
/// Файл сборки, который качается отдельно от zip’а.
/// </summary>
public sealed class PackExtraFile
{
    /// <summary>
    /// Path and Url start as empty strings rather than null, so a missing value shows up as "".
    /// Sha1 and Size may be absent.
    /// </summary>
    public string Path { get; set; } = "";
    public string Url { get; set; } = "";
    public string? Sha1 { get; set; }
    public long? Size { get; set; }
}

/// <summary>
/// If the manifest leaves out Type, it falls back to "forge", while Version stays empty.
/// </summary>
public sealed class LoaderInfo
{
    /// <summary>"forge" или "vanilla".</summary>
    public string Type { get; set; } = "forge";

    /// <summary>
    /// Версия загрузчика без префикса, например "47.4.0".
    /// </summary>
    public string Version { get; set; } = "";
}

/// <summary>
/// These defaults apply only when a memory object exists but leaves a field out. A missing object
/// leaves Memory null.
/// </summary>
public sealed class MemoryInfo
{
    /// <summary>Меньше — сборка точно не запустится.</summary>
    public int Min { get; set; } = 3072;

    /// <summary>Сколько выбирать по умолчанию.</summary>
    public int Recommended { get; set; } = 4096;
}

/// <summary>
/// An omitted Type or StripRoot keeps its initializer: a zip with the top folder stripped.
/// </summary>
public sealed class PackSource
{
    /// <summary>Прямая ссылка на файл.</summary>
    public string? Url { get; set; }

    /// <summary>Упаковка файла, по умолчанию "zip".</summary>
    public string Type { get; set; } = "zip";

    /// <summary>Срезать ли верхнюю папку после распаковки.</summary>
    public bool StripRoot { get; set; } = true;

    /// <summary>Версия файла.</summary>
    public string? Version { get; set; }

    /// <summary>
    /// Размер в байтах. Помогает сразу понять, что файл донесён не полностью.
    /// SHA-256 проверяет содержимое, но только после полной загрузки.
    /// </summary>
    public long? Size { get; set; }

    /// <summary>Шестнадцатеричная SHA-256 файла.</summary>
    public string? Sha256 { get; set; }

    /// <summary>Шестнадцатеричная SHA-1 файла.</summary>
    public string? Sha1 { get; set; }
}

public sealed class ServerInfo
{
    /// <summary>
    /// These text fields start empty and are never null when the JSON leaves them out.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    /// <summary>
    /// If an entry leaves out the port, it falls back to the standard Minecraft port 25565.
    /// </summary>
    public int Port { get; set; } = 25565;

    /// <summary>Id записи из packs — какую сборку запускать для этого сервера.</summary>
    public string Pack { get; set; } = "";

    public List<string> Tags { get; set; } = [];

    /// <summary>Спрятать сервер из списка, не удаляя (например, когда выключен сервер).</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Подзаголовок карточки сервера.</summary>
    public string? Subtitle { get; set; }

    /// <summary>Описание карточки сервера.</summary>
    public string? Description { get; set; }

    /// <summary>Регион для фильтра карточек.</summary>
    public string? Region { get; set; }

    /// <summary>Отображаемая версия протокола.</summary>
    public int? Protocol { get; set; }

    /// <summary>Короткая инструкция подключения.</summary>
    public string? JoinHint { get; set; }

    /// <summary>Текущий статус/ошибка сервера.</summary>
    public string? Unavailable { get; set; }

    /// <summary>Сервер закрыт.</summary>
    public bool Closed { get; set; }
}

/// <summary>
/// Опубликованный список файлов сборки с контрольными суммами.
/// </summary>
public sealed class PackIndex
{
    public string Version { get; set; } = "";
    public List<PackIndexFile> Files { get; set; } = [];

    /// <summary>
    /// Ссылка на саму папку с файлами.
    /// </summary>
    public string? BaseUrl { get; set; }
}

public sealed class PackIndexFile
{
    public string Path { get; set; } = "";
    /// <summary>
    /// If the index leaves out a size, the initializer keeps -1, so a missing size stays distinct
    /// from a real zero-byte file.
    /// </summary>
    public long Size { get; set; } = -1;
    public string? Sha1 { get; set; }
    public string? Url { get; set; }
}
