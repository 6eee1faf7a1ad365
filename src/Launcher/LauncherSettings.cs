/*
 * Keeps the launcher's settings as JSON in the roaming AppData folder. Load first moves the legacy
 * app folder into place, then reads the file or falls back to defaults. It repairs an empty
 * GameRoot or an unknown AfterLaunch value and moves the old default game folder when the settings
 * point at either default location. Save and the folder moves log IO failures instead of throwing.
 * AutoMemory derives the game's memory allocation from total RAM.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zallator.Core;
using Zallator.Core.Util;

namespace Zallator.Launcher;

/// <summary>Настройки лаунчера — settings.json в папке приложения в AppData.</summary>
public sealed class LauncherSettings
{
    public int Schema { get; set; } = 1;
    public string Nickname { get; set; } = "";
    public string GameRoot { get; set; } = GamePaths.DefaultRoot;
    public int MemoryMb { get; set; }
    public string? SelectedServer { get; set; }
    public bool Fullscreen { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public string AfterLaunch { get; set; } = "hide";
    public string JvmArgs { get; set; } = "";
    public bool Effects { get; set; } = true;
    public List<string> SeenNews { get; set; } = new();

    public string? AccountUsername { get; set; }
    public string? AccountUuid { get; set; }
    public string? AccountToken { get; set; }
    public string? MicrosoftAccount { get; set; }

    public static string Directory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TSOD");

    private static string LegacyDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TheLastOfCraft");

    public static string FilePath => Path.Combine(Directory, "settings.json");

    public static LauncherSettings Load()
    {
        // The move has to come before the read, because FilePath already points into the new
        // folder and an old settings.json would otherwise go unseen.
        MoveIfLegacy(LegacyDirectory, Directory);
        var settings = Fs.ReadJson<LauncherSettings>(FilePath) ?? new LauncherSettings();
        if (string.IsNullOrWhiteSpace(settings.GameRoot)) settings.GameRoot = GamePaths.DefaultRoot;

        // Папка игры по умолчанию переехала вместе с переименованием — переносим её, если она на старом месте.
        if (SamePath(settings.GameRoot, GamePaths.LegacyRoot) || SamePath(settings.GameRoot, GamePaths.DefaultRoot))
        {
            MoveIfLegacy(GamePaths.LegacyRoot, GamePaths.DefaultRoot);
            // GameRoot switches to the new default only if that folder now exists or there is no
            // legacy folder. If the move failed and the legacy folder remains, the value read from
            // the file is kept.
            if (System.IO.Directory.Exists(GamePaths.DefaultRoot) || !System.IO.Directory.Exists(GamePaths.LegacyRoot))
                settings.GameRoot = GamePaths.DefaultRoot;
        }

        // Any value other than these three falls back to "hide".
        if (settings.AfterLaunch is not ("hide" or "close" or "keep")) settings.AfterLaunch = "hide";
        return settings;
    }

    private static void MoveIfLegacy(string legacy, string current)
    {
        // Nothing moves when the target already exists, so an existing folder is never
        // overwritten, or when there is no legacy folder.
        if (System.IO.Directory.Exists(current) || !System.IO.Directory.Exists(legacy)) return;
        try
        {
            System.IO.Directory.Move(legacy, current);
            Log.Info("Папка перенесена: " + legacy + " → " + current);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Warn("Не удалось перенести " + legacy + ": " + e.Message);
        }
    }

    private static bool SamePath(string a, string b)
    {
        try
        {
            // Trailing backslashes are trimmed so "C:\Games\" matches "C:\Games", and the
            // comparison ignores case. An unparseable path counts as different.
            return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    public void Save()
    {
        try
        {
            // Failures are only logged, so the caller cannot tell whether the settings were saved.
            Fs.WriteJson(FilePath, this);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Warn("Не удалось сохранить настройки: " + e.Message);
        }
    }

    /// <summary>Память для игры по объёму ОЗУ компьютера, в мегабайтах.</summary>
    public static int AutoMemory(long totalMb, int recommended, int minimum)
    {
        var cap = totalMb switch
        {
            >= 24576 => 8192,
            >= 16384 => 6144,
            >= 12288 => 5120,
            >= 8192 => 4096,
            _ => 3072,
        };
        // The result is the smaller of cap and max(recommended, minimum), raised to at least
        // min(minimum, 60% of RAM). With 16384 MB of RAM, recommended 4096 and minimum 2048, that
        // is min(6144, 4096) = 4096 against min(2048, 9830) = 2048, so 4096.
        return Math.Max(Math.Min(cap, Math.Max(recommended, minimum)), Math.Min(minimum, (int)(totalMb * 0.6)));
    }
}
