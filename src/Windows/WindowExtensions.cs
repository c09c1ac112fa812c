/*
 * Window helpers: hide a window only when it is shown, find the nearest ancestor of a type, and
 * open a URL through the shell, returning any error message as text.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace selvanex.App.Windows;

internal static class WindowExtensions
{
    public static void HideIfVisible(this Window window)
    {
        if (window.IsVisible) window.Hide();
    }

    /// <summary>返回起点本身或最近的 T 类型祖先，找不到时为 null。</summary>
    internal static T? FindAncestor<T>(this DependencyObject start) where T : DependencyObject
    {
        DependencyObject? current = start;
        while (current != null)
        {
            if (current is T match) return match;
            // Visual and Visual3D nodes follow the visual tree. Other nodes, such as content
            // elements, have no visual parent, so the logical tree is used instead.
            current = current is Visual or Visual3D
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }
        return null;
    }

    public static string? OpenUrl(string url)
    {
        try
        {
            // With shell execution, the operating system picks the handler for the URL. A null
            // return means it started; otherwise the caller gets the exception message.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return null;
        }
        catch (Win32Exception ex) { return ex.Message; }
        catch (InvalidOperationException ex) { return ex.Message; }
    }
}
