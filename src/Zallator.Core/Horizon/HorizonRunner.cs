/*
 * Drives the Horizon executables inside an instance directory through their command line and turns
 * their console output into results. QueryAsync, IsCurrentAsync and PrepareAsync each start a tool
 * through RunAsync. RunAsync redirects UTF-8 stdout and stderr, collects them, and turns timeouts
 * and failures into GameSetupException. BuildLaunch does not start anything; it returns start
 * options for the client. Those options redirect stdin only when a discovery URL is set, and
 * SessionJson builds the payload meant for that stdin. The path helpers derive every location from
 * the instance directory, so all callers agree on the layout.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zallator.Core.Manifest;

namespace Zallator.Core.Horizon;

/// <summary>
/// Runs Horizon's own tools.
///
/// The console is the protocol: <c>--launch-api</c> says which options the executable
/// supports, <c>--check</c> says whether the resources are current, and
/// <c>--prepare --progress json</c> reports its progress as JSON lines.
/// </summary>
public static class HorizonRunner
{
    /// <summary>Options the client build is required to support; probed before every launch.</summary>
    public static readonly string[] RequiredClientOptions =
        ["--resources", "--game-dir", "--home", "--session-stdin", "--quickPlayMultiplayer"];

    /// <summary>Manifest loader type that means "Horizon".</summary>
    public const string LoaderType = "horizon";

    /// <summary>True when the pack's own loader section names Horizon.</summary>
    public static bool IsHorizon(PackInfo pack) =>
        pack?.Loader is { } loader && loader.Type.Equals(LoaderType, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only Windows gets the .exe suffix; on other systems the file is the bare name inside the
    /// instance directory.
    /// </summary>
    public static string ClientExe(string instance) =>
        Path.Combine(instance, OperatingSystem.IsWindows() ? "horizon-client.exe" : "horizon-client");

    /// <summary>
    /// RunAsync checks that this file exists and throws a GameSetupException with a message if it
    /// is missing.
    /// </summary>
    public static string PrepareExe(string instance) =>
        Path.Combine(instance, OperatingSystem.IsWindows() ? "horizon-prepare.exe" : "horizon-prepare");

    /// <summary>
    /// Passed as --output to the prepare tool and as --resources to the client, so both tools see
    /// the same directory.
    /// </summary>
    public static string ResourcesDir(string instance) => Path.Combine(instance, "resources");

    /// <summary>
    /// The client uses this directory as its working directory and passes it as both --game-dir and
    /// --home.
    /// </summary>
    public static string GameDir(string instance) => Path.Combine(instance, "game");

    /// <summary>
    /// Whether this instance's Horizon installation is usable at all — the client executable and
    /// the resource manifest are there.
    /// </summary>
    public static bool LooksPrepared(string instance) =>
        File.Exists(ClientExe(instance)) && File.Exists(Path.Combine(ResourcesDir(instance), "horizon-resources.json"));

    /// <summary><c>--launch-api</c>: which options this client build understands.</summary>
    public static async Task<HorizonApi> QueryAsync(string exe, CancellationToken ct)
    {
        // The tool runs from its own directory with no line callback. After 30 seconds RunAsync
        // kills it and throws GameSetupException.
        var result = await RunAsync(exe, ["--launch-api"], Path.GetDirectoryName(exe), null, ct,
                timeout: TimeSpan.FromSeconds(30))
            .ConfigureAwait(false);
        // On a non-zero exit, the last non-empty stderr line goes into the message, or an empty
        // tail if stderr had nothing.
        if (result.ExitCode != 0)
            throw new GameSetupException(
                $"{Path.GetFileName(exe)} не ответил на --launch-api (код {result.ExitCode}): {LastLine(result.Error)}");

        JsonObject json;
        try
        {
            // Parse returns null for a JSON null literal, and the cast yields null for arrays or
            // scalars. Both become a JsonException, so the catch below reports them with malformed
            // or empty output.
            json = JsonNode.Parse(result.Output) as JsonObject ?? throw new JsonException("не объект");
        }
        catch (JsonException ex)
        {
            throw new GameSetupException(
                $"{Path.GetFileName(exe)} вернул непонятный ответ на --launch-api: {ex.Message}");
        }

        // Option entries without a string "name" are dropped. An absent options array gives an
        // empty set. Comparison is ordinal, so "--Home" does not match "--home".
        var options = (json["options"] as JsonArray)?
            .Select(o => o?["name"]?.GetValue<string>())
            .OfType<string>()
            .ToHashSet(StringComparer.Ordinal) ?? [];

        // Only launch_api has a fallback ("?"). The loader version is read from the key "horizon"
        // (LoaderType), and absent fields stay null.
        return new HorizonApi(
            Api: json["launch_api"]?.GetValue<string>() ?? "?",
            Loader: json[LoaderType]?.GetValue<string>(),
            Minecraft: json["minecraft"]?.GetValue<string>(),
            JavaMajor: json["java_major"]?.GetValue<int>(),
            Options: options);
    }

    /// <summary>
    /// <c>--check --output</c>: whether these resources are for the client already installed.
    /// </summary>
    public static async Task<bool> IsCurrentAsync(string instance, CancellationToken ct)
    {
        // The check runs from the instance directory with a three-minute timeout. Only the exit
        // code decides the result.
        var result = await RunAsync(PrepareExe(instance),
                ["--check", "--output", ResourcesDir(instance)], instance, null, ct,
                timeout: TimeSpan.FromMinutes(3))
            .ConfigureAwait(false);
        // The logged reason is the first stdout line. If stdout has no non-empty line, the last
        // stderr line is used instead.
        if (result.ExitCode != 0)
            Log.Info($"Horizon: ресурсы нужно подготовить ({FirstLine(result.Output) ?? LastLine(result.Error)})");
        return result.ExitCode == 0;
    }

    /// <summary>
    /// <c>--prepare --output --complete --progress json</c> with the vanilla client's own files.
    ///
    /// stdout is a stream of progress objects; the last <c>error</c> field becomes the
    /// message when the tool fails.
    /// </summary>
    public static async Task PrepareAsync(string instance, HorizonInputs inputs,
        Action<double, string?> onProgress, CancellationToken ct)
    {
        // Each flag is followed directly by its value. The input paths are passed as given;
        // ArgumentList keeps each one a single argument.
        var args = new List<string>
        {
            "--prepare", "--output", ResourcesDir(instance), "--complete",
            "--progress", "json",
            "--version-json", inputs.VersionJson,
            "--client-jar", inputs.ClientJar,
            "--libraries-dir", inputs.LibrariesDir,
            "--assets-dir", inputs.AssetsDir,
            "--server-jar", inputs.ServerJar,
            "--java-home", inputs.JavaHome,
        };

        // These locals are shared with the line callback. fraction keeps the last reported value,
        // so a message-only line is reported at the previous fraction.
        string? error = null;
        double fraction = 0;
        var result = await RunAsync(PrepareExe(instance), args, instance, line =>
            {
                JsonObject? json;
                // Lines that are not JSON are skipped. JSON that is not an object gives null and
                // is skipped on the next line.
                try { json = JsonNode.Parse(line) as JsonObject; }
                catch (JsonException) { return; }   // plain log line — not progress
                if (json is null) return;

                // A later error overwrites an earlier one, so the last error printed is the one
                // that reaches the exception.
                if (json["error"]?.GetValue<string>() is { } e)
                    error = e;
                // Non-numeric fractions are ignored and numeric ones are clamped; for example 1.2
                // becomes 1 and -0.1 becomes 0.
                if (json["fraction"] is JsonValue v && v.TryGetValue(out double f))
                {
                    fraction = Math.Clamp(f, 0, 1);
                    onProgress(fraction, null);
                }
                // A line that carries both fraction and message calls onProgress twice, first with
                // a null text.
                if (json["message"]?.GetValue<string>() is { } msg)
                {
                    Log.Info("horizon-prepare: " + msg);
                    onProgress(fraction, msg);
                }
            }, ct)
            .ConfigureAwait(false);
        // The message prefers the tool's reported error, then the last stderr line, then the exit
        // code. No timeout is given, so only ct stops a long preparation.
        if (result.ExitCode != 0)
            throw new GameSetupException(
                $"Не удалось подготовить файлы Horizon: {error ?? LastLine(result.Error) ?? $"код {result.ExitCode}"}");
    }

    /// <summary>
    /// Launch options for one client run.
    ///
    /// With a discovery URL the session travels through stdin (<c>--session-stdin</c>).
    /// <c>HORIZON_SESSION_FILE</c> is removed from the environment so a stale one cannot be read instead.
    /// </summary>
    public static ProcessStartInfo BuildLaunch(HorizonLaunch launch)
    {
        // The directory must exist before the client starts in it as its working directory.
        var game = GameDir(launch.Instance);
        Directory.CreateDirectory(game);

        // Encodings are set only when output is redirected, because Process rejects an output
        // encoding without redirection.
        var start = new ProcessStartInfo(ClientExe(launch.Instance))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = game,
            RedirectStandardInput = launch.DiscoveryUrl is not null,
            RedirectStandardOutput = launch.CaptureOutput,
            RedirectStandardError = launch.CaptureOutput,
            StandardOutputEncoding = launch.CaptureOutput ? Encoding.UTF8 : null,
            StandardErrorEncoding = launch.CaptureOutput ? Encoding.UTF8 : null,
        };
        // These three options are always passed; --home points at the same directory as
        // --game-dir.
        foreach (var arg in new[]
                 {
                     "--resources", ResourcesDir(launch.Instance),
                     "--game-dir", game,
                     "--home", game,
                 })
            start.ArgumentList.Add(arg);

        // Matches the stdin redirect above: the client is told to read a session only when stdin
        // is piped.
        if (launch.DiscoveryUrl is not null)
            start.ArgumentList.Add("--session-stdin");
        // A whitespace-only server counts as singleplayer. Otherwise the address follows the flag
        // as one argument.
        if (!string.IsNullOrWhiteSpace(launch.Server))
        {
            start.ArgumentList.Add("--quickPlayMultiplayer");
            start.ArgumentList.Add(launch.Server);
        }
        // Fullscreen wins over size. Size is passed only when both sides are positive, so 1280×0
        // passes neither.
        if (launch.Fullscreen)
            start.ArgumentList.Add("--fullscreen");
        else if (launch.Width > 0 && launch.Height > 0)
        {
            start.ArgumentList.Add("--width");
            start.ArgumentList.Add(launch.Width.ToString(System.Globalization.CultureInfo.InvariantCulture));
            start.ArgumentList.Add("--height");
            start.ArgumentList.Add(launch.Height.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        // Environment starts as a copy of the current process's variables, so inherited entries
        // must be removed explicitly.
        start.Environment.Remove("HORIZON_SESSION_FILE");

        // The nickname is always set. The discovery variable is either set or removed, so a value
        // inherited from the launcher's own environment never reaches the client.
        start.Environment["HORIZON_PLAYER_NAME"] = launch.Nickname;
        if (launch.DiscoveryUrl is not null)
            start.Environment["HORIZON_API_DISCOVERY"] = launch.DiscoveryUrl;
        else
            start.Environment.Remove("HORIZON_API_DISCOVERY");

        return start;
    }

    /// <summary>The stdin payload for <c>--session-stdin</c>.</summary>
    public static string SessionJson(string name, string uuid, string accessToken) =>
        JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["name"] = name,
            ["uuid"] = uuid,
            ["access_token"] = accessToken,
        });

    /// <summary>
    /// Output and Error hold the full captured text, one line per received line.
    /// </summary>
    private sealed record RunResult(int ExitCode, string Output, string Error);

    /// <summary>
    /// Runs one of the instance's tools, feeding stdout line by line as it arrives.
    /// Java options are stripped from the environment so machine-wide settings
    /// do not reach the helper.
    /// </summary>
    private static async Task<RunResult> RunAsync(string exe, IEnumerable<string> args, string? workingDirectory,
        Action<string>? onLine, CancellationToken ct, TimeSpan? timeout = null)
    {
        // Checked before starting so a missing tool gives a readable message instead of a
        // process-start failure.
        if (!File.Exists(exe))
            throw new GameSetupException(
                $"В сборке нет {Path.GetFileName(exe)} — загрузите в сборку на сайте архив Horizon для Windows целиком.");

        var start = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var a in args)
            start.ArgumentList.Add(a);
        // Removing these three variables keeps JVM options set for the whole machine from reaching
        // the helper process.
        foreach (var name in new[] { "_JAVA_OPTIONS", "JAVA_TOOL_OPTIONS", "JDK_JAVA_OPTIONS" })
            start.Environment.Remove(name);

        using var process = new Process { StartInfo = start };
        var output = new StringBuilder();
        var error = new StringBuilder();
        // A null Data marks end of stream. Appends are locked because the handlers run on pool
        // threads, and onLine runs on the same thread outside the lock.
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data is null)
                return;
            lock (output)
                output.AppendLine(e.Data);
            onLine?.Invoke(e.Data);
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null)
                return;
            lock (error)
                error.AppendLine(e.Data);
        };

        if (!process.Start())
            throw new GameSetupException($"Не удалось запустить {Path.GetFileName(exe)}.");
        // Reading starts right after launch so full pipes cannot stall the child process.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // The linked token fires on either caller cancellation or the timeout. ct is checked
        // afterwards to tell the two apart.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (timeout is { } t)
            timeoutCts.CancelAfter(t);
        try
        {
            await process.WaitForExitAsync(timeoutCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Kill throws InvalidOperationException when the process has already exited, which is
            // ignored. Caller cancellation is rethrown as is; only a timeout becomes
            // GameSetupException.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            if (ct.IsCancellationRequested)
                throw;
            throw new GameSetupException($"{Path.GetFileName(exe)} не ответил вовремя.");
        }
        // WaitForExitAsync does not always flush the redirected output.
        process.WaitForExit();
        return new RunResult(process.ExitCode, output.ToString(), error.ToString());
    }

    /// <summary>
    /// Splitting on '\n' with trimming also strips '\r'. The result is null when the text has no
    /// non-empty line.
    /// </summary>
    private static string? FirstLine(string text) =>
        text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault();

    private static string? LastLine(string text) =>
        text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .LastOrDefault();
}
