using System;
using System.ComponentModel;
using System.Diagnostics;
using Zallator.Core;

namespace Zallator.Launcher;

internal static class Shell
{
    /// <summary>Ссылка в браузере по умолчанию; открываются только http и https.</summary>
    public static void OpenUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)) return;
        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose();
        }
        catch (Win32Exception e)
        {
            Log.Warn("Не удалось открыть ссылку " + url + ": " + e.Message);
        }
    }
}
