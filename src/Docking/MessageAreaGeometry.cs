using System.Drawing;

namespace selvanex.App.Docking;

/// <summary>聊天窗口消息区的几何判定。</summary>
public static class MessageAreaGeometry
{
    /// <summary>
    /// 屏幕坐标 (x, y) 是否落在消息区内。<paramref name="messageRegion"/> 相对窗口截图；
    /// 它在另一窗口尺寸 <paramref name="regionWindowSize"/> 下测得时按尺寸比例换算。
    /// 区域为空（尚未识别出消息区）时为 false。
    /// </summary>
    public static bool IsInMessageArea(Rectangle windowBounds, Rectangle? messageRegion, Size? regionWindowSize, int x, int y)
    {
        if (messageRegion is not { IsEmpty: false } region)
        {
            return false;
        }

        region = Rescale(region, regionWindowSize ?? Size.Empty, windowBounds.Size);
        region.Offset(windowBounds.Location);
        return region.Contains(x, y);
    }

    /// <summary>
    /// A window-relative region measured on a window of size <paramref name="measuredOn"/>, scaled
    /// to <paramref name="current"/>; unchanged when the size is unknown or the same.
    /// </summary>
    public static Rectangle Rescale(Rectangle region, Size measuredOn, Size current)
    {
        if (measuredOn.Width <= 0 || measuredOn.Height <= 0 || measuredOn == current)
        {
            return region;
        }

        double scaleX = current.Width / (double)measuredOn.Width;
        double scaleY = current.Height / (double)measuredOn.Height;
        return new Rectangle(
            (int)Math.Round(region.X * scaleX), (int)Math.Round(region.Y * scaleY),
            (int)Math.Round(region.Width * scaleX), (int)Math.Round(region.Height * scaleY));
    }
}
