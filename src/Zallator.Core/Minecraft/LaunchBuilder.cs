/*
 * Turns a resolved version and a launch request into a ProcessStartInfo for javaw.exe. The
 * arguments come in this order: memory flags, default, pack and user JVM flags, and optional auth
 * properties. Then come the version's JVM arguments or a fallback library path and classpath, the
 * main class, and game arguments from the rule-based list or the legacy string. Server flags come
 * last. ${name} placeholders in version arguments are filled from one dictionary, and unknown
 * names stay as written. Rule-bearing argument objects are filtered through RuleContext using
 * feature flags set from the request. Describe renders the command for logs with token values
 * masked.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Zallator.Core.Minecraft;

/// <summary>
/// ServerPort 25565 is treated as the implied port and omitted from the quick-play target, and
/// Build raises MemoryMb to at least 1024.
/// </summary>
public sealed class LaunchRequest
{
    public required ResolvedVersion Version { get; init; }
    public required JavaInstallation Java { get; init; }
    public required string GameDirectory { get; init; }
    public required string NativesDirectory { get; init; }
    public required string Nickname { get; init; }
    public string? AccessToken { get; init; }
    public string? Uuid { get; init; }
    public string? SessionUrl { get; init; }
    public string? ServerHost { get; init; }
    public int ServerPort { get; init; } = 25565;
    public int MemoryMb { get; init; } = 4096;
    public int Width { get; init; }
    public int Height { get; init; }
    public bool Fullscreen { get; init; }
    public IReadOnlyList<string> PackJvmArgs { get; init; } = [];
    public IReadOnlyList<string> UserJvmArgs { get; init; } = [];
    public string LauncherName { get; init; } = "EVVAVO";
    public string LauncherVersion { get; init; } = "1.0";
    /// <summary>Захватывать stdout и stderr игры.</summary>
    public bool CaptureOutput { get; init; } = true;
}

/// <summary>Общие настройки окружения дочерних процессов: без посторонних JVM-опций.</summary>
public static class GameProcessEnvironment
{
    /// <summary>
    /// Removes these variables from the child's environment only, so that options and classpath
    /// come just from the built argument list.
    /// </summary>
    public static void Clean(ProcessStartInfo psi)
    {
        foreach (var name in new[] { "_JAVA_OPTIONS", "JAVA_TOOL_OPTIONS", "JDK_JAVA_OPTIONS", "JAVA_OPTIONS", "CLASSPATH" })
            psi.Environment.Remove(name);
    }
}

/// <summary>
/// Сборка командной строки java.exe по JSON-схеме Mojang arguments: правила, значения и
/// совместимая запись minecraftArguments для старых версий.
/// </summary>
public static partial class LaunchBuilder
{
    /// <summary>JVM-флаги по умолчанию: G1 GC, кодировка UTF-8 и ослабление проверок FML.</summary>
    public static readonly IReadOnlyList<string> DefaultJvmArgs =
    [
        "-XX:+UnlockExperimentalVMOptions",
        "-XX:+UseG1GC",
        "-XX:G1NewSizePercent=20",
        "-XX:G1ReservePercent=20",
        "-XX:MaxGCPauseMillis=50",
        "-XX:G1HeapRegionSize=32M",
        "-Dfile.encoding=UTF-8",
        "-Dsun.stdout.encoding=UTF-8",
        "-Dsun.stderr.encoding=UTF-8",
        "-Dfml.ignorePatchDiscrepancies=true",
        "-Dfml.ignoreInvalidMinecraftCertificates=true"
    ];

    /// <summary>
    /// Group 1 captures the placeholder name, which may use letters, digits and underscores.
    /// </summary>
    [GeneratedRegex(@"\$\{([a-zA-Z0-9_]+)\}")]
    private static partial Regex Placeholder();

    public static ProcessStartInfo Build(LaunchRequest r, GamePaths paths)
    {
        var version = r.Version;
        var ctx = new RuleContext();
        // Quick play is used only when a host is set and the version supports it; otherwise the
        // host is passed later as --server/--port.
        var quickplay = !string.IsNullOrWhiteSpace(r.ServerHost) && version.SupportsQuickPlay;
        if (quickplay) ctx.Features.Add("is_quick_play_multiplayer");
        // The custom-resolution feature is enabled only in windowed mode and only when both
        // dimensions are positive.
        if (!r.Fullscreen && r.Width > 0 && r.Height > 0) ctx.Features.Add("has_custom_resolution");

        var classpath = BuildClasspath(version, paths);
        // Auth needs both a token and a session URL; without them the UUID is also used as the
        // access token and session value.
        var withAuth = !string.IsNullOrWhiteSpace(r.AccessToken) && !string.IsNullOrWhiteSpace(r.SessionUrl);
        // A supplied UUID has its dashes removed and is lowercased; with no UUID, one is computed
        // from the nickname.
        var uuid = string.IsNullOrWhiteSpace(r.Uuid) ? OfflineAccount.Uuid(r.Nickname) : r.Uuid.Replace("-", "").ToLowerInvariant();
        var session = withAuth ? r.AccessToken! : uuid;
        // With host "h", port 25565 gives "h" and port 25566 gives "h:25566"; with no host the
        // target is empty.
        var quickTarget = string.IsNullOrWhiteSpace(r.ServerHost) ? ""
            : r.ServerPort == 25565 ? r.ServerHost!
            : $"{r.ServerHost}:{r.ServerPort}";
        // Keys are placeholder names, compared case-sensitively. Both quick-play spellings map to
        // the same target, and a missing assets id becomes "legacy".
        var values = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["auth_player_name"] = r.Nickname,
            ["version_name"] = version.Id,
            ["game_directory"] = r.GameDirectory,
            ["assets_root"] = paths.Assets,
            ["game_assets"] = Path.Combine(paths.Assets, "virtual", version.AssetsId ?? "legacy"),
            ["assets_index_name"] = version.AssetsId ?? "legacy",
            ["auth_uuid"] = uuid,
            ["auth_access_token"] = session,
            ["auth_session"] = session,
            ["clientid"] = "0",
            ["auth_xuid"] = "0",
            ["user_type"] = "legacy",
            ["user_properties"] = "{}",
            ["version_type"] = version.Type,
            ["resolution_width"] = r.Width.ToString(),
            ["resolution_height"] = r.Height.ToString(),
            ["natives_directory"] = r.NativesDirectory,
            ["launcher_name"] = r.LauncherName,
            ["launcher_version"] = r.LauncherVersion,
            ["classpath"] = classpath,
            ["classpath_separator"] = ";",
            ["library_directory"] = paths.Libraries,
            ["quickPlayMultiplayer"] = quickTarget,
            ["quick_play_multiplayer"] = quickTarget,
            ["primary_jar"] = paths.VersionJar(version.Id)
        };

        // Uses the windowless javaw.exe, and redirects output only when CaptureOutput is set so
        // that GameSession can read it.
        var psi = new ProcessStartInfo(r.Java.JavawExe)
        {
            WorkingDirectory = r.GameDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = r.CaptureOutput,
            RedirectStandardError = r.CaptureOutput
        };
        if (r.CaptureOutput)
        {
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.StandardErrorEncoding = Encoding.UTF8;
        }
        GameProcessEnvironment.Clean(psi);
        var args = psi.ArgumentList;
        // MemoryMb 512 gives -Xmx1024M -Xms1024M, and 4096 gives -Xmx4096M -Xms1024M.
        var memory = Math.Max(1024, r.MemoryMb);
        args.Add($"-Xmx{memory}M");
        args.Add($"-Xms{Math.Min(memory, 1024)}M");
        // Order is default, then pack, then user flags; blank entries are dropped and the rest are
        // trimmed.
        foreach (var arg in DefaultJvmArgs.Concat(r.PackJvmArgs).Concat(r.UserJvmArgs))
            if (!string.IsNullOrWhiteSpace(arg)) args.Add(arg.Trim());
        if (withAuth)
        {
            // Adds the auth host properties and the raw token as -Dtloc.session, which Describe
            // masks.
            foreach (var arg in AuthJvmArgs(r.SessionUrl!)) args.Add(arg);
            args.Add("-Dtloc.session=" + r.AccessToken);
        }

        // When the version has its own JVM arguments, they must supply the library path and
        // classpath through placeholders; otherwise the fallback adds both.
        if (version.JvmArguments.Count > 0)
        {
            foreach (var a in Expand(version.JvmArguments, ctx))
                args.Add(Substitute(a, values));
        }
        else
        {
            args.Add(Substitute("-Djava.library.path=${natives_directory}", values));
            args.Add("-cp");
            args.Add(classpath);
        }
        args.Add(version.MainClass);
        // Game arguments come from the rule-based list first, then from the legacy string split on
        // spaces; with neither, none are added.
        if (version.GameArguments.Count > 0)
        {
            foreach (var a in Expand(version.GameArguments, ctx))
                args.Add(Substitute(a, values));
        }
        else if (version.LegacyArguments is { } legacy)
        {
            foreach (var a in legacy.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                args.Add(Substitute(a, values));
        }
        // A server connection without quick play is passed as explicit --server and --port flags.
        if (!quickplay && !string.IsNullOrWhiteSpace(r.ServerHost))
        {
            args.Add("--server");
            args.Add(r.ServerHost!);
            args.Add("--port");
            args.Add(r.ServerPort.ToString());
        }
        if (r.Fullscreen) args.Add("--fullscreen");
        return psi;
    }

    /// <summary>Системные свойства authlib для стороннего auth-хоста.</summary>
    public static IReadOnlyList<string> AuthJvmArgs(string sessionUrl)
    {
        // Trailing slashes are trimmed, so a URL ending in "/" still yields ".../auth" with no
        // double slash.
        var url = sessionUrl.TrimEnd('/');
        return ["-Dminecraft.api.auth.host=" + url + "/auth",
            "-Dminecraft.api.account.host=" + url + "/account",
            "-Dminecraft.api.session.host=" + url,
            "-Dminecraft.api.services.host=" + url + "/services"];
    }

    /// <summary>
    /// Adds non-native libraries in order, dropping case-insensitive duplicates, and then the
    /// version jar. If the jar for v.Id is absent, the jar for JarVersionId is used. Entries are
    /// joined with ';'.
    /// </summary>
    public static string BuildClasspath(ResolvedVersion v, GamePaths paths)
    {
        var entries = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var lib in v.Libraries)
        {
            if (lib.IsNative) continue;
            var path = paths.Library(lib.Path);
            if (seen.Add(path)) entries.Add(path);
        }
        var jar = paths.VersionJar(v.Id);
        if (!File.Exists(jar)) jar = paths.VersionJar(v.JarVersionId);
        if (seen.Add(jar)) entries.Add(jar);
        return string.Join(';', entries);
    }

    /// <summary>
    /// Plain strings pass through unchanged. Objects are kept only when their rules allow them.
    /// "value" or "values" may be one string or an array, and non-string elements are skipped.
    /// </summary>
    private static IEnumerable<string> Expand(IEnumerable<JsonNode> arguments, RuleContext ctx)
    {
        foreach (var item in arguments)
        {
            if (item is JsonValue scalar && scalar.TryGetValue<string>(out var literal))
            {
                yield return literal;
                continue;
            }
            if (item is not JsonObject obj || !RuleContext.Allowed(obj["rules"], ctx))
                continue;
            var value = obj["value"] ?? obj["values"];
            if (value is JsonValue one && one.TryGetValue<string>(out var single))
            {
                yield return single;
            }
            else if (value is JsonArray many)
            {
                foreach (var element in many)
                    if (element is JsonValue v && v.TryGetValue<string>(out var text))
                        yield return text;
            }
        }
    }

    /// <summary>
    /// A name missing from the dictionary keeps its match, so "${foo}" stays literally "${foo}".
    /// </summary>
    private static string Substitute(string input, IReadOnlyDictionary<string, string> values) =>
        Placeholder().Replace(input, m =>
            values.TryGetValue(m.Groups[1].Value, out var replacement) ? replacement : m.Value);

    /// <summary>Команда для лога с маскировкой токена.</summary>
    public static string Describe(ProcessStartInfo psi)
    {
        // Works on a copy so masking never changes the real arguments. IndexOf masks only the
        // first occurrence of each flag.
        var parts = psi.ArgumentList.ToList();
        foreach (var flag in new[] { "--accessToken", "--session" })
        {
            var tokenIndex = parts.IndexOf(flag);
            if (tokenIndex >= 0 && tokenIndex + 1 < parts.Count)
                parts[tokenIndex + 1] = "***";
        }
        for (var i = 0; i < parts.Count; i++)
            if (parts[i].StartsWith("-Dtloc.session=", StringComparison.Ordinal)) parts[i] = "-Dtloc.session=***";
        // Arguments containing spaces are wrapped in quotes for display only.
        return "\"" + psi.FileName + "\" " + string.Join(' ', parts.Select(a => a.Contains(' ') ? "\"" + a + "\"" : a));
    }
}
