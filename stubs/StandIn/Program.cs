// Stand-in program for the servers Zallator talks to that cannot be reached here: Mojang's, Forge's and
// the project's download servers (a file host), Yandex Disk's public download API, the site's account
// API and a Minecraft server's status. Not part of the launcher.
//
// dotnet run --project stubs/StandIn -- CONTENT_DIR HTTP_PORT GAME_PORT [--motd TEXT] [--version NAME]
//     [--protocol N] [--online N] [--max N] [--players a,b]
using Zallator.StandIn;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: StandIn CONTENT_DIR HTTP_PORT GAME_PORT [--motd TEXT] [--version NAME] [--protocol N] [--online N] [--max N] [--players a,b]");
    return 2;
}
string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
var status = new GameStatus(
    Option("--motd") ?? "Stand-in server",
    Option("--version") ?? "1.20.1",
    int.Parse(Option("--protocol") ?? "763"),
    int.Parse(Option("--online") ?? "0"),
    int.Parse(Option("--max") ?? "20"),
    (Option("--players") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries));
using var host = new StandInHost(args[0], int.Parse(args[1]), int.Parse(args[2]), status);
Console.WriteLine($"StandIn: http://127.0.0.1:{host.HttpPort}/ (ZALLATOR_MIRROR), game server 127.0.0.1:{host.GamePort}, content {args[0]}");
await Task.Delay(Timeout.Infinite);
return 0;
