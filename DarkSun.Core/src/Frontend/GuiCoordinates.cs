namespace DarkSun.Core.Frontend;

/// <summary>
/// Coordinate conversion helpers.
/// </summary>
public static class GuiCoordinates
{
    /// <summary>
    /// Rounds coordinates down to the 8-pixel grid.
    /// </summary>
    /// <param name="x">Input x coordinate.</param>
    /// <param name="y">Input y coordinate.</param>
    /// <param name="snappedX">Snapped x coordinate.</param>
    /// <param name="snappedY">Snapped y coordinate.</param>
    public static int SnapToGrid(int x, int y, out int snappedX, out int snappedY)
    {
        // Only the low 16 bits count, and the arithmetic shift rounds toward negative infinity: 13
        // becomes 8, -3 becomes -8.
        snappedX = (short)(((short)x >> 3) << 3);
        snappedY = (short)(((short)y >> 3) << 3);
        return 0;
    }
}
