/*
 * Checks where ManifestService gets its manifest and how ServerPing reads a server's status.
 * Loading falls back from the link to the saved copy and then to the embedded text, reporting its
 * source and giving a warning for either fallback. A successful remote load writes the saved copy
 * that the second load uses.
 */
using Zallator.Core.Manifest;
using Zallator.Core.Minecraft;
using Zallator.StandIn;

namespace Zallator.Tests;

public class ServersTests
{
    /// <summary>
    /// Told apart from the remote manifest by its project name.
    /// </summary>
    private const string Embedded = """{"project": {"name": "Встроенный"}}""";

    [Fact]
    public async Task ManifestComesFromYandexLinkElseSavedCopyElseEmbedded()
    {
        var cache = Path.Combine(Temp.Dir("manifest"), "manifest.json");
        // A random suffix keeps this link apart from other files on the shared host.
        var link = "https://disk.yandex.ru/d/manifest-" + Guid.NewGuid().ToString("N")[..6];
        // The pack key "Main" differs in case from the server's "main", and this still loads,
        // unlike the unknown "nope" below.
        var file = Servers.Put(link, """
            {"project": {"name": "T.S.O.D"}, "packs": {"Main": {"name": "Основа", "minecraft": "1.20.1"}},
             "servers": [{"id": "daxania", "name": "Даксания", "address": "play.example", "pack": "main"}],
             "news": [{"id": "n1", "title": "Открытие"}]}
            """);
        var service = new ManifestService(Embedded, [link], cache);

        var remote = await service.LoadAsync(default);
        Assert.Equal(("remote", null, "Даксания", "Открытие"), (remote.Source, remote.Warning, remote.Manifest.Servers[0].Name, remote.Manifest.News[0].Title));
        Assert.True(File.Exists(cache));

        File.Delete(file);
        var saved = await service.LoadAsync(default);
        Assert.Equal(("cache", "T.S.O.D"), (saved.Source, saved.Manifest.Project.Name));
        Assert.NotNull(saved.Warning);

        File.Delete(cache);
        var embedded = await service.LoadAsync(default);
        Assert.Equal(("embedded", "Встроенный"), (embedded.Source, embedded.Manifest.Project.Name));
        Assert.NotNull(embedded.Warning);

        var error = Assert.Throws<InvalidDataException>(() => ManifestService.Parse(
            """{"servers": [{"id": "x", "name": "Сервер", "pack": "nope"}]}"""));
        Assert.Contains("nope", error.Message);
    }

    [Fact]
    public async Task ServerPingReadsTheStatusOrReportsTheServerOff()
    {
        // The shared host answers pings on GamePort with the GameStatus set up in Servers.
        var status = await ServerPing.PingAsync("127.0.0.1", Servers.Host.GamePort);
        Assert.True(status.Online, status.Error);
        Assert.Equal((3, 50, "1.20.1", 763), (status.Players, status.MaxPlayers, status.VersionName, status.Protocol));
        Assert.Equal("§aДаксания ждёт", status.Description!["text"]!.GetValue<string>());
        Assert.Equal(["Alex", "Steve"], status.Sample);

        // With nothing listening on the port, the result is offline with a fixed message, not an
        // exception.
        var off = await ServerPing.PingAsync("127.0.0.1", StandInHost.FreePort());
        Assert.False(off.Online);
        Assert.Equal("сервер выключен", off.Error);
    }
}
