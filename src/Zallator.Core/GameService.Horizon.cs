/*
 * Prepares and starts a game whose pack is a Horizon build. PrepareHorizonAsync runs two tasks at
 * the same time: one for the pack archive, and one for the vanilla client, server jar, Java and
 * assets. WhenAllFailFast joins them. The pack is then caught up, and the collected files are
 * passed to PrepareHorizonResourcesAsync, which queries the pack's two executables and runs their
 * preparation step when needed. The server list, default options and mods are then set up in the
 * Horizon game directory. LaunchHorizonAsync takes the resulting PreparedGame, can fetch a game
 * token from the account API, and builds the process through HorizonRunner.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Zallator.Core.Horizon;
using Zallator.Core.Manifest;
using Zallator.Core.Minecraft;
using Zallator.Core.Net;
using Zallator.Core.Packs;

namespace Zallator.Core;

public sealed partial class GameService
{
	private async Task<PreparedGame> PrepareHorizonAsync(LauncherManifest manifest, ServerInfo server, PackInfo pack, PlayOptions options, Action<InstallSnapshot>? onProgress, CancellationToken ct)
	{
		// A Horizon pack cannot be built without an archive, so an empty source URL stops the call
		// before any folder is created or any download starts.
		if (string.IsNullOrWhiteSpace(pack.Source?.Url)) throw new GameSetupException($"Сборка «{pack.Name}» пуста: загрузите в неё архив Horizon для Windows (админка сайта → Сборки).");
		// Weights are relative shares of one progress bar and add up to 100 here, so the "horizon"
		// preparation step alone covers 34% of the bar.
		var steps = new List<InstallStep>
		{
			new() { Id = "pack", Title = "Horizon", Weight = 12 },
			new() { Id = "client", Title = "Minecraft", Weight = 14 },
			new() { Id = "java", Title = "Java", Weight = 8 },
			new() { Id = "assets", Title = "Ресурсы", Weight = 30 },
			new() { Id = "horizon", Title = "Подготовка", Weight = 34 },
			new() { Id = "launch", Title = "Запуск", Weight = 2 }
		};
		var progress = new InstallProgress(steps, onProgress ?? (_ => { }));
		var reporter = new StageReporter(progress);
		var ctx = new RuleContext();
		Directory.CreateDirectory(Paths.Root);
		// The free-space check is skipped once IsReady reports the pack as prepared; otherwise it
		// requires 3 GiB, which is 3,221,225,472 bytes.
		if (!IsReady(manifest, server)) CheckFreeSpace(3L * 1024 * 1024 * 1024);
		Log.Info($"Подготовка Horizon: сервер {server.Id}, сборка {server.Pack}, Minecraft {pack.Minecraft}, проверка={options.Verify}");
		progress.Emit(true);
		var instance = InstanceDir(server.Pack);
		// The linked source lets WhenAllFailFast cancel the other task when one fails, while
		// cancellation by the caller still reaches both tasks.
		using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
		// The pack task and the game task run at the same time and share the same progress and
		// reporter objects.
		var packTask = Task.Run(async () =>
		{
			await packs.EnsureAsync(server.Pack, pack, instance, options.Verify, reporter, linked.Token).ConfigureAwait(false);
			progress.Complete("pack");
		}, linked.Token);
		var gameTask = Task.Run(async () =>
		{
			reporter.Status("client", "Подготовка", "Minecraft " + pack.Minecraft, -1);
			var vanillaJson = await versions.EnsureVersionJsonAsync(pack.Minecraft, linked.Token).ConfigureAwait(false);
			var vanilla = ResolvedVersion.Resolve([vanillaJson], ctx);
			await files.EnsureClientAsync(vanilla, options.Verify, reporter, linked.Token).ConfigureAwait(false);
			// The server jar is downloaded as part of the client step because it becomes one of
			// the HorizonInputs for the preparation step.
			var serverJar = await EnsureServerJarAsync(pack.Minecraft, vanillaJson, options.Verify, reporter, linked.Token).ConfigureAwait(false);
			progress.Complete("client");
			var runtime = await java.EnsureAsync(vanilla.JavaComponent, options.Verify, reporter, linked.Token).ConfigureAwait(false);
			progress.Complete("java");
			await files.EnsureAssetsAsync(vanilla, options.Verify, reporter, linked.Token).ConfigureAwait(false);
			progress.Complete("assets");
			return (vanilla, runtime, serverJar);
		}, linked.Token);
		await WhenAllFailFast(linked, gameTask, packTask).ConfigureAwait(false);
		// Reading Result here does not block, because WhenAllFailFast has already waited for both
		// tasks and rethrows if either of them failed.
		var (vanilla, runtime, serverJar) = gameTask.Result;
		reporter.Status("horizon", "Проверка актуальности сборки", pack.Name, -1);
		// Runs after both tasks have finished. The two callbacks let CatchUpAsync mark the pack
		// step as in progress again and then complete it again.
		await packs.CatchUpAsync(server.Pack, pack, instance, reporter, () => progress.Reopen("pack"), () => progress.Complete("pack"), ct).ConfigureAwait(false);
		await PrepareHorizonResourcesAsync(instance, pack, vanilla, runtime, serverJar, options.Verify, reporter, ct).ConfigureAwait(false);
		progress.Complete("horizon");
		reporter.Status("launch", "Запуск игры", null, 0);
		var game = HorizonRunner.GameDir(instance);
		Directory.CreateDirectory(game);
		try
		{
			// Lists the enabled servers of this pack that have an address, with the chosen server
			// first. Port 25565 is left out, so port 25566 gives "host:25566" while 25565 gives
			// "host".
			var entries = manifest.Servers.Where(s => s.Enabled && s.Pack == server.Pack && !string.IsNullOrWhiteSpace(s.Address))
				.OrderBy(s => s.Id == server.Id ? 0 : 1).Select(s => new ServerListEntry(s.Name, s.Port == 25565 ? s.Address : $"{s.Address}:{s.Port}")).ToList();
			// Written into the Horizon game directory rather than the instance root, unlike the
			// non-Horizon path.
			ServersDat.Upsert(game, entries);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
		{
			// A server list that cannot be written only produces a warning, and the launch
			// continues.
			Log.Warn($"Не удалось обновить servers.dat: {ex.Message}");
		}
		EnsureDefaultOptions(game);
		try { HorizonMods.PrepareGameDir(instance); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// Unlike the server list, a failure to enable the pack's mods stops preparation.
			throw new GameSetupException($"Не удалось включить моды сборки в папке игры: {ex.Message}");
		}
		progress.Complete("launch");
		// The natives directory is an empty string because this path never extracts natives.
		return new PreparedGame(vanilla, runtime, instance, "", pack, server);
	}

	private async Task PrepareHorizonResourcesAsync(string instance, PackInfo pack, ResolvedVersion vanilla, JavaInstallation runtime, string serverJar, bool verify, StageReporter reporter, CancellationToken ct)
	{
		reporter.Status("horizon", "Проверка Horizon", null, -1);
		// Both executables are queried on every call, before the IsCurrentAsync shortcut, so
		// version and option mismatches are caught even when the files are already prepared.
		var preparer = await HorizonRunner.QueryAsync(HorizonRunner.PrepareExe(instance), ct).ConfigureAwait(false);
		var client = await HorizonRunner.QueryAsync(HorizonRunner.ClientExe(instance), ct).ConfigureAwait(false);
		// The loader name is taken from the client and falls back to the preparer's value.
		Log.Info($"Horizon: {client.Loader ?? preparer.Loader}, Launch API {client.Api}, Minecraft {preparer.Minecraft}, Java {preparer.JavaMajor}");
		var expected = preparer.Minecraft;
		// When the preparer reports no Minecraft version, this comparison is skipped.
		if (expected is not null && expected != pack.Minecraft)
			throw new GameSetupException($"Сборка Horizon рассчитана на Minecraft {expected}, а в настройках сборки на сайте указан {pack.Minecraft}.");
		// The client must advertise every option in RequiredClientOptions; the missing ones are
		// named in the error.
		var notSupported = HorizonRunner.RequiredClientOptions.Where(o => !client.Options.Contains(o)).ToList();
		if (notSupported.Count > 0)
			throw new GameSetupException("Эта сборка Horizon не поддерживает запуск из лаунчера (нет " + string.Join(", ", notSupported) + "). Загрузите на сайт сборку поновее.");
		// A mismatch is only logged. The check is a string prefix test, so major 17 matches a
		// runtime version of "17.0.9".
		if (preparer.JavaMajor is { } major && !runtime.Version.StartsWith(major.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
			Log.Warn($"Horizon ждёт Java {major}, а для Minecraft {vanilla.Id} установлена Java {runtime.Version}");
		// Passing the verify flag forces preparation to run again even when the instance reports
		// it is current.
		if (!verify && await HorizonRunner.IsCurrentAsync(instance, ct).ConfigureAwait(false))
		{
			reporter.Status("horizon", "Файлы Horizon готовы", null, 1);
			return;
		}
		// Goes two directories up from the Java executable, so "home/bin/java.exe" gives "home".
		var runtimeHome = Path.GetDirectoryName(Path.GetDirectoryName(runtime.JavaExe))!;
		var inputs = new HorizonInputs(Paths.VersionJson(vanilla.JarVersionId), Paths.VersionJar(vanilla.JarVersionId), Paths.Libraries, Paths.Assets, serverJar, runtimeHome);
		reporter.Status("horizon", "Подготовка файлов Horizon", "первый раз — пара минут", 0);
		// Fractions and messages from the preparation process are passed on as status updates for
		// the "horizon" step.
		await HorizonRunner.PrepareAsync(instance, inputs, (fraction, message) => reporter.Status("horizon", "Подготовка файлов Horizon", message, fraction), ct).ConfigureAwait(false);
	}

	private async Task<string> EnsureServerJarAsync(string versionId, JsonObject versionJson, bool verify, StageReporter reporter, CancellationToken ct)
	{
		// A version JSON without downloads.server fails with a message, because Horizon has
		// nothing to prepare from.
		var server = versionJson["downloads"]?["server"] as JsonObject ?? throw new GameSetupException($"У Minecraft {versionId} нет серверного файла — Horizon не из чего подготовить.");
		var path = Path.Combine(Paths.VersionDir(versionId), versionId + "-server.jar");
		// A missing size becomes -1 and a missing sha1 becomes null; the url itself is required.
		var item = new DownloadItem(server["url"]!.GetValue<string>(), path, server["size"]?.GetValue<long>() ?? -1) { Sha1 = server["sha1"]?.GetValue<string>() };
		var missing = await Downloader.SelectMissingAsync([item], verify, ct).ConfigureAwait(false);
		if (missing.Count > 0)
		{
			// Negative (unknown) sizes count as 0 in the byte total, so the tracker still gets a
			// valid total.
			var tracker = new TransferTracker(missing.Sum(i => Math.Max(0, i.Size)), missing.Count);
			// This download is shown under the "client" step.
			await reporter.TrackAsync("client", "Загрузка сервера Minecraft " + versionId, tracker, () => downloader.RunAsync(missing, tracker, ct), ct).ConfigureAwait(false);
		}
		return path;
	}

	private static async Task EnsureLicenseAsync(ServerInfo server, PlayOptions options, CancellationToken ct)
	{
		// Both the access token and the account API URL are needed to ask the site about the
		// license.
		if (string.IsNullOrWhiteSpace(options.AccessToken) || string.IsNullOrWhiteSpace(options.AccountApiUrl))
			throw new LicenseRequiredException("Для этого сервера нужна лицензия Minecraft: Java Edition: войдите в лаунчер аккаунтом сайта и привяжите аккаунт Microsoft в личном кабинете.");
		try
		{
			var profile = await AccountApi.LicenseAsync(options.AccountApiUrl, options.AccessToken, server.Id, ct).ConfigureAwait(false);
			// The profile name is added to the log line only when the site returns one.
			Log.Info("Лицензия Minecraft для сервера " + server.Id + " подтверждена сайтом" + (profile is null ? "" : " (профиль " + profile + ")"));
		}
		catch (AccountApiException ex)
		{
			// Account API failures are turned into GameSetupException, so callers handle them like
			// any other setup error.
			throw new GameSetupException("Не удалось проверить лицензию Minecraft: " + ex.Message);
		}
	}

	private async Task<GameSession> LaunchHorizonAsync(PreparedGame game, PlayOptions options, CancellationToken ct)
	{
		if (!OfflineAccount.IsValidNickname(options.Nickname)) throw new GameSetupException("Введите корректный игровой ник.");
		var needsLicense = PackRules.NeedsLicense(game.Pack);
		// A licensed pack needs all four session values; any blank one stops the launch with
		// LicenseRequiredException.
		if (needsLicense && (string.IsNullOrWhiteSpace(options.AccessToken) || string.IsNullOrWhiteSpace(options.Uuid) || string.IsNullOrWhiteSpace(options.SessionUrl) || string.IsNullOrWhiteSpace(options.AccountApiUrl)))
			throw new LicenseRequiredException("Для этого сервера нужен вход в лаунчер аккаунтом сайта с привязанной лицензией Minecraft.");
		// Uses the same four values to decide whether to try getting a game token at all.
		var hasSiteSession = !string.IsNullOrWhiteSpace(options.AccessToken) && !string.IsNullOrWhiteSpace(options.Uuid) && !string.IsNullOrWhiteSpace(options.SessionUrl) && !string.IsNullOrWhiteSpace(options.AccountApiUrl);
		string? gameToken = null;
		if (hasSiteSession)
		{
			try
			{
				gameToken = await AccountApi.GameTokenAsync(options.AccountApiUrl!, options.AccessToken!, game.Server.Id, ct).ConfigureAwait(false);
			}
			catch (AccountApiException ex) when (!needsLicense)
			{
				Log.Warn("Не удалось получить игровой токен для сборки без обязательной лицензии: " + ex.Message);
			}
			catch (AccountApiException ex)
			{
				throw new GameSetupException("Не удалось получить игровой токен: " + ex.Message);
			}
		}
		// Session JSON is built only when a non-empty token was received; otherwise the discovery
		// URL below stays null too.
		var session = hasSiteSession && !string.IsNullOrWhiteSpace(gameToken) ? HorizonRunner.SessionJson(options.Nickname, options.Uuid!, gameToken!) : null;
		// The server is always written as "address:port" here, and the discovery URL is SessionUrl
		// with its trailing slashes removed plus "/discovery", so "base/" gives "base/discovery".
		var startInfo = HorizonRunner.BuildLaunch(new HorizonLaunch
		{
			Instance = game.InstanceDir,
			Nickname = options.Nickname,
			Server = options.JoinServer && !string.IsNullOrWhiteSpace(game.Server.Address) ? $"{game.Server.Address}:{game.Server.Port}" : null,
			Width = options.Width,
			Height = options.Height,
			Fullscreen = options.Fullscreen,
			DiscoveryUrl = session is not null ? options.SessionUrl!.TrimEnd('/') + "/discovery" : null,
			CaptureOutput = options.CaptureOutput
		});
		// The start info's environment is cleaned before the process is created.
		GameProcessEnvironment.Clean(startInfo);
		return GameSession.Start(startInfo, Path.Combine(Paths.Logs, "game-latest.log"), session);
	}
}
