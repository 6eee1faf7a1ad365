/*
 * Holds the installers and the downloader shared across the partial class, plus helpers used by
 * both preparation paths: cache size and clearing, a root path encoding check, a free-space check,
 * default options, and a fail-fast join of tasks.
 */
using System.Text;
using System.Text.Json.Nodes;
using Zallator.Core.Horizon;
using Zallator.Core.Manifest;
using Zallator.Core.Minecraft;
using Zallator.Core.Net;
using Zallator.Core.Packs;
using Zallator.Core.Util;

namespace Zallator.Core;

public sealed partial class GameService
{
	private readonly VersionService versions;
	private readonly GameFilesInstaller files;
	private readonly JavaRuntimeInstaller java;
	private readonly ForgeInstaller forge;
	private readonly PackInstaller packs;
	/// <summary>
	/// One downloader with 16 parallel transfers, shared by every installer.
	/// </summary>
	private readonly Downloader downloader = new() { Parallelism = 16 };

	public long CacheSize()
	{
		// Only the "packs" and "forge" cache subfolders are counted.
		return Fs.DirectorySize(Path.Combine(Paths.Cache, "packs")) + Fs.DirectorySize(Path.Combine(Paths.Cache, "forge"));
	}

	public void ClearCache()
	{
		foreach (var dir in new[] { Path.Combine(Paths.Cache, "packs"), Path.Combine(Paths.Cache, "forge") })
		{
			if (!Directory.Exists(dir)) continue;
			foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
				Fs.TryDelete(file);
		}
	}

	private void CheckRootPath()
	{
		try
		{
			// Encodes the root path in the system's ANSI code page with an exception fallback, so
			// any character outside that page throws. If the code page itself is unavailable, the
			// check is silently skipped.
			Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.ANSICodePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback).GetBytes(Paths.Root);
		}
		catch (EncoderFallbackException)
		{
			throw new GameSetupException("В пути к папке игры есть символы, которые Java не поддерживает на этой системе:\n" + Paths.Root + "\n\nВыберите в настройках папку попроще, например C:\\Games\\EVVAVO.");
		}
		catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
		{
		}
	}

	private void CheckFreeSpace(long required)
	{
		try
		{
			var root = new DriveInfo(Path.GetPathRoot(Paths.Root)!);
			// A drive that is not ready is not checked at all.
			if (root.IsReady && root.AvailableFreeSpace < required)
				throw new GameSetupException($"На диске {root.Name.TrimEnd('\\')} мало места: свободно {Fs.FormatBytes(root.AvailableFreeSpace)}, а для игры нужно около {Fs.FormatBytes(required)}.\n\nОсвободите место или выберите другую папку игры в настройках.");
		}
		catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
		{
			// A failure to read drive information only logs a warning and never blocks
			// preparation.
			Log.Warn($"Не удалось проверить свободное место: {ex.Message}");
		}
	}

	private static void EnsureDefaultOptions(string instance)
	{
		var path = Path.Combine(instance, "options.txt");
		// An existing options.txt is never overwritten; only a missing one gets the Russian
		// language line.
		if (File.Exists(path)) return;
		try { File.WriteAllText(path, "lang:ru_ru\n"); }
		catch (IOException ex) { Log.Warn($"Не удалось создать options.txt: {ex.Message}"); }
	}

	/// <summary>
	/// Waits for tasks as they finish. The first faulted or canceled task cancels the linked
	/// source, then all tasks are awaited together. For example, if the pack task fails with an
	/// IOException and the game task is then canceled, the IOException is rethrown with its
	/// original stack rather than a cancellation.
	/// </summary>
	private static async Task WhenAllFailFast(CancellationTokenSource linked, params Task[] tasks)
	{
		var pending = tasks.ToList();
		while (pending.Count > 0)
		{
			var done = await Task.WhenAny(pending).ConfigureAwait(false);
			pending.Remove(done);
			if (done.IsFaulted || done.IsCanceled)
			{
				linked.Cancel();
				break;
			}
		}

		try
		{
			await Task.WhenAll(tasks).ConfigureAwait(false);
		}
		catch
		{
			var root = tasks.Where(t => t.IsFaulted).SelectMany(t => t.Exception!.InnerExceptions).FirstOrDefault(e => e is not OperationCanceledException);
			if (root is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(root).Throw();
			// Reached when no faulted task holds anything other than a cancellation; it rethrows
			// the exception raised by WhenAll.
			throw;
		}
	}
}
