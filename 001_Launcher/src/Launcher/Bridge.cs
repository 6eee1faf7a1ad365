using Microsoft.Web.WebView2.Core;

namespace Zallator.Launcher;

/// <summary>Связь страницы с программой. Заглушка до issue 8 ([Launcher]).</summary>
internal sealed class Bridge
{
    public static string? ManifestUrlOverride { get; set; }

    public Bridge(MainForm form, CoreWebView2 core, LauncherSettings settings) { }

    public void OnMessage(string webMessageAsJson) => throw new NotImplementedException("issue 8 [Launcher]");

    public void Shutdown() => throw new NotImplementedException("issue 8 [Launcher]");
}
