namespace Zallator.Core.Manifest;

/// <summary>
/// Конфиг лаунчера: вид лаунчера, новости, сборки и серверы.
/// </summary>
public sealed class LauncherManifest
{
    public int Schema { get; set; } = 1;
    public ProjectInfo Project { get; set; } = new();
    public LauncherRelease? Launcher { get; set; }
    public AuthInfo? Auth { get; set; }
    public List<NewsItem> News { get; set; } = [];
    /// <summary>id канала → манифест сборки.</summary>
    public Dictionary<string, PackInfo> Packs { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);
    public List<ServerInfo> Servers { get; set; } = [];
}

public sealed class ProjectInfo
{
    public string Name { get; set; } = "Blockhaven";
    public string? Tagline { get; set; }
    public string? Website { get; set; }
    public List<LinkInfo> Links { get; set; } = [];
}

public sealed class LinkInfo
{
    public string? Title { get; set; }
    public string Type { get; set; } = "website";
    public string Url { get; set; } = "";
}

/// <summary>Сервер авторизации.</summary>
public sealed class AuthInfo
{
    public string ApiUrl { get; set; } = "";
    public string SessionUrl { get; set; } = "";
    public string? RegisterUrl { get; set; }
    public string? RecoverUrl { get; set; }
}

/// <summary>Информация об обновлении самого лаунчера.</summary>
public sealed class LauncherRelease
{
    public string? Latest { get; set; }
    public string? Url { get; set; }
    public string? Sha256 { get; set; }
    public string? Notes { get; set; }

    /// <summary>Версия считается строго больше текущей.</summary>
    public static bool IsNewer(string? candidate, string current)
    {
        // Version.TryParse needs at least major.minor, so a bare "2" becomes "2.0"; null becomes
        // an empty string that never parses.
        static string Normalize(string? v) => v is null ? "" : v.Count(d => d == '.') == 0 ? v + ".0" : v;
        // If either side fails to parse, the result is false, so a malformed version never counts
        // as an update. Example: "2" against "1.9" compares 2.0 > 1.9 and returns true.
        return Version.TryParse(Normalize(candidate), out var a)
            && Version.TryParse(Normalize(current), out var b)
            && a > b;
    }
}
