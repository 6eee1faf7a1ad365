/*
 * Checks the launcher rules that need no window by reading its source tree, which is located from
 * this file's path. The first test covers AutoMemory cases, EmbeddedFiles lookups and the embedded
 * manifest's project name. The second checks that index.html, app.js and Bridge.cs agree on
 * element ids and message names.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Zallator.Core.Manifest;
using Zallator.Launcher;

namespace Zallator.Tests;

/// <summary>The launcher's rules that need no window, from its own files compiled in here.</summary>
public class LauncherTests
{
    /// <summary>
    /// CallerFilePath supplies this file's path at compile time. Going up two folders reaches the
    /// repository root, wherever the tests run from.
    /// </summary>
    private static string Launcher([CallerFilePath] string here = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "src", "Launcher"));

    [Fact]
    public void AutoMemoryEmbeddedFilesAndManifestFollowTheirRules()
    {
        // These five cases fix AutoMemory's output; none exceeds the second argument, and none
        // falls below the third.
        Assert.Equal(3072, LauncherSettings.AutoMemory(4096, 4096, 3072));
        Assert.Equal(4096, LauncherSettings.AutoMemory(8192, 6144, 3072));
        Assert.Equal(6144, LauncherSettings.AutoMemory(16384, 8192, 3072));
        Assert.Equal(4096, LauncherSettings.AutoMemory(32768, 4096, 3072));
        Assert.Equal(8192, LauncherSettings.AutoMemory(65536, 12288, 3072));

        // Lookups start at the source wwwroot folder. A path climbing out with .. and a missing
        // file both return null.
        EmbeddedFiles.DevRoot = Path.Combine(Launcher(), "wwwroot");
        using (var page = EmbeddedFiles.OpenWeb("/index.html"))
            Assert.Contains("app.js", new StreamReader(page!).ReadToEnd());
        Assert.Null(EmbeddedFiles.OpenWeb("../manifest.json"));
        Assert.Null(EmbeddedFiles.OpenWeb("missing.css"));

        Assert.Equal("T.S.O.D — The Survivor Of Daxania", ManifestService.Parse(EmbeddedFiles.ReadText("manifest.json")).Project.Name);
    }

    [Fact]
    public void PageAndBridgeSpeakTheSameMessages()
    {
        var html = File.ReadAllText(Path.Combine(Launcher(), "wwwroot", "index.html"));
        var script = File.ReadAllText(Path.Combine(Launcher(), "wwwroot", "app.js"));
        var bridge = File.ReadAllText(Path.Combine(Launcher(), "Bridge.cs"));
        static HashSet<string> All(string text, string pattern) => Regex.Matches(text, pattern, RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToHashSet();
        // Cuts out the handlers object, from its opening to the first "\n};" that follows, so only
        // handler names are matched.
        var handlers = script[script.IndexOf("const handlers = {")..script.IndexOf("\n};", script.IndexOf("const handlers = {"))];

        // Every element the script reaches is on the page; every message it sends, the Bridge handles; and back.
        Assert.Empty(All(script, @"\$\('([\w-]+)'\)").Except(All(html, @"id=""([\w-]+)""")));
        // The messages the script sends must form the same set as the cases the Bridge handles.
        Assert.Equal(All(bridge, @"case ""(\w+)"":"), All(script, @"send\('(\w+)'"));
        // Each type the Bridge sends back needs a handler at two-space indent, and each handler
        // needs a matching type.
        Assert.Equal(All(bridge, @"type = ""(\w+)"""), All(handlers, @"^  (\w+)\("));
    }
}
