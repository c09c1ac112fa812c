using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;

namespace selvanex.App.Windows;

internal static class WindowExtensions
{
    public static void HideIfVisible(this Window window)
    {
        if (window.IsVisible) window.Hide();
    }

    /// <summary>
    /// Returns null on success, otherwise the error message.
    /// </summary>
    public static string? OpenUrl(string url)
    {
        try
        {
            // UseShellExecute must be true for a URL to open in its default handler.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return null;
        }
        catch (Win32Exception ex) { return ex.Message; }
        catch (InvalidOperationException ex) { return ex.Message; }
    }
}
