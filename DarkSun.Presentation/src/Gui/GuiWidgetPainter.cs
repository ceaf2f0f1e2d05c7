/*
 * Implements the widget-painting interface by forwarding each call to clipped shape and bitmap
 * drawers and a font set, converting only the bitmap argument's type.
 */
using System;
using DarkSun.Core.Frontend;

namespace DarkSun.Presentation.Gui;

/// <summary>Paints shared widget primitives into a visible GUI window.</summary>
public sealed class GuiWidgetPainter : IGuiWidgetPainter
{
    private readonly ClippedShapeDraw<GuiBitmap> _shapes;
    private readonly ClippedBitmapDraw<GuiBitmap> _bitmaps;
    private readonly GuiFontSet _fonts;

    public GuiWidgetPainter(
        ClippedShapeDraw<GuiBitmap> shapes,
        ClippedBitmapDraw<GuiBitmap> bitmaps,
        GuiFontSet fonts)
    {
        _shapes = shapes ?? throw new ArgumentNullException(nameof(shapes));
        _bitmaps = bitmaps
            ?? throw new ArgumentNullException(nameof(bitmaps));
        _fonts = fonts ?? throw new ArgumentNullException(nameof(fonts));
    }

    public void Line(int x0, int y0, int x1, int y1, int color) =>
        _shapes.Line(x0, y0, x1, y1, color);

    public void FillRect(int x0, int y0, int x1, int y1, int color) =>
        _shapes.FillRect(x0, y0, x1, y1, color);

    /// <summary>
    /// Outline draws only the rectangle's border, unlike FillRect.
    /// </summary>
    public void FrameRect(int x0, int y0, int x1, int y1, int color) =>
        _shapes.Outline(x0, y0, x1, y1, color);

    public void Point(int x, int y, int color) =>
        _shapes.Plot(x, y, color);

    /// <summary>
    /// A bitmap that is not a GuiBitmap reaches the drawer as null. The drawer's return value is
    /// passed back unchanged.
    /// </summary>
    public int DrawBitmap(int x, int y, int mode, object bitmap, int frame) =>
        _bitmaps.Draw(x, y, mode, bitmap as GuiBitmap, frame);

    /// <summary>
    /// Unlike DrawBitmap, an argument that is not a GuiBitmap throws InvalidCastException here.
    /// </summary>
    public int FrameCount(object bitmap) =>
        ((GuiBitmap)bitmap).FrameCount;

    public int CaptionFontHeight => _fonts.FontHeight;
}
