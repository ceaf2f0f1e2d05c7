using DarkSun.Content.Graphics;
using DarkSun.Core.Frontend;

namespace DarkSun.Presentation.Gui;

/// <summary>Text in the context's active (interface) font, in window coordinates: each glyph's pixels
/// go through the font's colour map, cut to each clip rectangle and marked dirty. A pixel mapped to 0
/// (what GuiDrawText stores in entry 0 for the glyph background) or to the font's transparent 255
/// leaves a hole.</summary>
public sealed class ClippedText<T> where T : class
{
    /// <summary>The font's layout: the colour map from byte 8, the glyph offset table from byte 264;
    /// a glyph is a width word and then its rows of pixel bytes.</summary>
    private const int ColorMapOffset = 8, TableOffset = 264;
    private const byte Background = 0, Hole = Font.Transparent;

    private readonly DrawContext _context;
    private readonly SurfacePainter _painter;
    private readonly DisplayDirtyRegion<T> _dirty;

    public ClippedText(DrawContext context, SurfacePainter painter, DisplayDirtyRegion<T> dirty)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _painter = painter ?? throw new ArgumentNullException(nameof(painter));
        _dirty = dirty ?? throw new ArgumentNullException(nameof(dirty));
    }

    /// <summary>Draws the text up to its first NUL with its top-left corner at (x, y).</summary>
    public void Format(int x, int y, ReadOnlySpan<byte> text)
    {
        UiFont font = _context.ActiveFont ?? throw new InvalidOperationException("No active font is set.");
        (short originX, short originY) = _context.GetOrigin();
        int left = x + originX, top = y + originY, height = font.Height;
        int end = text.IndexOf((byte)0);
        byte[] bytes = (end < 0 ? text : text[..end]).ToArray();
        _context.EachClip(window =>
        {
            int pen = left;
            foreach (byte character in bytes)
            {
                // Bytes above 127 index the table as negative characters, as GlyphWidth does.
                int glyph = font.WordAt((ushort)(2 * (sbyte)character + TableOffset));
                int width = font.GlyphWidth((sbyte)character);
                for (int row = 0; row < height; row++)
                {
                    for (int column = 0; column < width; column++)
                    {
                        byte color = font.ByteAt(ColorMapOffset + font.ByteAt(glyph + 2 + row * width + column));
                        if (color is not (Background or Hole))
                        {
                            _painter.PutPixel(window, (short)(pen + column), (short)(top + row), color);
                        }
                    }
                }
                pen += width;
            }
        });
        GuiRectangle bounds = _context.ClipRegion.Bounds;
        _dirty.Present(Math.Max(left, bounds.Left), Math.Max(top, bounds.Top),
            Math.Min(left + _context.TextWidth(bytes) - 1, bounds.Right),
            Math.Min(top + height - 1, bounds.Bottom));
    }
}
