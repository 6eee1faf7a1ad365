using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Zallator.Core;

namespace Zallator.Launcher;

/// <summary>
/// Окно лаунчера: web-интерфейс (WebView2) без рамки Windows.
/// Свою шапку и свои кнопки окна окно не имеет: их рисует страница.
/// </summary>
internal sealed class MainForm : Form
{
    public const string AppTitle = "T.S.O.D — The Survivor Of Daxania";
    public const string Host = "app.zallator";

    /// <summary>Размеры окна по макету, в точках 96 dpi: окно проектировалось под 1220×740.</summary>
    private static readonly Size DesignSize = new(1220, 740);
    /// <summary>Ниже не сжимать: шапка, селектор, нижний доки и кнопки должны остаться в полный размер.</summary>
    private static readonly Size MinimumDesignSize = new(980, 620);

    private readonly LauncherSettings settings;
    private readonly bool devTools;

    private readonly WebView2 web = new();
    private Bridge? bridge;
    private CoreWebView2Environment? environment;

    public MainForm(LauncherSettings settings, string[] args)
    {
        this.settings = settings;
        devTools = args.Contains("--devtools", StringComparer.OrdinalIgnoreCase);
        var root = Array.FindIndex(args, a => a.Equals("--wwwroot", StringComparison.OrdinalIgnoreCase));
        if (root >= 0 && root + 1 < args.Length) EmbeddedFiles.DevRoot = args[root + 1];
        var manifest = Array.FindIndex(args, a => a.Equals("--manifest", StringComparison.OrdinalIgnoreCase));
        if (manifest >= 0 && manifest + 1 < args.Length) Bridge.ManifestUrlOverride = args[manifest + 1];

        Text = AppTitle;
        // Без рамки Windows: вид окна задаёт страница.
        FormBorderStyle = FormBorderStyle.None;
        MaximizeBox = false;
        MinimizeBox = true;
        StartPosition = FormStartPosition.Manual;
        BackColor = Color.FromArgb(10, 11, 10);
        // Размеры окна выставляем сами — по DPI, — будь оно AutoScale, размер, названный
        // в точках, поплыл бы вдвойне.
        AutoScaleMode = AutoScaleMode.None;
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!); } catch (Exception e) when (e is ArgumentException or IOException) { }

        web.Dock = DockStyle.Fill;
        web.DefaultBackgroundColor = BackColor;
        Controls.Add(web);
    }

    public LauncherSettings Settings => settings;

    // ---------------------------------------------------------------------------------------------
    // Тёмная тема, скруглённые углы и тонкая рамка — силами DWM, поверх окна без системной рамки.
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        int dark = 1;
        int r1 = Native.DwmSetWindowAttribute(Handle, Native.DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
        // DWMWCP_ROUND: углы окна скругляет система.
        int corners = 2;
        int r2 = Native.DwmSetWindowAttribute(Handle, Native.DWMWA_WINDOW_CORNER_PREFERENCE, ref corners, sizeof(int));
        // Цвет рамки — тёмно-серый #2a2e2b (COLORREF, порядок байтов BGR).
        int color = 0x2B2E2A;
        int r3 = Native.DwmSetWindowAttribute(Handle, Native.DWMWA_BORDER_COLOR, ref color, sizeof(int));
        var margins = new Native.Margins { Left = 1, Right = 1, Top = 1, Bottom = 1 };
        int r4 = Native.DwmExtendFrameIntoClientArea(Handle, ref margins);
        Log.Info($"DWM: dark=0x{r1:X} corners=0x{r2:X} border=0x{r3:X} frame=0x{r4:X}");

        PlaceOnScreen();
    }

    /// <summary>
    /// Свернуть в фон: страница скрыта, WebView2 просят держать меньше памяти.
    /// </summary>
    public void HideToBackground()
    {
        web.Visible = false;
        TrySetMemoryLevel(CoreWebView2MemoryUsageTargetLevel.Low);
        Hide();
    }

    public void RestoreFromBackground()
    {
        if (!Visible)
            Show();

        TrySetMemoryLevel(CoreWebView2MemoryUsageTargetLevel.Normal);
        web.Visible = true;
        if (WindowState == FormWindowState.Minimized)
            WindowState = FormWindowState.Normal;

        Activate();
        Native.SetForegroundWindow(Handle);
    }

    private void TrySetMemoryLevel(CoreWebView2MemoryUsageTargetLevel level)
    {
        try { if (web.CoreWebView2 is { } core) core.MemoryUsageTargetLevel = level; }
        catch (Exception e) when (e is InvalidOperationException or NotImplementedException or System.Runtime.InteropServices.COMException) { }
    }

    /// <summary>
    /// Вся площадь окна — клиентская; неклиентскую часть Windows не перерисовывает при смене активности.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        // WM_NCCALCSIZE со wParam=TRUE: рамки не остаётся, клиент занимает всё окно.
        if (m.Msg == Native.WM_NCCALCSIZE && m.WParam != IntPtr.Zero)
        {
            m.Result = IntPtr.Zero;
            return;
        }
        // WM_NCACTIVATE: lParam = -1 — не перерисовывать неклиентскую область.
        if (m.Msg == 0x0086) m.LParam = new IntPtr(-1);
        base.WndProc(ref m);
    }

    /// <summary>При переходе на монитор с другим DPI — размер, который предлагает Windows.</summary>
    protected override void OnDpiChanged(DpiChangedEventArgs e) { base.OnDpiChanged(e); Bounds = e.SuggestedRectangle; }

    /// <summary>По центру монитора, где курсор, — тот, на котором человек сейчас работает, чаще основной.</summary>
    private void PlaceOnScreen()
    {
        var scale = DeviceDpi / 96.0;
        var area = Screen.FromPoint(Cursor.Position).WorkingArea;
        var width = (int)Math.Round(DesignSize.Width * scale);
        var height = (int)Math.Round(DesignSize.Height * scale);
        width = Math.Min(width, (int)(area.Width * 0.96));
        height = Math.Min(height, (int)(area.Height * 0.94));
        width = Math.Max(width, Math.Min((int)(MinimumDesignSize.Width * scale), area.Width));
        height = Math.Max(height, Math.Min((int)(MinimumDesignSize.Height * scale), area.Height));
        Bounds = new Rectangle(area.Left + (area.Width - width) / 2, area.Top + (area.Height - height) / 2, width, height);
    }

    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        try
        {
            var dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TSOD", "WebView2");
            // Звук без жеста пользователя; встроенные диалоги OOUI и проверка SmartScreen отключены.
            var options = new CoreWebView2EnvironmentOptions(
                "--autoplay-policy=no-user-gesture-required --disable-features=msWebOOUI,msPdfOOUI,msSmartScreenProtection",
                null, null, false)
            {
                // Расширения браузера лаунчеру не нужны.
                AreBrowserExtensionsEnabled = false
            };
            environment = await CoreWebView2Environment.CreateAsync(null, dataFolder, options);
            await web.EnsureCoreWebView2Async(environment);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            ShowRuntimeMissing();
            return;
        }
        catch (Exception ex)
        {
            Log.Error("WebView2 не запустился", ex);
            MessageBox.Show(this, "Не удалось запустить встроенный браузер Windows (WebView2).\n\n" + ex.Message,
                AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
            return;
        }

        var core = web.CoreWebView2;
        var settings = core.Settings;
        settings.AreDevToolsEnabled = devTools;
        settings.AreDefaultContextMenusEnabled = devTools;
        settings.IsStatusBarEnabled = false;
        // Масштаб — в интерфейсе: страница верстана под одно окно и при любом другом масштабе ломает макет.
        settings.IsZoomControlEnabled = false;
        settings.IsPinchZoomEnabled = false;
        settings.IsSwipeNavigationEnabled = false;
        // Горячие клавиши браузера лаунчеру не нужны — и часть из них может открывать диалоги навигации.
        settings.AreBrowserAcceleratorKeysEnabled = devTools;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.AreHostObjectsAllowed = false;
        settings.IsBuiltInErrorPageEnabled = false;

        core.AddWebResourceRequestedFilter("https://" + Host + "/*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += OnWebResourceRequested;
        core.NavigationStarting += (_, a) =>
        {
            if (!a.Uri.StartsWith("https://" + Host + "/", StringComparison.OrdinalIgnoreCase)) a.Cancel = true;
        };
        core.NewWindowRequested += (_, a) => a.Handled = true;
        core.ProcessFailed += (_, a) =>
        {
            Log.Warn($"Процесс WebView2 упал: {a.ProcessFailedKind}");
            // С процессом браузера закрыт и CoreWebView2: WebView2 создаётся заново — перезапуском лаунчера.
            if (a.ProcessFailedKind is CoreWebView2ProcessFailedKind.BrowserProcessExited)
                BeginInvoke(Application.Restart);
            else if (a.ProcessFailedKind is CoreWebView2ProcessFailedKind.RenderProcessExited or CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
                core.Reload();
        };

        bridge = new Bridge(this, core, this.settings);
        core.WebMessageReceived += (_, a) => bridge.OnMessage(a.WebMessageAsJson);

        core.Navigate("https://" + Host + "/index.html");
    }

    private void OnWebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        var uri = new Uri(e.Request.Uri);
        var path = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/');
        if (path.Length == 0) path = "index.html";

        var stream = EmbeddedFiles.OpenWeb(path);
        if (stream is null)
        {
            e.Response = environment!.CreateWebResourceResponse(null, 404, "Not Found", "Content-Type: text/plain");
            return;
        }
        var headers = "Content-Type: " + EmbeddedFiles.MimeType(path) + "\r\nCache-Control: no-store" + "\r\nX-Content-Type-Options: nosniff";
        e.Response = environment!.CreateWebResourceResponse(stream, 200, "OK", headers);
    }

    private void ShowRuntimeMissing()
    {
        var r = MessageBox.Show(this,
            "Для работы лаунчера нужен компонент Windows «Microsoft Edge WebView2».\n\n" +
            "Открыть страницу загрузки? После установки запустите лаунчер снова.",
            AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Information);
        if (r == DialogResult.Yes) Shell.OpenUrl("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
        Close();
    }

    // ---------------------------------------------------------------------------------------------

    /// <summary>Перетаскивание за область: страница передаёт mousedown, лаунчер уводит его в систему.</summary>
    public void BeginDrag()
    {
        if ((Control.MouseButtons & MouseButtons.Left) == 0) return;
        Native.ReleaseCapture();
        Native.SendMessage(Handle, Native.WM_NCLBUTTONDOWN, Native.HTCAPTION, IntPtr.Zero);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        bridge?.Shutdown();
        base.OnFormClosing(e);
    }
}
