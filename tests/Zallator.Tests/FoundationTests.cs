using System.Security.Cryptography;
using Zallator.Core;
using Zallator.Core.Net;
using Zallator.Core.Util;

namespace Zallator.Tests;

public class FoundationTests
{
    [Fact]
    public async Task DownloadChecksSizeAndSha1AndLeavesNoFileOnMismatch()
    {
        var data = RandomNumberGenerator.GetBytes(5000);
        Servers.Put("https://files.example/data.bin", data);
        var sha1 = Convert.ToHexString(SHA1.HashData(data));
        var dir = Temp.Dir("download");
        var downloader = new Downloader();

        var good = new DownloadItem("https://files.example/data.bin", Path.Combine(dir, "ok.bin"), data.Length) { Sha1 = sha1 };
        var tracker = new TransferTracker(data.Length, 1);
        await downloader.RunAsync([good], tracker, default);
        Assert.Equal(data, File.ReadAllBytes(good.Path));
        // One item of data.Length bytes, so the tracker ends with every byte and the single file
        // counted.
        Assert.Equal((data.Length, 1), (tracker.BytesDone, tracker.FilesDone));

        // Each bad copy changes one field and gets its own path, so a leftover file can be traced
        // to the case that made it.
        var wrongSize = good with { Path = Path.Combine(dir, "size.bin"), Size = data.Length + 1 };
        var wrongHash = good with { Path = Path.Combine(dir, "hash.bin"), Sha1 = new string('0', 40) };
        foreach (var item in new[] { wrongSize, wrongHash })
        {
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => downloader.DownloadAsync(item, new TransferTracker(0), default));
            Assert.Contains(Path.GetFileName(item.Path), error.Message);
            // The wildcard after the name also matches any partial file beside the target, so a
            // failed download must leave nothing behind.
            Assert.Empty(Directory.GetFiles(dir, Path.GetFileNameWithoutExtension(item.Path) + "*"));
        }

        // Size is always checked; the hash only with verify.
        File.WriteAllBytes(wrongHash.Path, data.Reverse().ToArray());
        // items[0] is correct, items[1] has the right size but reversed bytes, and items[2] does
        // not exist.
        var items = new[] { good, wrongHash with { Sha1 = sha1 }, good with { Path = Path.Combine(dir, "absent.bin") } };
        // Without verify, only the absent file counts as missing. With verify, the hash mismatch
        // of items[1] counts too.
        Assert.Equal([items[2]], await Downloader.SelectMissingAsync(items, false, default));
        Assert.Equal([items[1], items[2]], await Downloader.SelectMissingAsync(items, true, default));
    }

    [Fact]
    public void SafeCombineRefusesPathsOutOfRoot()
    {
        var root = Temp.Dir("safe");
        Assert.Equal(Path.Combine(root, "mods", "a.jar"), Fs.SafeCombine(root, "mods/a.jar"));
        Assert.Throws<InvalidDataException>(() => Fs.SafeCombine(root, "../outside.txt"));
        Assert.Throws<InvalidDataException>(() => Fs.SafeCombine(root, "mods/../../outside.txt"));
        Assert.Throws<InvalidDataException>(() => Fs.SafeCombine(root, Path.GetTempPath()));
    }

    [Fact]
    public void InstallProgressWeighsStepsIgnoresUnknownIdsAndReopens()
    {
        var snapshots = new List<InstallSnapshot>();
        var progress = new InstallProgress(
            [new() { Id = "java", Title = "Java", Weight = 1 }, new() { Id = "assets", Title = "Ресурсы", Weight = 3 }],
            snapshots.Add);
        var reporter = new StageReporter(progress);

        progress.Complete("java");
        // "loader" is not one of the steps, so it changes nothing and the snapshot lists only java
        // and assets.
        progress.Complete("loader");
        reporter.Status("assets", "Загрузка ресурсов", "файлов 1 из 2", 0.5);
        var last = progress.Snapshot();
        // Weights 1 and 3: java done gives 1 and assets half done gives 1.5, so (1 + 1.5) / 4 =
        // 0.625.
        Assert.Equal((1 + 3 * 0.5) / 4, last.Overall, 3);
        Assert.Equal(["java", "assets"], last.Steps.Select(s => s.Id));
        Assert.Equal([StepState.Done, StepState.Active], last.Steps.Select(s => s.State));
        Assert.Equal(("assets", "Загрузка ресурсов", 0.5), (last.Step, last.Title, last.Fraction));

        progress.Reopen("java");
        Assert.Equal(StepState.Active, snapshots[^1].Steps[0].State);
        // Reopening java drops its weight, leaving 1.5 / 4 = 0.375.
        Assert.Equal(0.375, snapshots[^1].Overall, 3);
    }
}
