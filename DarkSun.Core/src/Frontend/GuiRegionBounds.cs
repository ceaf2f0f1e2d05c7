namespace DarkSun.Core.Frontend;

/// <summary>
/// The region's bounding-rectangle recomputation: starting from the
/// 32767/32769 sentinel corners, the bounding rectangle is the union of the
/// region's rectangles.
/// </summary>
public static class GuiRegionBounds
{
    /// <summary>
    /// After Set truncates them, the start is minimum 32767 and maximum -32767 (0x8001), so real
    /// rectangle edges replace these values.
    /// </summary>
    private const int MinimumStart = 0x7FFF;
    private const int MaximumStart = 0x8001;

    /// <summary>Recomputes the region's bounding rectangle and returns 1 when
    /// it has rectangles; clears the region and returns 0 when it is
    /// empty.</summary>
    public static int Recompute(GuiRegion region)
    {
        ArgumentNullException.ThrowIfNull(region);
        // An empty region is fully cleared (bounds and slots), and the result is 0.
        if (region.Count == 0)
        {
            return region.Clear();
        }

        (int left, int top, int right, int bottom) = GuiRectangles.Set(
            MinimumStart, MinimumStart, MaximumStart, MaximumStart);
        int maxRight = right;
        int minLeft = left;
        int minTop = top;
        int maxBottom = bottom;
        // Bounds are a plain minimum and maximum, so the order of the loop does not matter.
        for (int index = region.Count - 1; index >= 0; index--)
        {
            GuiRectangle rectangle = region[index];
            if ((short)rectangle.Right > maxRight)
            {
                maxRight = (short)rectangle.Right;
            }

            if ((short)rectangle.Left < minLeft)
            {
                minLeft = (short)rectangle.Left;
            }

            if ((short)rectangle.Bottom > maxBottom)
            {
                maxBottom = (short)rectangle.Bottom;
            }

            if ((short)rectangle.Top < minTop)
            {
                minTop = (short)rectangle.Top;
            }
        }

        region.Bounds = new GuiRectangle(
            unchecked((short)minLeft), unchecked((short)minTop), unchecked((short)maxRight), unchecked((short)maxBottom));
        return 1;
    }
}
