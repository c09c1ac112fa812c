/*
 * Holds capture regions as fractions of a window's size and converts them to and from pixel
 * rectangles. Every conversion passes through CaptureRegionLimits.Clamp, so the region stays
 * inside the window. Per-app defaults are chosen by comparing the app id with
 * AppScope.WeWorkDefault.AppId.
 */
using System.Drawing;
using selvanex.App.Memos;

namespace selvanex.App.Recognition;

public static class CaptureRegionLimits
{
    public const double MinLeft = 0, MaxLeft = 0.95;
    public const double MinTop = 0, MaxTop = 0.9;
    public const double MinWidth = 0.05, MaxWidth = 1;
    public const double MinHeight = 0.02, MaxHeight = 1;
    public const double MinTolerance = 0.3, MaxTolerance = 0.99;

    public static CaptureRegionSettings Clamp(CaptureRegionSettings settings)
    {
        // Left and top are clamped first because width and height are capped at 1 - left and 1 -
        // top. Since left is at most 0.95 and top at most 0.9, those caps never fall below
        // MinWidth or MinHeight, so Math.Clamp's min never exceeds its max. Example: left 0.9 with
        // width 0.3 gives width 0.1.
        var left = Math.Clamp(Sanitize(settings.Left), MinLeft, MaxLeft);
        var top = Math.Clamp(Sanitize(settings.Top), MinTop, MaxTop);
        var width = Math.Clamp(Sanitize(settings.Width), MinWidth, Math.Min(MaxWidth, 1 - left));
        var height = Math.Clamp(Sanitize(settings.Height), MinHeight, Math.Min(MaxHeight, 1 - top));
        return new CaptureRegionSettings(left, top, width, height);
    }

    public static double ClampTolerance(double tolerance) =>
        Math.Clamp(Sanitize(tolerance), MinTolerance, MaxTolerance);

    /// <summary>
    /// NaN or infinity becomes 0 before clamping, so a NaN width ends up at MinWidth 0.05.
    /// </summary>
    private static double Sanitize(double value) =>
        double.IsNaN(value) || double.IsInfinity(value) ? 0 : value;
}

public sealed record CaptureRegionSettings(double Left, double Top, double Width, double Height)
{
    public Rectangle ToPixelRectangle(Size windowSize)
    {
        var clamped = CaptureRegionLimits.Clamp(this);
        // Example with a 1000×800 window and region (0.27, 0.038, 0.40, 0.065): x 270, y 30, width
        // 400, height 52. The intersection then trims any rounding overflow past the window edge.
        var x = (int)Math.Round(clamped.Left * windowSize.Width);
        var y = (int)Math.Round(clamped.Top * windowSize.Height);
        var width = Math.Max(1, (int)Math.Round(clamped.Width * windowSize.Width));
        var height = Math.Max(1, (int)Math.Round(clamped.Height * windowSize.Height));
        return Rectangle.Intersect(new Rectangle(x, y, width, height), new Rectangle(Point.Empty, windowSize));
    }

    public static CaptureRegionSettings FromPixelRectangle(Rectangle rectangle, Size windowSize)
    {
        if (windowSize.Width <= 0 || windowSize.Height <= 0)
        {
            throw new ArgumentException("窗口尺寸无效。", nameof(windowSize));
        }
        return CaptureRegionLimits.Clamp(new CaptureRegionSettings(
            rectangle.X / (double)windowSize.Width,
            rectangle.Y / (double)windowSize.Height,
            rectangle.Width / (double)windowSize.Width,
            rectangle.Height / (double)windowSize.Height));
    }

    public static CaptureRegionSettings DefaultTitle(string appId)
    {
        return string.Equals(appId, AppScope.WeWorkDefault.AppId, StringComparison.OrdinalIgnoreCase)
            ? new CaptureRegionSettings(30.0 / 100.0, 3.0 / 100.0, 46.0 / 100.0, 6.5 / 100.0)
            : new CaptureRegionSettings(27.0 / 100.0, 0.038, 40.0 / 100.0, 6.5 / 100.0);
    }

    public static CaptureRegionSettings DefaultMessage(string appId)
    {
        return string.Equals(appId, AppScope.WeWorkDefault.AppId, StringComparison.OrdinalIgnoreCase)
            ? new CaptureRegionSettings(32.0 / 100.0, 12.0 / 100.0, 66.0 / 100.0, 68.0 / 100.0)
            : new CaptureRegionSettings(32.0 / 100.0, 10.0 / 100.0, 66.0 / 100.0, 70.0 / 100.0);
    }
}
