/*
 * Holds the target platform and the selected launcher features, and decides whether a Mojang rules
 * array admits an entry. Allowed walks the rules in order; each rule that Matches the context
 * overwrites the verdict with its action. Matches requires every given os field (name, arch,
 * version regex) and every listed feature to fit the context. Architecture, OS version and bitness
 * default to the running machine, while OsName defaults to "windows".
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace Zallator.Core.Minecraft;

/// <summary>
/// Контекст правил Mojang для OS и features: платформа и выбранные фичи лаунчера
/// </summary>
public sealed class RuleContext
{
    public string OsName { get; init; } = "windows";
    /// <summary>
    /// X86 gives "x86"; other values use the lowercased enum name, such as "x64" or "arm64".
    /// </summary>
    public string OsArch { get; init; } = RuntimeInformation.OSArchitecture == Architecture.X86 ? "x86" : RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
    public string OsVersion { get; init; } = Environment.OSVersion.Version.ToString();
    public bool Is64Bit { get; init; } = Environment.Is64BitOperatingSystem;
    public HashSet<string> Features { get; } = new(StringComparer.Ordinal);

    /// <summary>Массив правил Mojang: последнее совпавшее правило определяет разрешение;
    /// пустой или отсутствующий массив означает allow</summary>
    public static bool Allowed(JsonNode? rules, RuleContext ctx)
    {
        if (rules is not JsonArray array || array.Count == 0)
        {
            return true;
        }

        // A non-empty array with no matching rule denies. For [{allow}, {disallow, os osx}] the
        // result is true on windows and false on osx.
        var allowed = false;
        foreach (var rule in array.OfType<JsonObject>())
        {
            if (Matches(rule, ctx))
            {
                // Any action other than "allow", including a missing one, counts as disallow.
                allowed = rule["action"]?.GetValue<string>() == "allow";
            }
        }
        return allowed;
    }

    private static bool Matches(JsonObject rule, RuleContext ctx)
    {
        if (rule["os"] is JsonObject os)
        {
            if (os["name"]?.GetValue<string>() is { } name && name != ctx.OsName)
            {
                return false;
            }
            if (os["arch"]?.GetValue<string>() is { } arch && arch != ctx.OsArch)
            {
                return false;
            }
            // The version is an unanchored regex over OsVersion; an invalid pattern throws
            // ArgumentException and counts as no match.
            if (os["version"]?.GetValue<string>() is { } pattern)
            {
                try
                {
                    if (!System.Text.RegularExpressions.Regex.IsMatch(ctx.OsVersion, pattern))
                    {
                        return false;
                    }
                }
                catch (ArgumentException)
                {
                    return false;
                }
            }
        }

        if (rule["features"] is JsonObject features)
        {
            foreach (var (key, value) in features)
            {
                // Правило должно совпадать с состоянием фичи целиком: и запрос выключенной,
                // когда фича выбрана, и включения невыбранной дают несовпадение
                var wanted = value?.GetValue<bool>() ?? false;
                if (ctx.Features.Contains(key) != wanted)
                {
                    return false;
                }
            }
        }
        return true;
    }
}
