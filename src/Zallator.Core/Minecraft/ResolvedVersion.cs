/*
 * Folds a chain of version manifests, listed leaf first, into one ResolvedVersion for a given
 * RuleContext. Most scalar fields come from the first node in the chain that has them, so a child
 * overrides its ancestors. Argument arrays are appended from root to leaf, while libraries are
 * read leaf first and a later duplicate key is dropped. ParseLibraries filters each library
 * through RuleContext.Allowed and yields its main artifact and its native for ctx.OsName.
 * FromArtifact turns one downloads entry into a LibraryFile.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Zallator.Core.Util;

namespace Zallator.Core.Minecraft;

/// <summary>
/// Версия с учётом наследования: client выглядит номером своей базовой версии,
/// аргументы, библиотеки и main-class накапливаются по цепочке от корня к листу
/// </summary>
public sealed class ResolvedVersion
{
    /// <summary>
    /// Always the id of chain[0], the leaf, even when another version's jar is launched.
    /// </summary>
    public required string Id { get; init; }
    /// <summary>Версия, чей client.jar запускается; для bare-forge это родитель из jar</summary>
    public required string JarVersionId { get; init; }
    /// <summary>
    /// Null when no node in the chain has downloads.client.
    /// </summary>
    public FileRef? ClientJar { get; init; }

    public required string MainClass { get; init; }
    /// <summary>minecraftArguments 1.12 и ниже: аргументы игры одной строкой с ${...} плейсхолдерами</summary>
    public string? LegacyArguments { get; init; }

    public string? AssetsId { get; init; }
    public FileRef? AssetIndex { get; init; }

    /// <summary>
    /// These defaults stay when no node has javaVersion or the field is missing.
    /// </summary>
    public string JavaComponent { get; init; } = "jre-legacy";
    public int JavaMajor { get; init; } = 8;

    /// <summary>release, snapshot, old_beta, old_alpha, installed, custom</summary>
    public string Type { get; init; } = "release";

    /// <summary>Аргументы 1.13+; до 1.13 списки пусты и используется LegacyArguments</summary>
    public List<JsonNode> GameArguments { get; } = [];
    public List<JsonNode> JvmArguments { get; } = [];

    public List<LibraryFile> Libraries { get; } = [];

    /// <summary>
    /// True when either list is non-empty, which means the manifest used the 1.13+ arguments object
    /// rather than minecraftArguments.
    /// </summary>
    public bool HasModernArguments => this.GameArguments.Count > 0 || this.JvmArguments.Count > 0;

    /// <summary>Quick Play поддерживается, если среди аргументов игры есть правило
    /// с is_quick_play_multiplayer</summary>
    public bool SupportsQuickPlay => this.GameArguments
        .OfType<JsonObject>()
        .Any(a => a.ToJsonString().Contains("is_quick_play_multiplayer", StringComparison.Ordinal));

    /// <summary>
    /// Сворачивает цепочку версий (потомок первым, затем его родители) в единую версию;
    /// правила ОС и фич отсекают артефакты чужой платформы и не выбранные фичи лаунчера
    /// </summary>
    public static ResolvedVersion Resolve(IReadOnlyList<JsonObject> chain, RuleContext ctx)
    {
        // An empty chain is rejected up front because chain[0] and chain[^1] are indexed below.
        if (chain.Count == 0)
        {
            throw new ArgumentException("Пустая цепочка версий", nameof(chain));
        }

        // Листовая Version.json может быть bare-версией без client; тогда берём ближайшего
        // предка с downloads.client, его содержимое и есть игровой jar
        var root = chain[0];
        // An explicit jar on the leaf wins; the loop below then only fills ClientJar and never
        // replaces this id.
        var jarVersionId = root["jar"]?.GetValue<string>();
        FileRef? clientJar = null;
        // Stops at the nearest node with downloads.client. For a leaf without downloads or jar
        // whose parent is 1.20.1, the result is jarVersionId "1.20.1" with that parent's jar.
        foreach (var node in chain)
        {
            if (node["downloads"]?["client"] is not JsonObject download)
            {
                continue;
            }

            jarVersionId ??= node["id"]!.GetValue<string>();
            clientJar = new FileRef(
                download["url"]!.GetValue<string>(),
                download["sha1"]?.GetValue<string>(),
                download["size"]?.GetValue<long>() ?? -1);
            break;
        }

        // Taken leaf first, like Lookup, so a child's assetIndex hides its parents'.
        JsonObject? assetIndex = chain.Select(v => v["assetIndex"] as JsonObject).FirstOrDefault(n => n != null);
        JsonObject? javaVersion = chain.Select(v => v["javaVersion"] as JsonObject).FirstOrDefault(n => n != null);

        var resolved = new ResolvedVersion
        {
            Id = root["id"]!.GetValue<string>(),
            JarVersionId = jarVersionId ?? chain[^1]["id"]!.GetValue<string>(),
            ClientJar = clientJar,
            MainClass = Lookup("mainClass") ?? throw new InvalidDataException("В версии не указан mainClass"),
            LegacyArguments = Lookup("minecraftArguments"),
            AssetsId = Lookup("assets") ?? assetIndex?["id"]?.GetValue<string>(),
            AssetIndex = assetIndex == null ? null : new FileRef(
                assetIndex["url"]!.GetValue<string>(),
                assetIndex["sha1"]?.GetValue<string>(),
                assetIndex["size"]?.GetValue<long>() ?? -1),
            JavaComponent = javaVersion?["component"]?.GetValue<string>() ?? "jre-legacy",
            JavaMajor = javaVersion?["majorVersion"] is JsonValue jm ? (int) jm.GetValue<double>() : 8,
            Type = Lookup("type") ?? "release",
        };

        // Аргументы складываются от корня к листу: родительские идут первыми, потомок дописывает свои после
        foreach (var node in chain.Reverse())
        {
            // Nodes without an arguments object add nothing; null entries in the arrays are
            // skipped, and the rest are cloned so the lists do not share nodes with the source
            // manifests.
            if (node["arguments"] is not JsonObject arguments)
            {
                continue;
            }

            if (arguments["game"] is JsonArray game)
            {
                resolved.GameArguments.AddRange(game.Where(n => n != null).Select(n => n!.DeepClone()));
            }
            if (arguments["jvm"] is JsonArray jvm)
            {
                resolved.JvmArguments.AddRange(jvm.Where(n => n != null).Select(n => n!.DeepClone()));
            }
        }

        // Дедупликация по Maven-ключу: оверрайд Forge на библиотеку Mojang с теми же Group:artifact
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // The leaf is read first, so its entry for a key is the one kept and a parent's entry with
        // the same Key is ignored.
        foreach (var node in chain)
        {
            if (node["libraries"] is not JsonArray libraries)
            {
                continue;
            }
            foreach (var library in ParseLibraries(libraries, ctx))
            {
                if (seen.Add(library.Key))
                {
                    resolved.Libraries.Add(library);
                }
            }
        }
        return resolved;

        // Returns the first non-empty string for the key, leaf first; empty strings fall through
        // to ancestors.
        string? Lookup(string key) => chain
            .Select(v => v[key]?.GetValue<string>()).FirstOrDefault(s => !string.IsNullOrEmpty(s));
    }

    private static IEnumerable<LibraryFile> ParseLibraries(JsonArray libraries, RuleContext ctx)
    {
        foreach (var library in libraries.OfType<JsonObject>())
        {
            // Libraries rejected by their rules are dropped before anything else is read.
            if (!RuleContext.Allowed(library["rules"], ctx))
            {
                continue;
            }

            var name = library["name"]?.GetValue<string>();
            if (string.IsNullOrEmpty(name))
            {
                continue;
            }

            var coord = MavenCoord.Parse(name);
            var downloads = library["downloads"] as JsonObject;
            var natives = library["natives"] as JsonObject;
            // One exclude list serves both the main artifact and the native entry of this library.
            var exclude = (library["extract"]?["exclude"] as JsonArray)?
                .Select(e => e!.GetValue<string>()).ToList()
                ?? [];

            // Основной артефакт
            if (downloads?["artifact"] is JsonObject artifact)
            {
                // The path from the artifact is preferred over the coordinate path. No main entry
                // is produced when downloads exists without artifact, or when only natives is
                // present.
                yield return FromArtifact(name, coord.Key, coord.Path, artifact, isNative: false, exclude);
            }
            else if (downloads == null && natives == null)
            {
                // Baked installer (Fabric/Quilt/OptiFine) задаёт только корневой url без размеров
                var root = library["url"]?.GetValue<string>();
                // A missing or empty url falls back to the default library root; the trailing
                // slash is trimmed so the joined URL has exactly one separator.
                if (string.IsNullOrEmpty(root))
                {
                    root = "https://libraries.minecraft.net/";
                }
                yield return new LibraryFile(name, coord.Key, coord.Path,
                    root.TrimEnd('/') + "/" + coord.Path, null, -1, false, exclude);
            }

            // Натив под текущую ОС идёт в отдельную раскладку; Classifier с плейсхолдером ${arch}
            if (natives?[ctx.OsName]?.GetValue<string>() is { } classifierTemplate)
            {
                // For example "natives-windows-${arch}" becomes "natives-windows-64" on a 64-bit
                // system.
                var classifier = classifierTemplate.Replace("${arch}", ctx.Is64Bit ? "64" : "32", StringComparison.Ordinal);
                var nativeCoord = coord.WithClassifier(classifier);
                if (downloads?["classifiers"]?[classifier] is JsonObject nativeArtifact)
                {
                    // The ":native" suffix keeps the native's Key distinct from the main
                    // artifact's, so the dedupe in Resolve keeps both.
                    yield return FromArtifact(name + ":" + classifier, nativeCoord.Key + ":native", nativeCoord.Path,
                        nativeArtifact, isNative: true, exclude);
                }
                else
                {
                    // Without a matching classifiers entry, the URL is built from the library root
                    // and the native coordinate path, with no sha1 and size -1.
                    var root = library["url"]?.GetValue<string>() ?? "https://libraries.minecraft.net/";
                    yield return new LibraryFile(name + ":" + classifier, nativeCoord.Key + ":native",
                        nativeCoord.Path, root.TrimEnd('/') + "/" + nativeCoord.Path, null, -1, true, exclude);
                }
            }
        }
    }

    private static LibraryFile FromArtifact(
        string name, string key, string fallbackPath, JsonObject artifact, bool isNative, IReadOnlyList<string> exclude)
    {
        // An empty or missing path falls back to the Maven coordinate path.
        var path = artifact["path"]?.GetValue<string>();
        return new LibraryFile(
            name,
            key,
            string.IsNullOrEmpty(path) ? fallbackPath : path,
            artifact["url"]?.GetValue<string>(),
            artifact["sha1"]?.GetValue<string>(),
            artifact["size"]?.GetValue<long>() ?? -1,
            isNative,
            exclude);
    }
}
