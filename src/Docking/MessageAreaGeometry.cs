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

        if (regionWindowSize is { Width: > 0, Height: > 0 } reference && reference != windowBounds.Size)
        {
            double scaleX = windowBounds.Width / (double)reference.Width;
            double scaleY = windowBounds.Height / (double)reference.Height;
            region = new Rectangle(
                (int)Math.Round(region.X * scaleX), (int)Math.Round(region.Y * scaleY),
                (int)Math.Round(region.Width * scaleX), (int)Math.Round(region.Height * scaleY));
        }

        region.Offset(windowBounds.Location);
        return region.Contains(x, y);
    }
}
