using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json.Nodes;
using Zallator.Core;
using Zallator.Core.Minecraft;

namespace Zallator.Tests;

public class ForgeTests
{
    /// <summary>A processor jar, compiled here with javac once: copies its input to its output, or fails on "fail".</summary>
    private static readonly Lazy<byte[]> ProcessorJar = new(() =>
    {
        var dir = Temp.Dir("javac");
        File.WriteAllText(Path.Combine(dir, "Gen.java"), """
            import java.nio.file.*;
            public class Gen {
                public static void main(String[] a) throws Exception {
                    if (a[2].equals("fail")) { System.err.println("Gen: cannot patch " + a[0]); System.exit(2); }
                    Files.createDirectories(Paths.get(a[1]).getParent());
                    Files.copy(Paths.get(a[0]), Paths.get(a[1]), StandardCopyOption.REPLACE_EXISTING);
                }
            }
            """);
        using var javac = Process.Start("javac", ["-d", dir, Path.Combine(dir, "Gen.java")]);
        javac.WaitForExit();
        var jar = new MemoryStream();
        using (var zip = new ZipArchive(jar, ZipArchiveMode.Create, true))
        {
            using (var writer = new StreamWriter(zip.CreateEntry("META-INF/MANIFEST.MF").Open())) writer.Write("Manifest-Version: 1.0\nMain-Class: Gen\n");
            using (var stream = zip.CreateEntry("Gen.class").Open()) stream.Write(File.ReadAllBytes(Path.Combine(dir, "Gen.class")));
        }
        return jar.ToArray();
    });

    /// <summary>Publishes Forge's installer for this version: one client processor making the "client" library.</summary>
    private static void PublishInstaller(GameContent content, string forge, string made = "client", string mode = "ok", string? expected = null)
    {
        var full = GameContent.Minecraft + "-" + forge;
        var processor = GameContent.Put("https://maven.minecraftforge.net/test/gen/1.0/gen-1.0.jar", ProcessorJar.Value);
        var fmlloader = GameContent.Put($"https://maven.minecraftforge.net/net/minecraftforge/fmlloader/{full}/fmlloader-{full}.jar", GameContent.Zip(("Fml.class", "fml")));
        var clientSha1 = content.Version["downloads"]!["client"]!["sha1"]!.GetValue<string>();
        var profile = new JsonObject
        {
            ["json"] = "/version.json",
            ["data"] = new JsonObject
            {
                ["PATCHED"] = new JsonObject { ["client"] = $"[net.minecraftforge:forge:{full}:{made}]" },
                ["MODE"] = new JsonObject { ["client"] = $"'{mode}'" },
            },
            ["libraries"] = new JsonArray(new JsonObject { ["name"] = "test:gen:1.0", ["downloads"] = new JsonObject { ["artifact"] = GameContent.Ref(processor, path: "test/gen/1.0/gen-1.0.jar") } }),
            ["processors"] = new JsonArray(new JsonObject
            {
                ["sides"] = new JsonArray("client"),
                ["jar"] = "test:gen:1.0",
                ["args"] = new JsonArray("{MINECRAFT_JAR}", "{PATCHED}", "{MODE}"),
                ["outputs"] = new JsonObject { ["{PATCHED}"] = $"'{expected ?? clientSha1}'" },
            }),
        };
        var version = new JsonObject
        {
            ["id"] = $"{GameContent.Minecraft}-forge-{forge}",
            ["inheritsFrom"] = GameContent.Minecraft,
            ["mainClass"] = "cpw.mods.bootstraplauncher.BootstrapLauncher",
            ["arguments"] = new JsonObject { ["game"] = new JsonArray("--launchTarget", "forgeclient"), ["jvm"] = new JsonArray() },
            ["libraries"] = new JsonArray(
                new JsonObject { ["name"] = $"net.minecraftforge:fmlloader:{full}", ["downloads"] = new JsonObject { ["artifact"] = GameContent.Ref(fmlloader, path: $"net/minecraftforge/fmlloader/{full}/fmlloader-{full}.jar") } },
                new JsonObject
                {
                    ["name"] = $"net.minecraftforge:forge:{full}:client",
                    ["downloads"] = new JsonObject { ["artifact"] = new JsonObject { ["path"] = $"net/minecraftforge/forge/{full}/forge-{full}-client.jar", ["url"] = "" } },
                }),
        };
        GameContent.Put($"https://maven.minecraftforge.net/net/minecraftforge/forge/{full}/forge-{full}-installer.jar",
            GameContent.Zip(("install_profile.json", profile.ToJsonString()), ("version.json", version.ToJsonString())));
    }

    private static string Pack(string forge) =>
        $$$"""{"name": "Forge", "minecraft": "{{{GameContent.Minecraft}}}", "loader": {"type": "forge", "version": "{{{forge}}}"}}""";

    [Fact]
    public async Task ForgePackIsInstalledAndLaunchedThroughForge()
    {
        var content = new GameContent();
        PublishInstaller(content, "47.4.0");
        var manifest = GameContent.Manifest(Pack("47.4.0"));
        var service = new GameService(new GamePaths(content.Root));
        await GameContent.InstallRuntimeAsync(service);

        var (game, output, _) = await GameContent.PlayAsync(service, manifest, new PlayOptions { Nickname = "Steve" });

        Assert.Contains("cpw.mods.bootstraplauncher.BootstrapLauncher", output);
        Assert.Contains("forgeclient", output);
        var classpath = output[output.IndexOf("-cp") + 1];
        Assert.Contains(service.Paths.Library("net/minecraftforge/fmlloader/1.20.1-47.4.0/fmlloader-1.20.1-47.4.0.jar"), classpath);
        Assert.Contains(service.Paths.Library("net/minecraftforge/forge/1.20.1-47.4.0/forge-1.20.1-47.4.0-client.jar"), classpath);
        Assert.Contains("earlyWindowControl = false", File.ReadAllLines(Path.Combine(game.InstanceDir, "config", "fml.toml")));

        // Installed: a second preparation needs neither the installer nor its processor.
        Directory.Delete(Path.Combine(service.Paths.Cache, "forge"), true);
        Directory.Delete(Path.Combine(Servers.Host.ContentRoot, "maven.minecraftforge.net"), true);
        await service.PrepareAsync(manifest, manifest.Servers[0], new PlayOptions { Nickname = "Steve" }, null, default);
    }

    [Fact]
    public async Task ForgeRulesRefuseMissingFilesAndReportTheProcessorsError()
    {
        var content = new GameContent();
        var service = new GameService(new GamePaths(content.Root));
        await GameContent.InstallRuntimeAsync(service);
        PublishInstaller(content, "47.4.1", made: "other");
        PublishInstaller(content, "47.4.2", mode: "fail");
        PublishInstaller(content, "47.4.3", expected: new string('0', 40));

        var missing = GameContent.Manifest(Pack("47.4.1"));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.PrepareAsync(missing, missing.Servers[0], new PlayOptions { Nickname = "Steve" }, null, default));
        Assert.StartsWith("Не хватает файлов Forge", error.Message);

        var failing = GameContent.Manifest(Pack("47.4.2"));
        var failed = await Assert.ThrowsAsync<GameSetupException>(() => service.PrepareAsync(failing, failing.Servers[0], new PlayOptions { Nickname = "Steve" }, null, default));
        Assert.Contains("Gen: cannot patch", failed.Message);

        // An output that is not the profile's is refused, and refused again on the next try.
        var wrong = GameContent.Manifest(Pack("47.4.3"));
        for (var attempt = 0; attempt < 2; attempt++)
            Assert.EndsWith("не совпал с ожидаемым.", (await Assert.ThrowsAsync<GameSetupException>(() => service.PrepareAsync(wrong, wrong.Servers[0], new PlayOptions { Nickname = "Steve" }, null, default))).Message);

        var instance = Temp.Dir("fml");
        Directory.CreateDirectory(Path.Combine(instance, "config"));
        File.WriteAllText(Path.Combine(instance, "config", "fml.toml"), "maxThreads = -1\n  earlyWindowControl = true\nversionCheck = true\n");
        ForgeEarlyWindow.Apply(instance);
        Assert.Equal(["maxThreads = -1", "  earlyWindowControl = false", "versionCheck = true"], File.ReadAllLines(Path.Combine(instance, "config", "fml.toml")));
    }
}
