using System.Drawing;
using selvanex.App.Memos;

namespace selvanex.App.Docking;

/// <summary>
/// A flat, per-destination placement profile: where the dock sits relative to
/// the conversation window it follows.
/// </summary>
public sealed record DockPlacementProfile(
    int EdgeStripGap,
    int SidebarGap,
    int EdgeStripTopAdjustment = 0,
    int SidebarTopAdjustment = 0,
    int EdgeStripHeightAdjustment = 0,
    int SidebarHeightAdjustment = 0)
{
    /// <summary>
    /// Negative gaps pull the dock over the target's border, so the strip and sidebar overlap the
    /// window edge by a few pixels.
    /// </summary>
    public static DockPlacementProfile WeChat { get; } = new(EdgeStripGap: -8, SidebarGap: -7);

    /// <summary>
    /// Matched against AppScope.WeWorkDefault.AppId ignoring case; any other id, including an
    /// unknown one, falls back to WeChat.
    /// </summary>
    public static DockPlacementProfile WeWork { get; } = new(EdgeStripGap: -1, SidebarGap: 2);

    /// <summary>
    /// Resolves the profile for a destination id. WeCom gets its own profile;
    /// every other id uses the WeChat geometry.
    /// </summary>
    public static DockPlacementProfile ForApp(string appId)=>
        string.Equals(appId, AppScope.WeWorkDefault.AppId, StringComparison.OrdinalIgnoreCase) ? WeWork : WeChat;
}

/// <summary>
/// Pure geometry for every dock surface. Every method is a function of its
/// arguments: the same target window bounds, profile, settings, DPI scale and
/// work area always produce the same rectangle, with no DWM measurement, OCR
/// state or shared mutable state involved.
/// </summary>
public static class DockLayoutCalculator
{
    /// <summary>
    /// All base sizes here are in pixels at 100% scale and go through Px before use.
    /// </summary>
    public const int SidebarBaseWidth = 320;
    public const int SidebarMinHeight = 320;
    public const int MinimizedSidebarBaseHeight = 560;
    public const int EdgeStripWidth = 34;
    public const int EdgeStripHeight = 360;
    public const int BubbleSize = 40;
    public const int BubbleRightInset = 88;
    public const int BubbleTopInset = 10;

    public static Rectangle ComputeSidebar(
        Rectangle target,
        DockPlacementProfile profile,
        UiSettings settings,
        double scale,
        Rectangle workArea)
    {
        int width=SidebarWidthPx(settings,scale);
        // The profile and user height adjustments are summed before scaling; the result never
        // drops below the scaled minimum height, even for a very short target.
        int height=Math.Max(
            Px(SidebarMinHeight,scale),
            target.Height+Px(profile.SidebarHeightAdjustment+settings.SidebarHeightAdjustment,scale));
        int gap=Px(profile.SidebarGap+settings.GapAdjustment,scale);
        int top=target.Top+Px(profile.SidebarTopAdjustment+settings.DockOffsetY,scale);
        // The gap is measured outward from the chosen edge: on the left side the sidebar's own
        // width is subtracted too, so its right edge sits gap pixels from the target.
        int left=settings.DockSide==DockSide.Right
            ? target.Right+gap
            : target.Left-width-gap;
        return ClampToWorkArea(
            new Rectangle(left+Px(settings.DockOffsetX,scale),top,width,height),
            workArea);
    }

    /// <summary>
    /// The sidebar kept beside the minimized bubble. The bubble is not seen as
    /// a full window, so this deliberately uses a smaller base height rather
    /// than reserving the maximized sidebar's height.
    /// </summary>
    public static Rectangle ComputeMinimizedSidebar(
        Rectangle bubble,
        UiSettings settings,
        double scale,
        Rectangle workArea)
    {
        int width=Math.Max(
            Px(240,scale),
            Px(SidebarBaseWidth+settings.SidebarWidthAdjustment,scale));
        int height=Math.Max(
            Px(SidebarMinHeight,scale),
            Px(MinimizedSidebarBaseHeight+settings.SidebarHeightAdjustment,scale));
        int gap=Px(6,scale);
        bool fitsRight=bubble.Right+gap+width<=workArea.Right;
        bool fitsLeft=bubble.Left-gap-width>=workArea.Left;
        // Right preference keeps the right side unless only the left fits; left preference moves
        // right only when the left does not fit and the right does. If neither fits, each keeps
        // its preferred side and the clamp pulls it back on screen.
        bool useRight=settings.DockSide==DockSide.Right
            ? fitsRight||!fitsLeft
            : !fitsLeft&&fitsRight;
        int left=useRight?bubble.Right+gap:bubble.Left-gap-width;
        return ClampToWorkArea(new Rectangle(left,bubble.Top,width,height),workArea);
    }

    /// <summary>
    /// The minimized bubble rectangle, clamped into the work area.
    /// </summary>
    public static Rectangle ComputeMinimizedBubble(
        Rectangle lastUsableTarget,
        UiSettings settings,
        double scale,
        Rectangle workArea)
    {
        return ClampToWorkArea(ComputeBubble(lastUsableTarget,settings,scale),workArea);
    }

    /// <summary>
    /// Persistable settings for the minimized bubble: the offsets used by
    /// <see cref="ComputeMinimizedBubble"/> are adjusted so that the bubble
    /// they reproduce already lies inside the work area.
    /// </summary>
    public static UiSettings ClampBubbleOffsets(
        Rectangle anchor,
        UiSettings settings,
        double scale,
        Rectangle workArea)
    {
        Rectangle desired=ComputeBubble(anchor,settings,scale);
        Rectangle clamped=ClampToWorkArea(desired,workArea);
        // Returning the same instance when nothing moved lets callers skip persisting unchanged
        // settings.
        if(clamped==desired)return settings;
        double effectiveScale=Math.Max(0.5,scale);
        // The pixel shift is divided by the scale so the stored offset stays in 100% units, using
        // the same 0.5 floor as Px. At scale 1.5 a 30 px shift becomes 20.
        int deltaX=(int)Math.Round((clamped.X-desired.X)/effectiveScale);
        int deltaY=(int)Math.Round((clamped.Y-desired.Y)/effectiveScale);
        return settings with
        {
            BubbleOffsetX=settings.BubbleOffsetX+deltaX,
            BubbleOffsetY=settings.BubbleOffsetY+deltaY,
        };
    }

    /// <summary>
    /// The narrow edge strip, clamped to the work area like the sidebar.
    /// </summary>
    public static Rectangle ComputeEdgeStrip(
        Rectangle target,
        DockPlacementProfile profile,
        UiSettings settings,
        double scale,
        Rectangle workArea)
    {
        int width=Px(EdgeStripWidth,scale);
        // Never taller than the target window; otherwise the scaled base height, floored at 120 px
        // at 100%.
        int height=Math.Min(
            target.Height,
            Math.Max(Px(120,scale),Px(EdgeStripHeight+profile.EdgeStripHeightAdjustment,scale)));
        int gap=Px(profile.EdgeStripGap+settings.GapAdjustment,scale);
        int left=settings.DockSide==DockSide.Right
            ? target.Right+gap
            : target.Left-width-gap;
        // Centred vertically on the target: a 600 px target with a 360 px strip gives top =
        // target.Top + 120 before offsets.
        int top=target.Top+(target.Height-height)/2+Px(profile.EdgeStripTopAdjustment+settings.DockOffsetY,scale);
        return ClampToWorkArea(
            new Rectangle(left+Px(settings.DockOffsetX,scale),top,width,height),
            workArea);
    }

    /// <summary>
    /// The bubble, 40 px at 100%, anchored <see cref="BubbleRightInset"/> px in
    /// from the target's right edge and <see cref="BubbleTopInset"/> px below
    /// its top edge, then offset by the user's bubble position. Not clamped
    /// here — callers clamp through <see cref="ClampToWorkArea"/>.
    /// </summary>
    public static Rectangle ComputeBubble(Rectangle target,UiSettings settings,double scale)
    {
        int size=Px(BubbleSize,scale);
        // Each term is rounded separately, so the result can differ by a pixel from scaling the
        // summed value once.
        int left=target.Right-Px(BubbleRightInset,scale)+Px(settings.BubbleOffsetX,scale);
        int top=target.Top+Px(BubbleTopInset,scale)+Px(settings.BubbleOffsetY,scale);
        return new Rectangle(left,top,size,size);
    }

    /// <summary>
    /// Clamps a surface's bounds into <paramref name="workArea"/>. A surface
    /// taller than the work area itself is shrunk to the work area's height
    /// (still positioned at the top edge) rather than overflowing, so the edge
    /// strip keeps working on a short, scaled workspace.
    /// </summary>
    public static Rectangle ClampToWorkArea(Rectangle bounds,Rectangle workArea)
    {
        // An empty work area means no clamping at all; bounds are returned unchanged.
        if(workArea.IsEmpty)return bounds;
        int left=bounds.X;
        int top=bounds.Y;
        // The right and bottom edges are fixed first and the left and top last, so when a surface
        // is wider than the work area its left edge wins. Width is never shrunk, only height.
        if(bounds.Right>workArea.Right)left=workArea.Right-bounds.Width;
        if(left<workArea.Left)left=workArea.Left;
        if(bounds.Bottom>workArea.Bottom)top=workArea.Bottom-bounds.Height;
        if(top<workArea.Top)top=workArea.Top;
        int height=Math.Min(bounds.Height,workArea.Height);
        return new Rectangle(left,top,bounds.Width,height);
    }

    public static int SidebarWidthPx(UiSettings settings,double scale)=>
        Math.Max(Px(240,scale),Px(SidebarBaseWidth+settings.SidebarWidthAdjustment,scale));

    /// <summary>
    /// Scales below 0.5 are treated as 0.5, so zero or negative scale never gives zero-sized
    /// surfaces. Rounding uses .NET's default banker's rounding.
    /// </summary>
    private static int Px(int value,double scale)=>(int)Math.Round(value*Math.Max(0.5,scale));
}
