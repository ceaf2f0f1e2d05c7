/*
 * Renders one character at a time into the canvas of the active text context's surface, taking
 * position, font and delay from the TextEngine context. Line feed and carriage return go straight
 * to the engine. Other characters are looked up as glyphs, moved to a new line when they would
 * pass the clip's right edge, and copied pixel by pixel into the canvas with coverage marks. The
 * context's X is then advanced, and a non-zero delay waits that many retraces when a wait delegate
 * was given.
 */
namespace DarkSun.Presentation.Gui;

/// <summary>Draws a GUI text string one glyph at a time using a text context and the font remap table.</summary>
public sealed class GuiGlyphSink(
    TextEngine engine,
    GraphicsSurfaces surfaces,
    SurfaceCanvases canvases,
    Action? waitRetrace = null) : IGlyphSink
{
    private const ushort LineFeedCharacter = 0x0A;
    private const ushort CarriageReturnCharacter = 0x0D;
    private const byte Transparent = 255;

    private readonly TextEngine _engine = engine
        ?? throw new ArgumentNullException(nameof(engine));
    private readonly GraphicsSurfaces _surfaces = surfaces
        ?? throw new ArgumentNullException(nameof(surfaces));
    private readonly SurfaceCanvases _canvases = canvases
        ?? throw new ArgumentNullException(nameof(canvases));
    private readonly Action? _waitRetrace = waitRetrace;

    /// <summary>Draw one character of the active context and advance, with GUI's wrap check, in the context's surface.</summary>
    public void Draw(ushort character)
    {
        var context = _engine.Context ?? throw new InvalidOperationException("No text context is active.");
        _surfaces.Select(context.Surface);

        if (character == LineFeedCharacter)
        {
            _engine.LineFeed();
            return;
        }
        if (character == CarriageReturnCharacter)
        {
            _engine.CarriageReturn();
            return;
        }

        var font = context.Font ?? throw new InvalidOperationException("The text context has no font.");
        // Codes beyond the font's glyph list and zero-width glyphs draw nothing and leave X
        // unchanged.
        if (character >= font.Glyphs.Count)
            return;
        var glyph = font.Glyphs[character];
        int width = glyph.Width;
        if (width == 0)
            return;

        // Wrap when the glyph would cross the clip's right edge.
        if ((short)(width + context.X - 1) > _surfaces.Active.Right)
        {
            // A true result from LineFeed ends the call and drops the character; otherwise the
            // context is read again. Example: X 300, width 8 and right edge 305 give 307 > 305, so
            // the glyph wraps.
            if (_engine.LineFeed())
                return;
            context = _engine.Context ?? context;
        }

        _surfaces.Select(context.Surface);
        var view = _surfaces.Backing;
        var target = _canvases.Canvas(context.Surface);
        // With no remap, the raw glyph byte is written, 255 included; with a remap, bytes go
        // through ColorMap and results of 255 are skipped as holes.
        bool single = font.RemapCount == 0;
        int height = font.Height;
        short x = context.X, y = context.Y;
        for (int column = 0; column < width; column++)
        {
            // Canvas coordinates are relative to the backing view; the unsigned compare below
            // rejects negative and too-large positions in one test.
            int tx = x + column - view.Left;
            for (int row = 0; row < height; row++)
            {
                byte value = glyph.Pixels[row * width + column];
                byte index = single ? value : font.ColorMap[value];
                int ty = y + row - view.Top;
                if (!single)
                {
                    if (index == Transparent) continue;   // a hole in the glyph
                }
                if ((uint)tx >= (uint)target.Width || (uint)ty >= (uint)target.Height)
                    continue;
                target.Pixels[ty * target.Width + tx] = index;
                target.Covered[ty * target.Width + tx] = true;
            }
        }

        // The advance is clamped to the clip's right edge: X 300 plus width 8 gives 308, which is
        // stored as 305.
        short advance = (short)(width + context.X);
        context.X = advance < _surfaces.Active.Right ? advance : _surfaces.Active.Right;

        for (ushort frame = context.Delay; frame != 0; frame--)
            _waitRetrace?.Invoke();
    }
}
