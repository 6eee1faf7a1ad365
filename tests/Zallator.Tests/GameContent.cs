using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Zallator.Core;
using Zallator.Core.Manifest;
using Zallator.Core.Minecraft;

namespace Zallator.Tests;

/// <summary>
/// Lays out on the stand-in host what Mojang serves for one vanilla version: the version manifest, the version
/// JSON (a library, a library with windows natives, an asset index, javaVersion), the client jar and a Java
/// runtime whose javaw.exe is a script that prints its arguments and java.exe hands on to this machine's java.
/// </summary>
public sealed class GameContent
{
    public const string Minecraft = "1.20.1";
    public const string MainClass = "net.minecraft.client.main.Main";
    /// <summary>
    /// The javaw script exits with this code, and tests expect it back as the game's exit code.
    /// </summary>
    public const int GameExitCode = 3;

    public GameContent(Action<JsonObject>? editVersion = null)
    {
        Root = Temp.Dir("game");
        var client = Put("https://piston-data.mojang.com/v1/objects/client/client.jar", Zip(("net/minecraft/client/main/Main.class", "main")));
        var lib = Put("https://libraries.minecraft.net/com/example/lib/1.0/lib-1.0.jar", Zip(("com/example/Lib.class", "lib")));
        // Only the natives-windows-64 classifier is served, so the ${arch} in the natives map has
        // to become 64 for the jar to be found.
        var native = Put("https://libraries.minecraft.net/org/lwjgl/lwjgl-platform/2.9.4/lwjgl-platform-2.9.4-natives-windows-64.jar",
            Zip(("lwjgl64.dll", "dll"), ("META-INF/MANIFEST.MF", "Manifest-Version: 1.0")));
        var icon = System.Text.Encoding.UTF8.GetBytes("icon");
        var lang = System.Text.Encoding.UTF8.GetBytes("{\"menu.play\":\"Играть\"}");
        // Asset objects sit under the first two hex characters of their SHA-1, then the full hash.
        foreach (var data in new[] { icon, lang })
            Put($"https://resources.download.minecraft.net/{Sha1(data)[..2]}/{Sha1(data)}", data);
        var index = Put("https://piston-meta.mojang.com/v1/packages/index/5.json", new JsonObject
        {
            ["virtual"] = true,
            ["objects"] = new JsonObject
            {
                ["icons/icon.png"] = new JsonObject { ["hash"] = Sha1(icon), ["size"] = icon.Length },
                ["lang/ru_ru.json"] = new JsonObject { ["hash"] = Sha1(lang), ["size"] = lang.Length },
            },
        }.ToJsonString());

        Version = new JsonObject
        {
            ["id"] = Minecraft,
            ["type"] = "release",
            ["mainClass"] = MainClass,
            ["assets"] = "5",
            ["assetIndex"] = Ref(index, "5"),
            ["javaVersion"] = new JsonObject { ["component"] = "java-runtime-gamma", ["majorVersion"] = 17 },
            ["downloads"] = new JsonObject { ["client"] = Ref(client), ["server"] = Ref(client) },
            ["arguments"] = JsonNode.Parse("""
                {"game": ["--username", "${auth_player_name}", "--uuid", "${auth_uuid}", "--version", "${version_name}",
                          "--gameDir", "${game_directory}", "--assetsDir", "${game_assets}",
                          {"rules": [{"action": "allow", "features": {"is_quick_play_multiplayer": true}}],
                           "value": ["--quickPlayMultiplayer", "${quickPlayMultiplayer}"]}],
                 "jvm": ["-Djava.library.path=${natives_directory}", "-cp", "${classpath}"]}
                """),
            ["libraries"] = new JsonArray(
                new JsonObject { ["name"] = "com.example:lib:1.0", ["downloads"] = new JsonObject { ["artifact"] = Ref(lib, path: "com/example/lib/1.0/lib-1.0.jar") } },
                new JsonObject
                {
                    ["name"] = "org.lwjgl:lwjgl-platform:2.9.4",
                    ["natives"] = new JsonObject { ["windows"] = "natives-windows-${arch}", ["linux"] = "natives-linux" },
                    ["extract"] = new JsonObject { ["exclude"] = new JsonArray("META-INF/") },
                    ["downloads"] = new JsonObject { ["classifiers"] = new JsonObject { ["natives-windows-64"] = Ref(native, path: "org/lwjgl/lwjgl-platform/2.9.4/lwjgl-platform-2.9.4-natives-windows-64.jar") } },
                }),
        };
        // Edits run before the version JSON is served and hashed, so the sha1 in the version
        // manifest matches the edited text.
        editVersion?.Invoke(Version);
        var versionJson = Put($"https://piston-meta.mojang.com/v1/packages/version/{Minecraft}.json", Version.ToJsonString());
        Put(VersionService.ManifestUrl, new JsonObject
        {
            ["versions"] = new JsonArray(new JsonObject { ["id"] = Minecraft, ["url"] = versionJson.Url, ["sha1"] = versionJson.Sha1 }),
        }.ToJsonString());

        // The script prints one argument per line and exits with GameExitCode, so a launch's
        // output is its own argument list.
        var javaw = Put("https://piston-data.mojang.com/v1/objects/java/javaw.exe",
            $"#!/bin/sh\nfor a in \"$@\"; do echo \"$a\"; done\nexit {GameExitCode}\n");
        var java = Put("https://piston-data.mojang.com/v1/objects/java/java.exe", "#!/bin/sh\nexec java \"$@\"\n");
        var files = new JsonObject
        {
            ["bin"] = new JsonObject { ["type"] = "directory" },
            ["bin/javaw.exe"] = new JsonObject { ["type"] = "file", ["downloads"] = new JsonObject { ["raw"] = Ref(javaw) } },
            ["bin/java.exe"] = new JsonObject { ["type"] = "file", ["downloads"] = new JsonObject { ["raw"] = Ref(java) } },
        };
        var runtime = Put("https://piston-meta.mojang.com/v1/packages/java/manifest.json", new JsonObject { ["files"] = files }.ToJsonString());
        var entry = new JsonArray(new JsonObject { ["manifest"] = Ref(runtime), ["version"] = new JsonObject { ["name"] = "17.0.8" } });
        // Both Windows architectures offer the same runtime. The second one gets a DeepClone
        // because a JsonNode can have only one parent.
        Put(JavaRuntimeInstaller.RuntimesUrl, new JsonObject
        {
            ["windows-x64"] = new JsonObject { ["java-runtime-gamma"] = entry },
            ["windows-arm64"] = new JsonObject { ["java-runtime-gamma"] = entry.DeepClone() },
        }.ToJsonString());
    }

    public string Root { get; }
    public JsonObject Version { get; }

    /// <summary>A manifest with one server on the stand-in's game port, whose pack is given as JSON.</summary>
    public static LauncherManifest Manifest(string packJson = $$"""{"name": "Основа", "minecraft": "{{Minecraft}}"}""") =>
        ManifestService.Parse($$"""
            {"project": {"name": "T.S.O.D"}, "auth": {"apiUrl": "{{Servers.Host.BaseUrl}}/site.example/api", "sessionUrl": "https://site.example/session"},
             "packs": {"main": {{packJson}}},
             "servers": [{"id": "daxania", "name": "Даксания", "address": "127.0.0.1", "port": {{Servers.Host.GamePort}}, "pack": "main"}]}
            """);

    /// <summary>Prepares the manifest's server, gives the runtime's scripts their run bit (Windows runs a .exe by
    /// its name), launches and waits for the game's exit.</summary>
    public static async Task<(PreparedGame Game, List<string> Output, int ExitCode)> PlayAsync(
        GameService service, LauncherManifest manifest, PlayOptions options, List<InstallSnapshot>? progress = null)
    {
        // progress.Add is passed only when a list is given. A null list means nothing is reported.
        var game = await service.PrepareAsync(manifest, manifest.Servers[0], options, progress is null ? null : progress.Add, default);
        GiveRunBits(service);
        using var session = await service.LaunchAsync(game, options, default);
        var exited = new TaskCompletionSource<int>();
        session.Exited += code => exited.TrySetResult(code);
        // The Exited handler is attached after launch, so a process that has already ended is read
        // directly. TrySetResult keeps whichever result arrives first.
        if (session.Process.HasExited) exited.TrySetResult(session.Process.ExitCode);
        // The bounded wait makes a launch that never exits fail after 30 seconds instead of
        // hanging the run.
        var code = await exited.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // If output is read asynchronously, the parameterless WaitForExit also waits for it to
        // drain, so Tail holds the last lines.
        session.Process.WaitForExit();
        return (game, session.Tail().ToList(), code);
    }

    /// <summary>Prepares the vanilla pack, so that the runtime's java.exe runs Forge's processors.</summary>
    public static async Task InstallRuntimeAsync(GameService service)
    {
        var vanilla = Manifest();
        await service.PrepareAsync(vanilla, vanilla.Servers[0], new PlayOptions { Nickname = "Steve" }, null, default);
        GiveRunBits(service);
    }

    private static void GiveRunBits(GameService service)
    {
        // 0b111_101_101 is the rwxr-xr-x mode, which lets the shell scripts run on Unix.
        foreach (var exe in Directory.EnumerateFiles(service.Paths.Runtime, "*.exe", SearchOption.AllDirectories))
            File.SetUnixFileMode(exe, (UnixFileMode)0b111_101_101);
    }

    public static byte[] Zip(params (string Name, string Text)[] entries)
    {
        var stream = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposing writes
        // the central directory, so ToArray must come after the using block.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            foreach (var (name, text) in entries)
            {
                // A ZipArchive in Create mode allows only one open entry at a time, so each writer
                // is disposed before the next entry is created.
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(text);
            }
        return stream.ToArray();
    }

    public static string Sha1(byte[] data) => Convert.ToHexStringLower(SHA1.HashData(data));

    public static (string Url, string Sha1, long Size) Put(string url, byte[] data)
    {
        Servers.Put(url, data);
        return (url, Sha1(data), data.Length);
    }

    public static (string Url, string Sha1, long Size) Put(string url, string text) => Put(url, System.Text.Encoding.UTF8.GetBytes(text));

    public static JsonObject Ref((string Url, string Sha1, long Size) file, string? id = null, string? path = null)
    {
        // Url, sha1 and size form a file reference. id and path are added only when given, as
        // asset indexes and library artifacts use them.
        var json = new JsonObject { ["url"] = file.Url, ["sha1"] = file.Sha1, ["size"] = file.Size };
        if (id is not null) json["id"] = id;
        if (path is not null) json["path"] = path;
        return json;
    }
}
