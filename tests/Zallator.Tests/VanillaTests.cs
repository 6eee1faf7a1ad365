/*
 * Checks the plain game path. GameContent builds version data and a manifest, GameService prepares
 * and plays them, and the client's printed arguments, servers.dat, options, assets, natives and
 * progress are checked. A second test shows a bad client hash is rejected with the jar named, and
 * that preparing again works after the game's download hosts are emptied. A third checks
 * ServersDat.Upsert against a hand-built NBT file.
 */
using Zallator.Core;
using Zallator.Core.Minecraft;

namespace Zallator.Tests;

public class VanillaTests
{
    [Fact]
    public async Task VanillaPackIsPreparedAndLaunched()
    {
        var content = new GameContent();
        var manifest = GameContent.Manifest();
        var service = new GameService(new GamePaths(content.Root));
        var progress = new List<InstallSnapshot>();

        var (game, output, code) = await GameContent.PlayAsync(service, manifest, new PlayOptions { Nickname = "Steve_1" }, progress);

        Assert.Equal(GameContent.GameExitCode, code);
        var server = $"127.0.0.1:{Servers.Host.GamePort}";
        Assert.Contains(GameContent.MainClass, output);
        // Offline play passes the nickname and the UUID that OfflineAccount derives from it.
        Assert.Equal(["--username", "Steve_1", "--uuid", OfflineAccount.Uuid("Steve_1")], output.SkipWhile(a => a != "--username").Take(4));
        Assert.Equal(["--quickPlayMultiplayer", server], output.SkipWhile(a => a != "--quickPlayMultiplayer").Take(2));
        // The argument after -cp holds the library jar at its GamePaths location.
        Assert.Contains(service.Paths.Library("com/example/lib/1.0/lib-1.0.jar"), output[output.IndexOf("-cp") + 1]);

        var servers = (NbtList)Nbt.Read(File.ReadAllBytes(Path.Combine(game.InstanceDir, "servers.dat")))["servers"]!;
        Assert.Equal(server, ((NbtCompound)servers.Items[0]).GetString("ip"));
        Assert.True(File.Exists(Path.Combine(game.InstanceDir, "options.txt")));
        Assert.True(File.Exists(Path.Combine(service.Paths.Assets, "virtual", "5", "lang", "ru_ru.json")));
        // Only lwjgl64.dll is extracted into the natives folder.
        Assert.Equal(["lwjgl64.dll"], Directory.GetFiles(game.NativesDir, "*", SearchOption.AllDirectories).Select(Path.GetFileName));
        // The last snapshot must report the whole job done, to three decimal places.
        Assert.Equal(1, progress[^1].Overall, 3);
    }

    [Fact]
    public async Task PreparationChecksTheClientAndReusesWhatItHas()
    {
        var manifest = GameContent.Manifest();
        // The client sha1 is overwritten, so the downloaded jar cannot match it.
        var broken = new GameContent(v => v["downloads"]!["client"]!["sha1"] = new string('0', 40));
        var error = await Assert.ThrowsAsync<InvalidDataException>(() =>
            new GameService(new GamePaths(broken.Root)).PrepareAsync(manifest, manifest.Servers[0], new PlayOptions { Nickname = "Steve" }, null, default));
        Assert.Contains(GameContent.Minecraft + ".jar", error.Message);

        var content = new GameContent();
        await new GameService(new GamePaths(content.Root)).PrepareAsync(manifest, manifest.Servers[0], new PlayOptions { Nickname = "Steve" }, null, default);
        // With every hosted game file gone, the second prepare can only succeed from files already
        // under the same root.
        foreach (var host in new[] { "piston-meta.mojang.com", "piston-data.mojang.com", "libraries.minecraft.net", "resources.download.minecraft.net", "launchermeta.mojang.com" })
            Directory.Delete(Path.Combine(Servers.Host.ContentRoot, host), true);
        var again = await new GameService(new GamePaths(content.Root)).PrepareAsync(manifest, manifest.Servers[0], new PlayOptions { Nickname = "Steve" }, null, default);
        Assert.Equal(GameContent.Minecraft, again.Version.Id);
    }

    [Fact]
    public void ServersDatKeepsOtherTagsAndPutsTheLauncherServersFirst()
    {
        var dir = Temp.Dir("serversdat");
        // old shares play.example with the launcher's server but has its own name, a hidden flag
        // and a long-array tag.
        var mine = new NbtCompound { ["name"] = NbtValue.String("Мой"), ["ip"] = NbtValue.String("my.host"), ["icon"] = NbtValue.String("png") };
        var old = new NbtCompound { ["name"] = NbtValue.String("Старое имя"), ["ip"] = NbtValue.String("play.example"), ["hidden"] = NbtValue.Byte(1) };
        old["stats"] = new NbtValue(Nbt.LongArray, new long[] { 1, 2 });
        var list = new NbtList { ElementType = Nbt.Compound };
        list.Items.AddRange([mine, old]);
        var root = new NbtCompound { ["servers"] = list, ["version"] = new NbtValue(Nbt.Int, 3) };
        File.WriteAllBytes(Path.Combine(dir, "servers.dat"), Nbt.Write(root));

        ServersDat.Upsert(dir, [new ServerListEntry("Даксания", "play.example")]);

        var read = Nbt.Read(File.ReadAllBytes(Path.Combine(dir, "servers.dat")));
        var servers = ((NbtList)read["servers"]!).Items.Cast<NbtCompound>().ToList();
        // The launcher's server moves to the front and the user's entry follows it.
        Assert.Equal(["play.example", "my.host"], servers.Select(s => s.GetString("ip")));
        // The matching entry takes the launcher's name, loses hidden, and keeps stats.
        Assert.Equal("Даксания", servers[0].GetString("name"));
        Assert.Null(servers[0]["hidden"]);
        Assert.Equal(new long[] { 1, 2 }, ((NbtValue)servers[0]["stats"]!).Value);
        Assert.Equal("png", servers[1].GetString("icon"));
        // Root tags beside servers, such as version, are written back unchanged.
        Assert.Equal(3, ((NbtValue)read["version"]!).Value);
    }
}
