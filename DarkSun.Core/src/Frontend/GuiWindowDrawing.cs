/*
 * Turns window-local coordinates into screen coordinates by adding the window's X and Y, cuts them
 * to 16 bits and forwards them to a painter. A null window returns -1 without drawing, and a null
 * painter throws.
 */
using System;

namespace DarkSun.Core.Frontend;

public static class GuiWindowDrawing
{
    public static int DrawBitmap<TBitmap>(
        GuiOpenWindow? window,
        int surface,
        int x,
        int y,
        int flags,
        TBitmap bitmap,
        uint frame,
        IGuiBitmapPainter<TBitmap> painter)
    {
        ArgumentNullException.ThrowIfNull(painter);
        if (window is null)
            return -1;

        // Example: a window at (100, 50) drawing at (10, 5) paints at (110, 55).
        painter.DrawBitmap(
            surface,
            unchecked((short)(x + window.X)),
            unchecked((short)(y + window.Y)),
            flags,
            bitmap,
            frame);
        return 0;
    }

    public static int FillRect(
        GuiOpenWindow? window,
        int surface,
        int x1,
        int y1,
        int x2,
        int y2,
        int color,
        IGuiFillPainter painter)
    {
        ArgumentNullException.ThrowIfNull(painter);
        if (window is null)
            return -1;

        // Both corners are shifted, so the filled area keeps its size.
        painter.FillRect(
            surface,
            unchecked((short)(x1 + window.X)),
            unchecked((short)(y1 + window.Y)),
            unchecked((short)(x2 + window.X)),
            unchecked((short)(y2 + window.Y)),
            color);
        return 0;
    }
}
