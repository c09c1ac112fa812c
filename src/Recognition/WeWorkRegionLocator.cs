/*
 * Overrides region placement for a second client layout by preferring the rightmost divider and
 * deriving the title band from window height.
 */
using Size = System.Drawing.Size;

namespace selvanex.App.Recognition;

public sealed class WeWorkRegionLocator : AdaptiveRegionLocator
{
    protected override bool PreferRightmostDivider => true;

    /// <summary>
    /// A 700-pixel-high window gives a title top of 25; results are clamped to 16 to 40.
    /// </summary>
    protected override int ComputeTitleTop(Size windowSize, double scale)
        => Math.Clamp(windowSize.Height / 28, 16, 40);

    /// <summary>
    /// A 700-pixel window gives a height of 50, clamped to 34 to 62.
    /// </summary>
    protected override int ComputeTitleHeight(Size windowSize, double scale)
        => Math.Clamp(windowSize.Height / 14, 34, 62);
}
