/*
 * Adapts a shared surface stack, its indexed canvases and a painter into the drawing calls the GUI
 * cursor, fills, XOR outlines and bitmap blits make. Surface creation, deletion and pixel copies
 * pass straight to a GuiSurfaceOps built over the same surfaces and canvases. Fills and single XOR
 * pixels go to the painter. Bitmaps are written directly into canvas pixels here, and XorLine
 * builds its lines from XorPixel calls. DrawBitmap selects its target surface on the shared stack
 * and leaves it selected.
 */
using DarkSun.Content.Graphics;
using DarkSun.Core.Frontend;
using System;

namespace DarkSun.Presentation.Gui;

/// <summary>The surface drawing primitives the GUI's cursor, fills, XOR rectangles and bitmap blits
/// drive, over a surface stack and its indexed canvases (GuiSystemSurface.h/.c; GuiCursor.c's
/// GuiDrawLine and GuiDrawRectangle XOR passes).</summary>
public sealed class GuiSurfaceDrawing :
    IGuiCursorSurfaces<GuiBitmap>, IGuiSurfaceOps, IGuiBitmapPainter<GuiBitmap>, IGuiXorSurface, IGuiFillPainter
{
    /// <summary>
    /// Bit flags DrawBitmap tests independently; setting both turns the picture 180 degrees.
    /// </summary>
    private const int MirrorHorizontal = 0x01;
    private const int MirrorVertical = 0x02;

    private readonly GraphicsSurfaces _surfaces;
    private readonly SurfaceCanvases _canvases;
    private readonly SurfacePainter _painter;
    private readonly GuiSurfaceOps _ops;

    public GuiSurfaceDrawing(GraphicsSurfaces surfaces, SurfaceCanvases canvases, SurfacePainter painter)
    {
        _surfaces = surfaces ?? throw new ArgumentNullException(nameof(surfaces));
        _canvases = canvases ?? throw new ArgumentNullException(nameof(canvases));
        _painter = painter ?? throw new ArgumentNullException(nameof(painter));
        _ops = new GuiSurfaceOps(surfaces, canvases);
    }

    public short CreateSubSurface(int parent, int left, int top, int right, int bottom)
        => _ops.CreateSubSurface(parent, left, top, right, bottom);

    public short CreateSurface(int left, int top, int right, int bottom) => _ops.CreateSurface(left, top, right, bottom);

    public void DeleteSurface(int handle) => _ops.DeleteSurface(handle);

    public void CopyPixels(int source, int destination) => _ops.CopyPixels(source, destination);

    public int BitmapWidth(GuiBitmap bitmap, uint frame) => bitmap.Width(frame);

    public int BitmapHeight(GuiBitmap bitmap, uint frame) => bitmap.Height(frame);

    /// <summary>GuiDrawBitmapToSurface: the bitmap's frame in the requested mirror, the pixels the bitmap
    /// covers only, clipped to the active surface.</summary>
    public void DrawBitmap(int surface, int x, int y, int flags, GuiBitmap bitmap, uint frame)
    {
        // A negative surface or a null bitmap draws nothing; the check comes before the handle is
        // cast to ushort.
        if (surface < 0 || bitmap is null)
        {
            return;
        }
        IndexedImage? image = bitmap.Image(frame);
        if (image is null || image.Height <= 0)
        {
            return;
        }

        ushort handle = (ushort)surface;
        _surfaces.Select(handle);
        GraphicsSurfaces.SurfaceView active = _surfaces.Active;
        GraphicsSurfaces.SurfaceView backing = _surfaces.Backing;
        IndexedCanvas canvas = _canvases.Canvas(handle);

        // Coordinates are truncated to 16 bits, so 70000 becomes 4464.
        short tx = (short)x;
        short ty = (short)y;
        for (int row = 0; row < image.Height; row++)
        {
            int py = ty + row;
            // Converts the screen row to a row of the backing canvas; the unsigned compare rejects
            // negative and too-large rows in one test.
            int by = py - backing.Top;
            // Rows outside the active surface's clip bounds are skipped whole.
            if (py < active.Top || py > active.Bottom || (uint)by >= (uint)canvas.Height)
            {
                continue;
            }
            // Vertical mirroring reads source rows bottom-up: with height 10, output row 0 takes
            // image row 9.
            int imageRow = (flags & MirrorVertical) != 0 ? image.Height - 1 - row : row;
            for (int column = 0; column < image.Width; column++)
            {
                int px = tx + column;
                int bx = px - backing.Left;
                int imageColumn = (flags & MirrorHorizontal) != 0 ? image.Width - 1 - column : column;
                int source = imageRow * image.Width + imageColumn;
                // Source pixels the image does not cover are skipped, so the canvas shows through
                // them; drawn pixels are marked covered on the canvas.
                if (px < active.Left || px > active.Right || (uint)bx >= (uint)canvas.Width || !image.Covered[source])
                {
                    continue;
                }
                canvas.Pixels[by * canvas.Width + bx] = image.Pixels[source];
                canvas.Covered[by * canvas.Width + bx] = true;
            }
        }
    }

    public void FillRect(int surface, int x1, int y1, int x2, int y2, int color)
        => _painter.FillRect((short)surface, (short)x1, (short)y1, (short)x2, (short)y2, (ushort)color);

    public void XorPixel(int surface, int x, int y, int value)
        => _painter.XorPixel((short)surface, (short)x, (short)y, (ushort)value);

    /// <summary>Bresenham's line with XOR at every point, the endpoints inclusive, as GuiDrawLine.</summary>
    public void XorLine(int surface, int x1, int y1, int x2, int y2, int value)
    {
        int dx = System.Math.Abs(x2 - x1);
        // dy is kept negative so one error term tracks both axes. For (0,0) to (3,1): dx=3, dy=-1,
        // error=2, and the points plotted are (0,0), (1,0), (2,1), (3,1).
        int dy = -System.Math.Abs(y2 - y1);
        int sx = x1 < x2 ? 1 : -1;
        int sy = y1 < y2 ? 1 : -1;
        int error = dx + dy;
        int x = x1;
        int y = y1;
        while (true)
        {
            // Each point is XORed exactly once, so drawing the same line again with the same value
            // restores the pixels.
            XorPixel(surface, x, y, value);
            if (x == x2 && y == y2)
            {
                break;
            }
            int doubled = 2 * error;
            // Both steps can fire in one pass, giving a diagonal move.
            if (doubled >= dy)
            {
                error += dy;
                x += sx;
            }
            if (doubled <= dx)
            {
                error += dx;
                y += sy;
            }
        }
    }
}
