using DarkSun.Core.Frontend;

namespace DarkSun.Presentation.Gui;

/// <summary>Bitmap blits in window coordinates: moved by the context's origin, cut to each rectangle
/// of its clip region on the draw surface's page, and marked dirty.</summary>
public sealed class ClippedBitmapDraw<T> where T : class
{
    private readonly DrawContext _context;
    private readonly IGuiCursorSurfaces<T> _bitmaps;
    private readonly DisplayDirtyRegion<T> _dirty;

    public ClippedBitmapDraw(DrawContext context, GraphicsSurfaces surfaces, IGuiCursorSurfaces<T> bitmaps, DisplayDirtyRegion<T> dirty)
    {
        ArgumentNullException.ThrowIfNull(surfaces);
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _bitmaps = bitmaps ?? throw new ArgumentNullException(nameof(bitmaps));
        _dirty = dirty ?? throw new ArgumentNullException(nameof(dirty));
    }

    /// <summary>Draws a frame, mode being the mirror flags; -1 for a null bitmap, else 0.</summary>
    public int Draw(int x, int y, int mode, T? bitmap, int frame)
    {
        if (bitmap is null)
        {
            return -1;
        }

        (short originX, short originY) = _context.GetOrigin();
        int left = x + originX, top = y + originY;
        _context.EachClip(window => _bitmaps.DrawBitmap(window, left, top, mode, bitmap, (uint)frame));
        GuiRectangle bounds = _context.ClipRegion.Bounds;
        _dirty.Present(Math.Max(left, bounds.Left), Math.Max(top, bounds.Top),
            Math.Min(left + _bitmaps.BitmapWidth(bitmap, (uint)frame) - 1, bounds.Right),
            Math.Min(top + _bitmaps.BitmapHeight(bitmap, (uint)frame) - 1, bounds.Bottom));
        return 0;
    }
}
