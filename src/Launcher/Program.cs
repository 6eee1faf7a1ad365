using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Zallator.Core;

namespace Zallator.Launcher;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // Без кодовых страниц Windows Encoding.GetEncoding(ANSICodePage) в проверке папки игры всегда падает.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Log.Open(Path.Combine(LauncherSettings.Directory, "launcher.log"));
        var settings = LauncherSettings.Load();
        Log.Info("Запуск " + MainForm.AppTitle + " " + Application.ProductVersion);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm(settings, args));
    }
}
