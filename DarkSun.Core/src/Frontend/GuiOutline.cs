namespace DarkSun.Core.Frontend;

/// <summary>
/// Draws an exclusive-or outline: a pixel, a line, or the four sides of a
/// rectangle without drawing a corner twice.
/// </summary>
public static class GuiOutline
{
    /// <summary>
    /// Draws the outline from (<paramref name="left"/>, <paramref name="top"/>)
    /// to (<paramref name="right"/>, <paramref name="bottom"/>) in the color
    /// made of palette entries 1 and 8.
    /// </summary>
    public static void Draw(
        IGuiXorSurface surface,
        int surfaceHandle,
        GuiColors colors,
        int left,
        int top,
        int right,
        int bottom)
    {
        // Exclusive-or with one fixed color means drawing the same outline a second time restores
        // the pixels underneath.
        ArgumentNullException.ThrowIfNull(surface);
        ArgumentNullException.ThrowIfNull(colors);
        int color = (ushort)(colors[1] ^ colors[8]);
        // Coordinates are cut to signed 16-bit words first, so a value outside that range wraps
        // before any comparison or drawing.
        left = (short)left;
        top = (short)top;
        right = (short)right;
        bottom = (short)bottom;
        if (left == right && top == bottom)
        {
            surface.XorPixel(surfaceHandle, left, top, color);
            return;
        }

        if (left == right || top == bottom)
        {
            surface.XorLine(surfaceHandle, left, top, right, bottom, color);
            return;
        }

        // Each side starts one pixel past where the previous side ended, so every corner is
        // toggled once; a corner drawn twice would cancel out under exclusive-or.
        surface.XorLine(surfaceHandle, left, top, right, top, color);
        surface.XorLine(surfaceHandle, right, (short)(top + 1), right, bottom, color);
        surface.XorLine(surfaceHandle, (short)(right - 1), bottom, left, bottom, color);
        surface.XorLine(surfaceHandle, left, (short)(bottom - 1), left, (short)(top + 1), color);
    }
}
