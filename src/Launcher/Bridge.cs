using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Zallator.Core;
using Zallator.Core.Manifest;
using Zallator.Core.Minecraft;
using Zallator.Core.Util;

namespace Zallator.Launcher;

/// <summary>
/// Связь страницы с программой: сообщения страницы (WebMessageReceived) превращаются в вызовы движка,
/// ответы уходят на страницу через PostWebMessageAsJson в потоке окна.
/// </summary>
internal sealed class Bridge
{
    /// <summary>Адрес опубликованного манифеста проекта; пока он не известен, пусто — тогда берётся сохранённый или встроенный.</summary>
    private const string ManifestUrl = "";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly MainForm form;
    private readonly CoreWebView2 core;
    private readonly LauncherSettings settings;
    private readonly ManifestService manifests;
    private GameService game;
    private LauncherManifest? manifest;
    private CancellationTokenSource? preparing;
    private GameSession? session;
    private bool hidden;

    /// <summary>--manifest: адрес манифеста вместо адреса проекта.</summary>
    public static string? ManifestUrlOverride { get; set; }

    public Bridge(MainForm form, CoreWebView2 core, LauncherSettings settings)
    {
        this.form = form;
        this.core = core;
        this.settings = settings;
        game = new GameService(new GamePaths(settings.GameRoot));
        manifests = new ManifestService(EmbeddedFiles.ReadText("manifest.json"), [ManifestUrlOverride ?? ManifestUrl],
            System.IO.Path.Combine(LauncherSettings.Directory, "manifest.json"));
    }

    private static string Version => typeof(Bridge).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    public void OnMessage(string webMessageAsJson)
    {
        JsonObject message;
        try
        {
            message = JsonNode.Parse(webMessageAsJson) as JsonObject ?? [];
        }
        catch (JsonException)
        {
            return;
        }
        string? Text(string key) => message[key]?.GetValue<string>();
        switch (Text("type"))
        {
            case "ready": _ = Run(LoadAsync); break;
            case "drag": form.BeginDrag(); break;
            case "minimize": form.WindowState = FormWindowState.Minimized; break;
            case "close": form.Close(); break;
            case "select": settings.SelectedServer = Text("server"); settings.Save(); SendSystem(); break;
            case "play": _ = Run(() => PlayAsync(Text("server"), message["verify"]?.GetValue<bool>() == true)); break;
            case "cancel": preparing?.Cancel(); break;
            case "stop": session?.Kill(); break;
            case "settings": SaveSettings(message); break;
            case "pickFolder": PickFolder(); break;
            case "seen": MarkSeen(message["ids"] as JsonArray); break;
            case "login": _ = Run(() => LoginAsync(Text("login") ?? "", Text("password") ?? "")); break;
            case "logout": SignOut(); break;
            case "open": if (Text("url") is { } url) Shell.OpenUrl(url); break;
            case "system": SendSystem(); break;
            case "clearCache": _ = Run(async () => { await Task.Run(game.ClearCache); SendCache(); }); break;
        }
    }

    /// <summary>Подготовка отменяется, запущенная игра остаётся, настройки сохраняются.</summary>
    public void Shutdown()
    {
        preparing?.Cancel();
        settings.Save();
    }

    // ---------------------------------------------------------------------------------------------

    private async Task LoadAsync()
    {
        Post(new { type = "init", settings = SettingsView(), account = AccountView(), version = Version });
        var result = await manifests.LoadAsync(CancellationToken.None);
        manifest = result.Manifest;
        var update = manifest.Launcher is { } release && LauncherRelease.IsNewer(release.Latest, Version) ? release : null;
        Post(new { type = "manifest", manifest, warning = result.Warning, update });
        SendSystem();
        await Task.WhenAll(manifest.Servers.Where(s => s.Enabled && !string.IsNullOrWhiteSpace(s.Address)).Select(async s =>
        {
            var status = await ServerPing.PingAsync(s.Address, s.Port, s.Protocol ?? 763);
            Post(new { type = "status", server = s.Id, status });
        }));
    }

    private async Task PlayAsync(string? serverId, bool verify)
    {
        if (preparing is not null || session is not null || manifest is null) return;
        var server = manifest.Servers.FirstOrDefault(s => s.Id == serverId && s.Enabled);
        if (server is null) return;
        if (!OfflineAccount.IsValidNickname(settings.Nickname))
        {
            Post(new { type = "error", message = "Введите игровой ник в настройках: 3–16 латинских букв, цифр или _." });
            return;
        }
        settings.SelectedServer = server.Id;
        settings.Save();
        manifest.Packs.TryGetValue(server.Pack, out var pack);
        var signedIn = !string.IsNullOrEmpty(settings.AccountToken);
        var options = new PlayOptions
        {
            Nickname = settings.Nickname,
            AccessToken = signedIn ? settings.AccountToken : null,
            Uuid = signedIn ? settings.AccountUuid : null,
            SessionUrl = signedIn ? manifest.Auth?.SessionUrl : null,
            AccountApiUrl = signedIn ? manifest.Auth?.ApiUrl : null,
            Verify = verify,
            Width = settings.Width,
            Height = settings.Height,
            Fullscreen = settings.Fullscreen,
            MemoryMb = settings.MemoryMb > 0 ? settings.MemoryMb : AutoMemory(pack),
            UserJvmArgs = settings.JvmArgs.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries),
            LauncherVersion = Version,
            CaptureOutput = settings.AfterLaunch != "close",
        };
        using var cts = preparing = new CancellationTokenSource();
        Post(new { type = "state", state = "preparing", server = server.Id });
        try
        {
            var prepared = await game.PrepareAsync(manifest, server, options, snapshot => Post(new { type = "progress", snapshot }), cts.Token);
            var started = session = await game.LaunchAsync(prepared, options, cts.Token);
            Post(new { type = "state", state = "running", server = server.Id });
            started.Exited += code => OnExited(started, code);
            if (started.Process.HasExited) OnExited(started, started.Process.ExitCode);
            if (settings.AfterLaunch == "close") Ui(form.Close);
            else if (settings.AfterLaunch == "hide" && await started.WaitForWindowAsync(TimeSpan.FromMinutes(3), CancellationToken.None) && session == started)
                Ui(() => { hidden = true; form.HideToBackground(); });
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            Post(new { type = "state", state = "idle" });
        }
        catch (Exception e)
        {
            if (e is not GameSetupException) Log.Error("Не удалось запустить игру", e);
            Post(new { type = "state", state = "idle" });
            Post(new { type = "error", message = e.Message, login = e is LicenseRequiredException });
        }
        finally
        {
            preparing = null;
        }
    }

    private void OnExited(GameSession exited, int code)
    {
        // Игра могла выйти ещё до подписки на Exited: тогда здесь побывают оба пути, отвечает первый.
        if (Interlocked.CompareExchange(ref session, null, exited) != exited) return;
        var failed = code != 0 && !exited.KilledByUser;
        Post(new
        {
            type = "exited",
            code,
            crashReport = failed ? exited.FindCrashReport() : null,
            tail = failed ? exited.Tail().TakeLast(40).ToList() : [],
        });
        Post(new { type = "state", state = "idle" });
        Ui(exited.Dispose);
        if (hidden) Ui(() => { hidden = false; form.RestoreFromBackground(); });
    }

    private async Task LoginAsync(string login, string password)
    {
        if (manifest?.Auth is not { ApiUrl.Length: > 0 } auth)
        {
            Post(new { type = "loginError", message = "Вход аккаунтом сайта для этого проекта не настроен." });
            return;
        }
        try
        {
            var account = await AccountApi.LoginAsync(auth.ApiUrl, login, password, CancellationToken.None);
            settings.AccountUsername = account.Username;
            settings.AccountUuid = account.Uuid;
            settings.AccountToken = account.AccessToken;
            settings.MicrosoftAccount = account.MicrosoftAccount;
            settings.Save();
            Post(new { type = "account", account = AccountView() });
        }
        catch (AccountApiException e)
        {
            Post(new { type = "loginError", message = e.Message });
        }
    }

    private void SignOut()
    {
        settings.AccountUsername = settings.AccountUuid = settings.AccountToken = settings.MicrosoftAccount = null;
        settings.Save();
        Post(new { type = "account", account = AccountView() });
    }

    private void SaveSettings(JsonObject m)
    {
        var nickname = m["nickname"]?.GetValue<string>()?.Trim() ?? settings.Nickname;
        var nicknameValid = OfflineAccount.IsValidNickname(nickname);
        if (nicknameValid) settings.Nickname = nickname;
        settings.MemoryMb = Math.Max(0, m["memoryMb"]?.GetValue<int>() ?? settings.MemoryMb);
        settings.Fullscreen = m["fullscreen"]?.GetValue<bool>() ?? settings.Fullscreen;
        settings.Width = Math.Max(0, m["width"]?.GetValue<int>() ?? settings.Width);
        settings.Height = Math.Max(0, m["height"]?.GetValue<int>() ?? settings.Height);
        settings.JvmArgs = m["jvmArgs"]?.GetValue<string>() ?? settings.JvmArgs;
        settings.Effects = m["effects"]?.GetValue<bool>() ?? settings.Effects;
        if (m["afterLaunch"]?.GetValue<string>() is "hide" or "close" or "keep") settings.AfterLaunch = m["afterLaunch"]!.GetValue<string>();
        if (m["gameRoot"]?.GetValue<string>() is { Length: > 0 } root) SetGameRoot(root);
        settings.Save();
        Post(new { type = "settings", settings = SettingsView(), nicknameValid });
        SendSystem();
    }

    private void SetGameRoot(string root)
    {
        if (string.Equals(root, settings.GameRoot, StringComparison.OrdinalIgnoreCase) || preparing is not null) return;
        settings.GameRoot = root;
        game = new GameService(new GamePaths(root));
    }

    private void PickFolder()
    {
        using var dialog = new FolderBrowserDialog { SelectedPath = settings.GameRoot, Description = "Папка игры", UseDescriptionForTitle = true };
        if (dialog.ShowDialog(form) != DialogResult.OK) return;
        SetGameRoot(dialog.SelectedPath);
        settings.Save();
        Post(new { type = "settings", settings = SettingsView(), nicknameValid = true });
        SendSystem();
    }

    private void MarkSeen(JsonArray? ids)
    {
        foreach (var id in ids?.Select(i => i?.GetValue<string>()).OfType<string>() ?? [])
            if (!settings.SeenNews.Contains(id)) settings.SeenNews.Add(id);
        settings.Save();
    }

    private static long TotalMemoryMb => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024);

    private int AutoMemory(PackInfo? pack) =>
        LauncherSettings.AutoMemory(TotalMemoryMb, pack?.Memory?.Recommended ?? 4096, pack?.Memory?.Min ?? 3072);

    private void SendSystem()
    {
        PackInfo? pack = null;
        if (manifest?.Servers.FirstOrDefault(s => s.Id == settings.SelectedServer) is { } server) manifest.Packs.TryGetValue(server.Pack, out pack);
        var gpus = GpuInfo.List().Select(g => new { name = g.Describe(), basic = g.IsBasicDriver }).ToList();
        Post(new { type = "system", gpus, ramMb = TotalMemoryMb, autoMemoryMb = AutoMemory(pack), version = Version });
        SendCache();
    }

    private void SendCache()
    {
        var size = game.CacheSize();
        Post(new { type = "cache", size, text = Fs.FormatBytes(size) });
    }

    private object SettingsView() => new
    {
        settings.Nickname, settings.GameRoot, settings.MemoryMb, settings.SelectedServer, settings.Fullscreen, settings.Width,
        settings.Height, settings.AfterLaunch, settings.JvmArgs, settings.Effects, settings.SeenNews,
    };

    private object? AccountView() => string.IsNullOrEmpty(settings.AccountToken)
        ? null
        : new { username = settings.AccountUsername, microsoftAccount = settings.MicrosoftAccount };

    /// <summary>Ошибка обработчика не должна уронить окно: она уходит на страницу.</summary>
    private async Task Run(Func<Task> work)
    {
        try
        {
            await work();
        }
        catch (Exception e)
        {
            Log.Error("Ошибка лаунчера", e);
            Post(new { type = "error", message = e.Message });
        }
    }

    private void Post(object message)
    {
        var json = JsonSerializer.Serialize(message, Json);
        Ui(() => core.PostWebMessageAsJson(json));
    }

    /// <summary>Всё, что касается окна и WebView2, — в потоке окна: прогресс и события игры приходят из других.</summary>
    private void Ui(Action action)
    {
        try
        {
            if (form.IsDisposed) return;
            if (form.InvokeRequired) form.BeginInvoke(action);
            else action();
        }
        catch (Exception e) when (e is InvalidOperationException or ObjectDisposedException) { }
    }
}
