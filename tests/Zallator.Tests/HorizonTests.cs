/*
 * Checks the Horizon path end to end. PublishHorizonPack serves a zip holding shell-script tools
 * and returns a manifest pointing at it. InstallPackAsync unpacks that zip into the "main"
 * instance and marks the tools executable, and GameService then prepares or plays the pack. The
 * runtime and the pack must be in place before PlayAsync, and accounts.json must be written before
 * AccountApi.LoginAsync. One test follows a signed-in launch through the session JSON sent on
 * stdin; the other covers the refusals for licence, password and an old client, plus how mods are
 * rebuilt.
 */
using System.Text.Json.Nodes;
using Zallator.Core;
using Zallator.Core.Horizon;
using Zallator.Core.Manifest;
using Zallator.Core.Net;
using Zallator.Core.Packs;

namespace Zallator.Tests;

public class HorizonTests
{
    /// <summary>
    /// The options every client reports for --launch-api. The array is left open so that the
    /// --session-stdin entry can be appended, and the client script closes it with its own ']'.
    /// </summary>
    private const string ClientOptions = """[{"name": "--resources"}, {"name": "--game-dir"}, {"name": "--home"}, {"name": "--quickPlayMultiplayer"}""";

    /// <summary>Horizon's tools stand in as scripts: they answer as HorizonRunner reads them; the client prints
    /// its arguments and, with --session-stdin, what it reads on stdin.</summary>
    private static LauncherManifest PublishHorizonPack(string version, bool sessionStdin = true, bool requiresLicense = false)
    {
        // On --check the script exits 1 until horizon-resources.json exists in the folder given as
        // its third argument. On --prepare it prints one progress line and then creates that file,
        // so a later check passes.
        var prepare = """
            #!/bin/sh
            case "$1" in
              --launch-api) echo '{"launch_api": "1", "horizon": "2.1", "minecraft": "1.20.1", "java_major": 17, "options": []}';;
              --check) [ -f "$3/horizon-resources.json" ] || { echo "resources missing"; exit 1; };;
              --prepare) echo '{"fraction": 0.5, "message": "patching"}'; mkdir -p "$3"; echo '{}' > "$3/horizon-resources.json";;
            esac
            """;
        // With $$ the holes are {{...}}, so the script's single braces stay literal. When
        // sessionStdin is false the option list lacks --session-stdin. The script echoes each
        // argument on its own line and, with --session-stdin, one 'stdin: ' line holding all of
        // stdin.
        var client = $$"""
            #!/bin/sh
            [ "$1" = --launch-api ] && { echo '{"launch_api": "1", "options": {{ClientOptions}}{{(sessionStdin ? ", {\"name\": \"--session-stdin\"}" : "")}}]}'; exit 0; }
            for a in "$@"; do echo "$a"; done
            case " $* " in *" --session-stdin "*) echo "stdin: $(cat)";; esac
            """;
        // The body of mod.json is the version string, so the first test can read back "1" from the
        // game directory. ru.mod is the file the second test deletes.
        var zip = GameContent.Zip(("horizon/horizon-prepare", prepare), ("horizon/horizon-client", client), ("horizon/mods/core/mod.json", version), ("horizon/mods/ru.mod", "ru"));
        // Each version lands in its own file under disk.yandex.ru/d/ in the host's content root.
        Servers.Put($"https://disk.yandex.ru/d/horizon-{version}", zip);
        // With $$$ the holes are {{{...}}}, so the JSON's closing '}}' stays literal. The size is
        // the zip's exact length, and no sha256 is listed.
        return GameContent.Manifest($$$"""
            {"name": "Horizon", "minecraft": "{{{GameContent.Minecraft}}}", "loader": {"type": "horizon"}, "requiresLicense": {{{(requiresLicense ? "true" : "false")}}},
             "source": {"url": "https://disk.yandex.ru/d/horizon-{{{version}}}", "version": "{{{version}}}", "size": {{{zip.Length}}}}}
            """);
    }

    /// <summary>Unpacks the pack and gives its tools the run bit (Windows runs a .exe by its name).</summary>
    private static async Task InstallPackAsync(GameService service, LauncherManifest manifest)
    {
        var instance = service.InstanceDir("main");
        await new PackInstaller(service.Paths, new Downloader()).EnsureAsync("main", manifest.Packs["main"], instance, false, new StageReporter(), default);
        // The tools are started by path, so both get mode 0b111_101_101, which is rwxr-xr-x.
        foreach (var tool in new[] { HorizonRunner.PrepareExe(instance), HorizonRunner.ClientExe(instance) })
            File.SetUnixFileMode(tool, (UnixFileMode)0b111_101_101);
    }

    /// <summary>
    /// This file holds the one login these tests use; LoginAsync succeeds for steve with this
    /// password and fails for any other.
    /// </summary>
    private static void WriteAccounts() => File.WriteAllText(Path.Combine(Servers.Host.ContentRoot, "accounts.json"),
        """[{"login": "steve", "password": "секрет", "username": "Steve", "uuid": "0f8fb5ac31a4408a9c7b4b1f5e0d1e10"}]""");

    /// <summary>
    /// Requires the manifest's auth block, since both URLs are read from it with a null-forgiving
    /// access.
    /// </summary>
    private static PlayOptions SignedIn(LauncherManifest manifest, SiteAccount account) => new()
    {
        Nickname = account.Username, AccessToken = account.AccessToken, Uuid = account.Uuid,
        SessionUrl = manifest.Auth!.SessionUrl, AccountApiUrl = manifest.Auth.ApiUrl,
    };

    [Fact]
    public async Task HorizonPackIsPreparedAndLaunchedWithTheSiteSession()
    {
        var content = new GameContent();
        var service = new GameService(new GamePaths(content.Root));
        var manifest = PublishHorizonPack("1");
        await GameContent.InstallRuntimeAsync(service);
        await InstallPackAsync(service, manifest);
        WriteAccounts();
        // Comes after WriteAccounts, so the account exists when the login runs.
        var account = await AccountApi.LoginAsync(manifest.Auth!.ApiUrl, "steve", "секрет", default);

        var (game, output, code) = await GameContent.PlayAsync(service, manifest, SignedIn(manifest, account));

        Assert.Equal(0, code);
        Assert.Contains("--session-stdin", output);
        // The client is pointed at the host's game port on loopback.
        Assert.Equal(["--quickPlayMultiplayer", $"127.0.0.1:{Servers.Host.GamePort}"], output.SkipWhile(a => a != "--quickPlayMultiplayer").Take(2));
        // [7..] drops the seven-character "stdin: " prefix. Single throws if the client printed no
        // such line or more than one.
        var session = JsonNode.Parse(output.Single(l => l.StartsWith("stdin: "))[7..])!;
        Assert.Equal(("Steve", account.Uuid), (session["name"]!.GetValue<string>(), session["uuid"]!.GetValue<string>()));
        // The token must be exactly 32 lowercase hex characters.
        Assert.Matches("^[0-9a-f]{32}$", session["access_token"]!.GetValue<string>());
        // The mods and servers.dat are found under GameDir, while horizon-resources.json is under
        // ResourcesDir, which shows that --prepare ran.
        var gameDir = HorizonRunner.GameDir(game.InstanceDir);
        Assert.Equal("1", File.ReadAllText(Path.Combine(gameDir, "mods", "core", "mod.json")));
        Assert.True(File.Exists(Path.Combine(gameDir, "servers.dat")));
        Assert.True(File.Exists(Path.Combine(HorizonRunner.ResourcesDir(game.InstanceDir), "horizon-resources.json")));
    }

    [Fact]
    public async Task LicenceAccountAndHorizonBuildRulesHold()
    {
        var content = new GameContent();
        var service = new GameService(new GamePaths(content.Root));
        WriteAccounts();
        var licensed = PublishHorizonPack("licensed", requiresLicense: true);
        // A pack with requiresLicense rejects a nickname that comes without a signed-in account.
        await Assert.ThrowsAsync<LicenseRequiredException>(() => service.PrepareAsync(licensed, licensed.Servers[0], new PlayOptions { Nickname = "Steve" }, null, default));
        var account = await AccountApi.LoginAsync(licensed.Auth!.ApiUrl, "steve", "секрет", default);
        // Even signed in, the check fails because the host does not confirm a licence for steve,
        // and the error surfaces as a GameSetupException.
        var refused = await Assert.ThrowsAsync<GameSetupException>(() => service.PrepareAsync(licensed, licensed.Servers[0], SignedIn(licensed, account), null, default));
        Assert.Equal("Не удалось проверить лицензию Minecraft: Лицензия Minecraft не подтверждена.", refused.Message);
        var wrong = await Assert.ThrowsAsync<AccountApiException>(() => AccountApi.LoginAsync(licensed.Auth.ApiUrl, "steve", "нет", default));
        Assert.Equal("Неверный логин или пароль.", wrong.Message);

        // This pack's client omits --session-stdin, and PrepareAsync rejects it with a message
        // naming the option.
        var old = PublishHorizonPack("old", sessionStdin: false);
        await GameContent.InstallRuntimeAsync(service);
        await InstallPackAsync(service, old);
        var error = await Assert.ThrowsAsync<GameSetupException>(() => service.PrepareAsync(old, old.Servers[0], new PlayOptions { Nickname = "Steve" }, null, default));
        Assert.Contains("(нет --session-stdin)", error.Message);

        var instance = service.InstanceDir("main");
        // The first run copies ru.mod over. After it is deleted from the instance, the second run
        // leaves only mod.json in the game directory's mods tree, so the copy follows the
        // instance.
        HorizonMods.PrepareGameDir(instance);
        File.Delete(Path.Combine(instance, "mods", "ru.mod"));
        HorizonMods.PrepareGameDir(instance);
        Assert.Equal(["mod.json"], Directory.GetFiles(Path.Combine(HorizonRunner.GameDir(instance), "mods"), "*", SearchOption.AllDirectories).Select(Path.GetFileName));
    }
}
