/*
 * Tests pack installation through GameService and directly through PackInstaller, using archives
 * served by the shared host. The first test publishes two versions of one pack and checks
 * readiness, cache size and clearing, restored strict files, excluded files that keep local edits,
 * and removal of files dropped from a managed folder. The second covers a SHA-256 mismatch,
 * keepIfExists, an archive with several top folders, and CatchUpAsync. CatchUpAsync acts only on
 * drift, calls reopen and then complete, and restores from the cached archive after the served
 * copy is gone.
 */
using System.Security.Cryptography;
using Zallator.Core;
using Zallator.Core.Manifest;
using Zallator.Core.Net;
using Zallator.Core.Packs;

namespace Zallator.Tests;

public class PackTests
{
    /// <summary>
    /// Lowercase hex, the form the manifests carry.
    /// </summary>
    private static string Sha256(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    [Fact]
    public async Task PackArchiveBehindYandexLinkAndExtraFileAreInstalledAndKeptCurrent()
    {
        var content = new GameContent();
        // Served apart from the archive and listed in extraFiles; it lives in the managed mods
        // folder yet must survive updates.
        var extra = GameContent.Put("https://files.example/mods/big-mod.jar", "big");
        // Each call serves a new zip at a link named for its version and returns a manifest with
        // that zip's exact size and hash.
        LauncherManifest Publish(string version, params (string, string)[] files)
        {
            var zip = GameContent.Zip(files);
            Servers.Put($"https://disk.yandex.ru/d/pack-{version}", zip);
            return GameContent.Manifest($$"""
                {"name": "Сборка", "minecraft": "{{GameContent.Minecraft}}", "downloadSizeHint": 1000000,
                 "source": {"url": "https://disk.yandex.ru/d/pack-{{version}}", "version": "{{version}}", "size": {{zip.Length}}, "sha256": "{{Sha256(zip)}}"},
                 "managedDirs": ["mods"], "strictPaths": ["config/strict"], "exclude": ["options.txt"],
                 "extraFiles": [{"path": "mods/big-mod.jar", "url": "{{extra.Url}}", "sha1": "{{extra.Sha1}}", "size": {{extra.Size}}}]}
                """);
        }
        var service = new GameService(new GamePaths(content.Root));
        var options = new PlayOptions { Nickname = "Steve" };
        // All entries sit under one top folder, pack/, and the reads below find them at the
        // instance root.
        var v1 = Publish("1", ("pack/mods/a.jar", "a"), ("pack/mods/b.jar", "b"), ("pack/options.txt", "fov:70"), ("pack/config/strict/s.cfg", "s"));
        Assert.False(service.IsReady(v1, v1.Servers[0]));

        var game = await service.PrepareAsync(v1, v1.Servers[0], options, null, default);
        string Read(string path) => File.ReadAllText(Path.Combine(game.InstanceDir, path));
        Assert.Equal(("a", "b", "fov:70", "big"), (Read("mods/a.jar"), Read("mods/b.jar"), Read("options.txt"), Read("mods/big-mod.jar")));
        Assert.True(service.IsReady(v1, v1.Servers[0]));
        // The cache holds just the pack archive, so its size equals the manifest's source size.
        Assert.Equal(v1.Packs["main"].Source!.Size, service.CacheSize());
        service.ClearCache();
        Assert.Equal(0, service.CacheSize());

        // A strict file changed by hand is restored before launch, and the pack's extra file in mods stays.
        File.WriteAllText(Path.Combine(game.InstanceDir, "config", "strict", "s.cfg"), "changed");
        // Runs with the cache just cleared and still puts the pack's "s" back in the strict file.
        await service.PrepareAsync(v1, v1.Servers[0], options, null, default);
        Assert.Equal(("s", "big"), (Read("config/strict/s.cfg"), Read("mods/big-mod.jar")));

        // options.txt is excluded, so the local "fov:90" outlives v2's "fov:80".
        File.WriteAllText(Path.Combine(game.InstanceDir, "options.txt"), "fov:90");
        var v2 = Publish("2", ("pack/mods/a.jar", "a2"), ("pack/options.txt", "fov:80"));
        await service.PrepareAsync(v2, v2.Servers[0], options, null, default);
        Assert.Equal(("a2", "fov:90"), (Read("mods/a.jar"), Read("options.txt")));
        // b.jar is missing from v2 and mods is managed, so it is deleted.
        Assert.False(File.Exists(Path.Combine(game.InstanceDir, "mods", "b.jar")));
    }

    [Fact]
    public async Task PackRulesAreHonoured()
    {
        var root = Temp.Dir("packs");
        var installer = new PackInstaller(new GamePaths(root), new Downloader());
        var instance = Path.Combine(root, "instance");
        // The instance starts with a save that the install must not overwrite.
        Directory.CreateDirectory(Path.Combine(instance, "world"));
        File.WriteAllText(Path.Combine(instance, "world", "level.dat"), "mine");
        var zip = GameContent.Zip(("world/level.dat", "pack"), ("world/region.mca", "region"), ("config/x.cfg", "1"), ("mods/a.jar", "a"));
        Servers.Put("https://files.example/packs/rules.zip", zip);
        // world/ is kept if it exists and config is strict. The hash is a parameter, so the same
        // pack can first be tried with a wrong one.
        PackInfo Pack(string sha256) => new()
        {
            Name = "Правила",
            Source = new PackSource { Url = "https://files.example/packs/rules.zip", Version = "1", Sha256 = sha256 },
            KeepIfExists = ["world/"],
            StrictPaths = ["config"],
        };

        // A wrong SHA-256 fails and leaves the instance as it was.
        await Assert.ThrowsAsync<InvalidDataException>(() => installer.EnsureAsync("rules", Pack(new string('0', 64)), instance, false, new StageReporter(), default));
        // Only the original level.dat exists, and the instance is not marked installed.
        Assert.Equal(["level.dat"], Directory.GetFiles(instance, "*", SearchOption.AllDirectories).Select(Path.GetFileName));
        Assert.False(PackInstaller.IsInstalled(instance));

        // Several top folders: nothing is stripped. KeepIfExists: written only where missing.
        var pack = Pack(Sha256(zip));
        await installer.EnsureAsync("rules", pack, instance, false, new StageReporter(), default);
        // level.dat keeps "mine", while region.mca, absent before, is written from the archive.
        Assert.Equal(("mine", "region", "1"), (File.ReadAllText(Path.Combine(instance, "world", "level.dat")),
            File.ReadAllText(Path.Combine(instance, "world", "region.mca")), File.ReadAllText(Path.Combine(instance, "config", "x.cfg"))));

        // Nothing drifted: CatchUp does nothing.
        var calls = new List<string>();
        // The callbacks record whether CatchUpAsync did anything.
        await installer.CatchUpAsync("rules", pack, instance, new StageReporter(), () => calls.Add("reopen"), () => calls.Add("complete"), default);
        Assert.Empty(calls);

        // A strict file changed by hand and one added are put back as the pack has them, from the cached archive.
        File.WriteAllText(Path.Combine(instance, "config", "x.cfg"), "2");
        // cheat.cfg is new inside a strict folder and must go. mine.jar sits in mods, which this
        // pack neither manages nor makes strict, and must stay.
        File.WriteAllText(Path.Combine(instance, "config", "cheat.cfg"), "1");
        File.WriteAllText(Path.Combine(instance, "mods", "mine.jar"), "mine");
        // Deleting the served folder means the restore can only come from the installer's cached
        // archive.
        Directory.Delete(Path.Combine(Servers.Host.ContentRoot, "files.example", "packs"), true);
        await installer.CatchUpAsync("rules", pack, instance, new StageReporter(), () => calls.Add("reopen"), () => calls.Add("complete"), default);
        Assert.Equal(["reopen", "complete"], calls);
        Assert.Equal("1", File.ReadAllText(Path.Combine(instance, "config", "x.cfg")));
        Assert.False(File.Exists(Path.Combine(instance, "config", "cheat.cfg")));
        Assert.True(File.Exists(Path.Combine(instance, "mods", "mine.jar")));
    }
}
