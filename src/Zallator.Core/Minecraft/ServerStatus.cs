using System.Text.Json;

using System.Text.Json.Nodes;

namespace Zallator.Core.Minecraft;

/// <summary>
/// Результат Server List Ping: счётчик игроков, версия, описание,
/// иконка и пинг; без ответа Online false
/// </summary>
public sealed class ServerStatus
{
    /// <summary>
    /// Defaults to false, so a status built without setting it reads as offline
    /// </summary>
    public bool Online { get; init; }
    /// <summary>
    /// Nothing here keeps this at or below MaxPlayers
    /// </summary>
    public int Players { get; init; }
    public int MaxPlayers { get; init; }
    public string? VersionName { get; init; }
    /// <summary>
    /// Protocol number from the server's reply; stays 0 if never set
    /// </summary>
    public int Protocol { get; init; }

    /// <summary>Имена из players.sample</summary>
    public List<string> Sample { get; init; } = [];
    /// <summary>Описание в исходном JSON-виде; отрисовывает вызывающий код</summary>
    public JsonNode? Description { get; init; }
    /// <summary>Иконка data:image/png;base64 64 на 64</summary>
    public string? Favicon { get; init; }
    public long PingMs { get; init; }
    /// <summary>Сервер с модами</summary>
    public bool Modded { get; init; }
    /// <summary>Текст причины отказа ping</summary>
    public string? Error { get; init; }
    /// <summary>Сервер в процессе запуска</summary>
    public bool Starting { get; init; }
}
