/*
 * One lazily started StandInHost serves files from a temp folder to every test, and Http.Mirror
 * redirects https requests to it. Parallel runs are off for the assembly because all tests share
 * this host and the global Mirror setting.
 */
using Zallator.Core.Net;
using Zallator.StandIn;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Zallator.Tests;

/// <summary>One stand-in host for the whole run; Http.Mirror points every https request at it.</summary>
public static class Servers
{
    /// <summary>
    /// Mirror is set while the host is built, so any use of Host brings the redirect with it.
    /// </summary>
    private static readonly Lazy<StandInHost> Shared = new(() =>
    {
        var host = new StandInHost(Temp.Dir("content"), 0, 0,
            new GameStatus("§aДаксания ждёт", "1.20.1", 763, 3, 50, ["Alex", "Steve"]));
        Http.Mirror = host.BaseUrl;
        return host;
    });

    public static StandInHost Host => Shared.Value;

    /// <summary>Writes a file the host serves for https://HOST/PATH.</summary>
    public static string Put(string url, byte[] data)
    {
        var uri = new Uri(url);
        var file = Path.Combine(Host.ContentRoot, uri.Host + uri.AbsolutePath);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, data);
        return file;
    }

    public static string Put(string url, string text) => Put(url, System.Text.Encoding.UTF8.GetBytes(text));
}

public static class Temp
{
    public static string Dir(string name)
    {
        // The random eight-character suffix keeps runs and tests from sharing a folder.
        var dir = Path.Combine(Path.GetTempPath(), "zallator-tests", name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }
}
