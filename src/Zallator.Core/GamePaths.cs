namespace Zallator.Core;

/// <summary>
/// Resolves every on-disk location the launcher uses, under the
/// <c>.tsod</c> root in the user's roaming profile
/// (<c>%APPDATA%\.tsod</c>).
/// </summary>
public sealed class GamePaths
{
    public GamePaths(string root) => Root = Path.GetFullPath(root);

    /// <summary>The default root: <c>%APPDATA%\.tsod</c> on Windows.</summary>
    public static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".tsod");

    /// <summary>
    /// The directory an earlier install (then named "The Last of Craft")
    /// lived in — <c>%APPDATA%\.thelastofcraft</c>.
    /// </summary>
    public static string LegacyRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".thelastofcraft");

    public string Root { get; }
    /// <summary>One directory per installed Minecraft version.</summary>
    public string Versions => Path.Combine(Root, "versions");
    /// <summary>Shared maven-style library jars.</summary>
    public string Libraries => Path.Combine(Root, "libraries");
    public string Assets => Path.Combine(Root, "assets");
    public string AssetIndexes => Path.Combine(Assets, "indexes");
    public string AssetObjects => Path.Combine(Assets, "objects");
    /// <summary>Bundled Java runtimes.</summary>
    public string Runtime => Path.Combine(Root, "runtime");
    /// <summary>Modpack instances (gameDir per `id`).</summary>
    public string Instances => Path.Combine(Root, "instances");
    /// <summary>Per-launch extracted natives.</summary>
    public string Natives => Path.Combine(Root, "natives");
    public string Cache => Path.Combine(Root, "cache");
    public string Logs => Path.Combine(Root, "logs");

    public string VersionDir(string id) => Path.Combine(Versions, id);
    public string VersionJson(string id) => Path.Combine(Versions, id, id + ".json");
    public string VersionJar(string id) => Path.Combine(Versions, id, id + ".jar");
    public string Instance(string packId) => Path.Combine(Instances, packId);

    /// <summary>Path of a library artifact from its maven path (<c>group/artifact/version/file.jar</c>).</summary>
    public string Library(string mavenPath) =>
        Path.Combine(Libraries, mavenPath.Replace('/', Path.DirectorySeparatorChar));
}
