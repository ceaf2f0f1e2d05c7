/*
 * Draws lines, filled and outlined rectangles and single points given in window coordinates. Each
 * call reads the context's origin, adds it to the coordinates, hands the shifted shape to the
 * painter once per clip rectangle through EachClip, and then passes the covered screen area,
 * clamped to the clip region's bounds, to the dirty region. The class keeps no state of its own
 * between calls.
 */
using DarkSun.Core.Frontend;

namespace DarkSun.Presentation.Gui;

/// <summary>Lines, rectangles and points in window coordinates: moved by the context's origin, cut to
/// each rectangle of its clip region, painted on the draw surface's page and marked dirty.</summary>
public sealed class ClippedShapeDraw<T> where T : class
{
    private readonly DrawContext _context;
    private readonly SurfacePainter _painter;
    private readonly DisplayDirtyRegion<T> _dirty;

    public ClippedShapeDraw(DrawContext context, GraphicsSurfaces surfaces, SurfacePainter painter, DisplayDirtyRegion<T> dirty)
    {
        ArgumentNullException.ThrowIfNull(surfaces);
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _painter = painter ?? throw new ArgumentNullException(nameof(painter));
        _dirty = dirty ?? throw new ArgumentNullException(nameof(dirty));
    }

    public void Line(int x0, int y0, int x1, int y1, int color)
    {
        (short x, short y) = _context.GetOrigin();
        _context.EachClip(window => _painter.Line(window, (short)(x0 + x), (short)(y0 + y),
            (short)(x1 + x), (short)(y1 + y), (ushort)color));
        // The endpoints may come in either order, so min and max give the area: with origin (10,
        // 5), a line from (30, 8) to (2, 20) marks (12, 13) to (40, 25).
        Dirty(Math.Min(x0, x1) + x, Math.Min(y0, y1) + y, Math.Max(x0, x1) + x, Math.Max(y0, y1) + y);
    }

    public void FillRect(int x0, int y0, int x1, int y1, int color)
    {
        (short x, short y) = _context.GetOrigin();
        _context.EachClip(window => _painter.FillRect(window, (short)(x0 + x), (short)(y0 + y),
            (short)(x1 + x), (short)(y1 + y), (ushort)color));
        // The corners pass to Dirty as given, unlike Line and Outline, which order them first.
        Dirty(x0 + x, y0 + y, x1 + x, y1 + y);
    }

    public void Outline(int x0, int y0, int x1, int y1, int color)
    {
        (short x, short y) = _context.GetOrigin();
        _context.EachClip(window => _painter.Outline(window, (short)(x0 + x), (short)(y0 + y),
            (short)(x1 + x), (short)(y1 + y), (ushort)color));
        Dirty(Math.Min(x0, x1) + x, Math.Min(y0, y1) + y, Math.Max(x0, x1) + x, Math.Max(y0, y1) + y);
    }

    public void Plot(int px, int py, int color)
    {
        (short x, short y) = _context.GetOrigin();
        _context.EachClip(window => _painter.PutPixel(window, (short)(px + x), (short)(py + y), (ushort)color));
        // A point marks a one-pixel area, left equal to right and top equal to bottom.
        Dirty(px + x, py + y, px + x, py + y);
    }

    /// <summary>The screen area drawn, within the clip's bounds.</summary>
    private void Dirty(int left, int top, int right, int bottom)
    {
        // The area is cut to the bounds of the whole clip region, not to each clip rectangle, so a
        // left edge at -4 with bounds starting at 0 becomes 0.
        GuiRectangle bounds = _context.ClipRegion.Bounds;
        _dirty.Present(Math.Max(left, bounds.Left), Math.Max(top, bounds.Top),
            Math.Min(right, bounds.Right), Math.Min(bottom, bounds.Bottom));
    }
}
