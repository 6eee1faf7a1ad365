/*
 * Builds GameService's installers around one shared downloader, reports whether a server's pack is
 * ready, and drives preparation and launch for every pack type. PrepareAsync checks the license
 * first and sends Horizon packs to their own path. Otherwise it builds a weighted step list
 * matching the loader and pack contents, and runs pack files and game files (Java, client,
 * optional Forge, assets) as two tasks at the same time. It then writes the server list, default
 * options and Forge window settings into the instance. LaunchAsync turns the PreparedGame into a
 * LaunchRequest for LaunchBuilder, or passes Horizon packs to their own launcher.
 */
using System.Text.Json;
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
	/// <summary>
	/// The downloader field is set by its initializer before this body runs, so all five installers
	/// share one downloader and its parallelism limit.
	/// </summary>
	public GameService(GamePaths paths)
	{
		Paths = paths;
		versions = new VersionService(paths, downloader);
		files = new GameFilesInstaller(paths, downloader);
		java = new JavaRuntimeInstaller(paths, downloader);
		forge = new ForgeInstaller(paths, downloader, versions, files);
		packs = new PackInstaller(paths, downloader);
	}

	public GamePaths Paths { get; }

	public string InstanceDir(string packId)
	{
		return Paths.Instance(packId);
	}

	public bool IsReady(LauncherManifest manifest, ServerInfo server)
	{
		// A server whose pack is not in the manifest is never ready. Horizon packs need an
		// installed and prepared instance. Other packs need their archive installed (when they
		// have a source), the loader version installed and the runtime folder present.
		return manifest.Packs.TryGetValue(server.Pack, out var pack) && (HorizonRunner.IsHorizon(pack)
				? PackInstaller.IsInstalled(InstanceDir(server.Pack)) && HorizonRunner.LooksPrepared(InstanceDir(server.Pack))
				: !((pack.Source is not null && !PackInstaller.IsInstalled(InstanceDir(server.Pack))) || !versions.IsInstalled(LoaderVersion()) || !Directory.Exists(Paths.Runtime)));

		// A Forge pack is checked under the Forge version ID built from the Minecraft and Forge
		// versions; any other pack is checked under the plain Minecraft version.
		string LoaderVersion() => pack.Loader is { Type: "forge" } cfg ? ForgeInstaller.VersionId(pack.Minecraft, cfg.Version) : pack.Minecraft;
	}

	public async Task<PreparedGame> PrepareAsync(LauncherManifest manifest, ServerInfo server, PlayOptions options, Action<InstallSnapshot>? onProgress, CancellationToken ct)
	{
		if (!manifest.Packs.TryGetValue(server.Pack, out var pack))
			throw new InvalidOperationException($"Для сервера «{server.Name}» не настроена сборка.");
		// The license is checked before any download, and for Horizon packs as well.
		if (PackRules.NeedsLicense(pack)) await EnsureLicenseAsync(server, options, ct).ConfigureAwait(false);
		if (HorizonRunner.IsHorizon(pack)) return await PrepareHorizonAsync(manifest, server, pack, options, onProgress, ct).ConfigureAwait(false);
		var isForge = pack.Loader is not null && pack.Loader.Type.Equals("forge", StringComparison.OrdinalIgnoreCase);
		var knownLoader = pack.Loader is null || isForge || pack.Loader.Type.Equals("vanilla", StringComparison.OrdinalIgnoreCase);
		// Only a missing loader, "forge" or "vanilla" (in any letter case) get past this point.
		if (!knownLoader) throw new NotSupportedException($"Загрузчик «{pack.Loader!.Type}» пока не поддерживается.");
		var hasPack = !string.IsNullOrWhiteSpace(pack.Source?.Url);
		var steps = new List<InstallStep>
		{
			new() { Id = "java", Title = "Java", Weight = 7 },
			new() { Id = "client", Title = "Minecraft", Weight = 6 }
		};
		// Weights depend on the pack: Forge with an archive gives 7+6+10+30+45+2 = 100, while
		// vanilla with only extra files gives 7+6+30+3+2 = 48.
		if (isForge) steps.Add(new InstallStep { Id = "loader", Title = "Forge", Weight = 10 });
		steps.Add(new InstallStep { Id = "assets", Title = "Ресурсы", Weight = 30 });
		if (hasPack) steps.Add(new InstallStep { Id = "pack", Title = "Сборка", Weight = 45 });
		else if (pack.ExtraFiles.Count > 0) steps.Add(new InstallStep { Id = "pack", Title = "Моды", Weight = 3 });
		steps.Add(new InstallStep { Id = "launch", Title = "Запуск", Weight = 2 });
		var progress = new InstallProgress(steps, onProgress ?? (_ => { }));
		var reporter = new StageReporter(progress);
		var ctx = new RuleContext();
		Directory.CreateDirectory(Paths.Root);
		// The path check runs before the space check, so a path Java cannot use is reported first.
		CheckRootPath();
		// Twice the download size hint is required, so a 1 GiB hint asks for 2 GiB; with no
		// positive hint it asks for 4 GiB.
		if (!IsReady(manifest, server)) CheckFreeSpace(pack.DownloadSizeHint is > 0 ? pack.DownloadSizeHint.Value * 2 : 4L * 1024 * 1024 * 1024);
		Log.Info($"Подготовка: сервер {server.Id}, сборка {server.Pack}, Minecraft {pack.Minecraft}, загрузчик {pack.Loader?.Type} {pack.Loader?.Version}, проверка={options.Verify}");
		progress.Emit(true);
		var instance = InstanceDir(server.Pack);
		using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
		var packTask = Task.Run(async () =>
		{
			// Extra files are synced even when the pack has no archive.
			if (hasPack) await packs.EnsureAsync(server.Pack, pack, instance, options.Verify, reporter, linked.Token).ConfigureAwait(false);
			await packs.EnsureExtraFilesAsync(pack, instance, options.Verify, reporter, linked.Token).ConfigureAwait(false);
			progress.Complete("pack");
		}, linked.Token);
		var gameTask = Task.Run(async () =>
		{
			reporter.Status("java", "Подготовка", "Minecraft " + pack.Minecraft, -1);
			var vanillaJson = await versions.EnsureVersionJsonAsync(pack.Minecraft, linked.Token).ConfigureAwait(false);
			var vanilla = ResolvedVersion.Resolve([vanillaJson], ctx);
			var runtime = await java.EnsureAsync(vanilla.JavaComponent, options.Verify, reporter, linked.Token).ConfigureAwait(false);
			progress.Complete("java");
			await files.EnsureClientAsync(vanilla, options.Verify, reporter, linked.Token).ConfigureAwait(false);
			progress.Complete("client");
			var loaderVersionId = pack.Minecraft;
			// ForgeEarlyWindow and the chain below use the Forge version ID returned here instead
			// of the plain Minecraft version.
			if (isForge) loaderVersionId = await forge.EnsureAsync(pack.Minecraft, pack.Loader!.Version, runtime, ctx, reporter, linked.Token).ConfigureAwait(false);
			var resolved = ResolvedVersion.Resolve(versions.LoadChain(loaderVersionId), ctx);
			// Only a loader version that differs from vanilla needs its own libraries checked. A
			// blank reporter keeps this pass out of the visible progress.
			if (resolved.Id != vanilla.Id) await files.EnsureClientAsync(resolved, options.Verify, new StageReporter(), linked.Token).ConfigureAwait(false);
			var missing = files.MissingGeneratedLibraries(resolved);
			// At most three missing library names are shown in the message.
			if (missing.Count > 0) throw new InvalidOperationException("Не хватает файлов Forge: " + string.Join(", ", missing.Take(3).Select(g => g.Name)) + ". Нажмите «Проверить файлы».");
			progress.Complete("loader");
			await files.EnsureAssetsAsync(resolved, options.Verify, reporter, linked.Token).ConfigureAwait(false);
			progress.Complete("assets");
			return (resolved, runtime);
		}, linked.Token);
		await WhenAllFailFast(linked, gameTask, packTask).ConfigureAwait(false);
		var prepared = gameTask.Result;
		if (hasPack)
		{
			reporter.Status("launch", "Проверка актуальности сборки", pack.Name, -1);
			await packs.CatchUpAsync(server.Pack, pack, instance, reporter, () => progress.Reopen("pack"), () => progress.Complete("pack"), ct).ConfigureAwait(false);
		}

		reporter.Status("launch", "Запуск игры", null, 0);
		// Natives come from the resolved version, so Forge libraries are included.
		var nativesDir = files.PrepareNatives(prepared.resolved);
		try
		{
			var entries = manifest.Servers.Where(s => s.Enabled && s.Pack == server.Pack && !string.IsNullOrWhiteSpace(s.Address))
				.OrderBy(s => s.Id == server.Id ? 0 : 1).Select(s => new ServerListEntry(s.Name, s.Port == 25565 ? s.Address : $"{s.Address}:{s.Port}")).ToList();
			// In this path the server list is written at the instance root.
			ServersDat.Upsert(instance, entries);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
		{
			Log.Warn($"Не удалось обновить servers.dat: {ex.Message}");
		}
		EnsureDefaultOptions(instance);
		if (isForge)
		{
			try
			{
				// Only Forge instances get this adjustment; a file error is logged and does not
				// stop the launch.
				ForgeEarlyWindow.Apply(instance);
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				Log.Warn($"Не удалось поправить fml.toml: {ex.Message}");
			}
		}

		progress.Complete("launch");
		return new PreparedGame(prepared.resolved, prepared.runtime, instance, nativesDir, pack, server);
	}

	public async Task<GameSession> LaunchAsync(PreparedGame game, PlayOptions options, CancellationToken ct)
	{
		if (HorizonRunner.IsHorizon(game.Pack)) return await LaunchHorizonAsync(game, options, ct).ConfigureAwait(false);
		// Cancellation is checked once here, because the rest of the launch does not observe the
		// token.
		ct.ThrowIfCancellationRequested();
		var request = new LaunchRequest
		{
			Version = game.Version, Java = game.Java, GameDirectory = game.InstanceDir, NativesDirectory = game.NativesDir,
			Nickname = options.Nickname, AccessToken = options.AccessToken, Uuid = options.Uuid, SessionUrl = options.SessionUrl,
			MemoryMb = options.MemoryMb,
			ServerHost = options.JoinServer && !string.IsNullOrWhiteSpace(game.Server.Address) ? game.Server.Address : null,
			ServerPort = game.Server.Port, Width = options.Width, Height = options.Height, Fullscreen = options.Fullscreen,
			PackJvmArgs = game.Pack.JvmArgs ?? [], UserJvmArgs = options.UserJvmArgs, LauncherVersion = options.LauncherVersion,
			CaptureOutput = options.CaptureOutput
		};
		// Java arguments from the pack and from the user go in separately; a pack with no JvmArgs
		// contributes an empty list.
		var startInfo = LaunchBuilder.Build(request, Paths);
		return GameSession.Start(startInfo, Path.Combine(Paths.Logs, "game-latest.log"));
	}
}
