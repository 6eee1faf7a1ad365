/*
 * Starts a game process and sends each stdout and stderr line to three places: a bounded in-memory
 * tail, a UTF-8 log file and the Output event. It also raises Exited once with the exit code. The
 * constructor is private, so Start is the entry point: it attaches handlers before Process.Start,
 * writes optional stdin, then begins async reads. The gate lock is shared by the line handler,
 * Tail and Dispose, so the queue and the writer are never used from two threads at once. The other
 * helpers wait for the game window, find crash reports written after launch, and kill the process
 * tree.
 */
using System.Diagnostics;
using Zallator.Core.Util;

namespace Zallator.Core.Minecraft;

/// <summary>Запущенный процесс Minecraft с буфером хвоста лога и файлом лога игры.</summary>
public sealed class GameSession : IDisposable
{
    /// <summary>
    /// Newest lines of combined stdout and stderr, capped at 400 by OnLine and only touched under
    /// gate.
    /// </summary>
    private readonly Queue<string> tail = new();
    private readonly object gate = new();
    /// <summary>
    /// Stays null when the file could not be opened; lines then still reach the tail and Output.
    /// </summary>
    private readonly StreamWriter? log;
    /// <summary>
    /// Switched from 0 to 1 atomically by the first OnExited call, so Exited is raised at most
    /// once.
    /// </summary>
    private int exitHandled;

    private GameSession(Process process, string gameDirectory, string logPath)
    {
        Process = process;
        GameDirectory = gameDirectory;
        LogPath = logPath;
        // Local time, which FindCrashReport compares against the local LastWriteTime of report
        // files.
        StartedAt = DateTime.Now;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
            // The share flags let other programs read or delete the log while the game writes it.
            // AutoFlush keeps the file current after every line, and UTF8Encoding(false) writes no
            // byte-order mark.
            log = new StreamWriter(
                new FileStream(logPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete),
                new System.Text.UTF8Encoding(false)) { AutoFlush = true };
        }
        catch (IOException ex)
        {
            Log.Warn("Не удалось открыть лог игры: " + ex.Message);
        }
    }

    public Process Process { get; }
    public string GameDirectory { get; }
    public string LogPath { get; }
    public DateTime StartedAt { get; }
    public bool KilledByUser { get; private set; }
    public event Action<string>? Output;
    public event Action<int>? Exited;

    public static GameSession Start(ProcessStartInfo psi, string logPath, string? standardInput = null)
    {
        // Without EnableRaisingEvents the Process.Exited event never fires, and OnExited would not
        // run.
        var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
        var session = new GameSession(process, psi.WorkingDirectory, logPath);
        // Handlers are attached before Start so no early line or exit is missed; both streams feed
        // the same tail.
        process.OutputDataReceived += (_, e) => session.OnLine(e.Data);
        process.ErrorDataReceived += (_, e) => session.OnLine(e.Data);
        process.Exited += (_, _) => session.OnExited();
        Log.Info("Запуск игры: " + LaunchBuilder.Describe(psi));
        try
        {
            if (!process.Start())
                throw new InvalidOperationException("Не удалось запустить игру");
        }
        catch
        {
            // Closes the log writer and the Process before rethrowing, so a failed launch leaves
            // no open file behind.
            session.Dispose();
            throw;
        }
        // Stdin is closed right after the optional write so the child sees end of input. When no
        // input is given it is still closed at once.
        if (psi.RedirectStandardInput)
        {
            try
            {
                if (standardInput != null)
                    process.StandardInput.Write(standardInput);
                process.StandardInput.Close();
            }
            catch (IOException ex)
            {
                Log.Warn("Не удалось передать игре данные запуска: " + ex.Message);
            }
        }
        // Async reading is started only for streams that were redirected; BeginOutputReadLine
        // throws on a stream that was not.
        if (psi.RedirectStandardOutput) process.BeginOutputReadLine();
        if (psi.RedirectStandardError) process.BeginErrorReadLine();
        Log.Info($"Игра запущена, PID {process.Id}");
        return session;
    }

    public IReadOnlyList<string> Tail()
    {
        // Returns a copy taken under the lock, so callers can enumerate it while new lines keep
        // arriving.
        lock (gate)
            return tail.ToList();
    }

    /// <summary>Ждет появления главного окна; для версий без Display API допустим таймаут.</summary>
    public async Task<bool> WaitForWindowAsync(TimeSpan timeout, CancellationToken ct)
    {
        // Polls every 400 ms. It returns false if the process exits or can no longer be queried,
        // and true once a main window handle exists. After a timeout or a cancel seen at the loop
        // check, it returns true while the process is still running. A cancel during Task.Delay
        // surfaces as OperationCanceledException instead.
        var started = Stopwatch.StartNew();
        while (started.Elapsed < timeout && !ct.IsCancellationRequested)
        {
            try
            {
                // Process caches MainWindowHandle and HasExited, so Refresh is needed on every
                // pass to see changes.
                Process.Refresh();
                if (Process.HasExited) return false;
                if (Process.MainWindowHandle != IntPtr.Zero) return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
            await Task.Delay(400, ct).ConfigureAwait(false);
        }
        return !Process.HasExited;
    }

    /// <summary>Свежий отчет о падении: crash-reports/ или hs_err_pid*.log, созданный во время игры.</summary>
    public string? FindCrashReport()
    {
        // Gathers crash-*.txt from crash-reports/ and hs_err_pid*.log from the game directory,
        // keeps files written no more than 5 s before StartedAt, and returns the newest. For
        // example, a file written 3 s before start counts, but one written 10 s before does not.
        // Returns null when nothing matches.
        var candidates = new List<FileInfo>();
        var crashDir = Path.Combine(GameDirectory, "crash-reports");
        if (Directory.Exists(crashDir))
            candidates.AddRange(new DirectoryInfo(crashDir).GetFiles("crash-*.txt"));
        if (Directory.Exists(GameDirectory))
            candidates.AddRange(new DirectoryInfo(GameDirectory).GetFiles("hs_err_pid*.log"));
        return candidates
            .Where(f => f.LastWriteTime >= StartedAt.AddSeconds(-5))
            .OrderByDescending(f => f.LastWriteTime)
            .FirstOrDefault()?.FullName;
    }

    public void Kill()
    {
        try
        {
            if (!Process.HasExited)
            {
                // The flag is set before Kill so Exited subscribers reading it already see true;
                // it stays false if the process had exited on its own.
                KilledByUser = true;
                // Kills child processes too. InvalidOperationException, raised when there is no
                // running process, is swallowed.
                Process.Kill(entireProcessTree: true);
            }
        }
        catch (InvalidOperationException) { }
    }

    private void OnLine(string? line)
    {
        // The DataReceived events send a null line when a stream reaches its end; it is ignored.
        if (line == null) return;
        lock (gate)
        {
            tail.Enqueue(line);
            while (tail.Count > 400)
                tail.Dequeue();
            // Written inside the lock so lines from the two streams never interleave mid-line, and
            // Dispose cannot close the writer during a write.
            log?.WriteLine(line);
        }
        // Raised outside the lock so slow subscribers do not hold up the other stream's handler or
        // Tail.
        Output?.Invoke(line);
    }

    private void OnExited()
    {
        if (Interlocked.Exchange(ref exitHandled, 1) == 1) return;
        // A WaitForExit call without a timeout also waits for redirected async output to drain, so
        // the final lines reach the tail before Exited is raised.
        try { Process.WaitForExit(); } catch (InvalidOperationException) { }
        var code = -1;
        // Stays -1 when the exit code cannot be read.
        try { code = Process.ExitCode; } catch (InvalidOperationException) { }
        Log.Info($"Игра закрыта, код выхода {code}");
        Exited?.Invoke(code);
    }

    public void Dispose()
    {
        // Disposed under gate so the writer is not closed while OnLine is writing a line.
        lock (gate) log?.Dispose();
        Process.Dispose();
    }
}
