using DarkSun.Core;
using DarkSun.Core.Frontend;
using System;

namespace DarkSun.Presentation.Gui;

/// <summary>Frontend text drawing and glyphs over the text engine, the fonts and the clipped
/// primitives: the engine's draw callbacks, GuiDrawText's per-ink palette, GuiSetTextPosition, and
/// the glyph (icon) pictures.</summary>
public sealed class GuiTextPainter : IGuiTextPainter, IGuiGlyphPainter
{
    private readonly GuiFontSet _fonts;
    private readonly DrawContext _context;
    private readonly TextEngine _engine;
    private readonly TextContext _textContext;
    private readonly ClippedText<GuiBitmap> _text;
    private readonly GuiGlyphSink _glyphs;
    private readonly DisplayDirtyRegion<GuiBitmap> _display;

    public GuiTextPainter(GuiFontSet fonts, DrawContext context, TextEngine engine, TextContext textContext,
        ClippedText<GuiBitmap> text, GuiGlyphSink glyphs, DisplayDirtyRegion<GuiBitmap> display)
    {
        _fonts = fonts;
        _context = context;
        _engine = engine;
        _textContext = textContext;
        _text = text;
        _glyphs = glyphs;
        _display = display;
    }

    /// <summary>Restore the store to its construction state: the UI font current and in map entry 1.</summary>
    public void SelectUiFont()
    {
        // The drawing context takes the UI font while the text context takes the store's text
        // font; the engine reads the context given here.
        _context.ActiveFont = _fonts.Ui;
        _textContext.Font = _fonts.Text;
        _engine.SetContext(_textContext);
    }

    public int TextWidth(ReadOnlySpan<byte> text) => _fonts.TextWidth(text);

    public int CaptionInk { get; set; }

    /// <summary>GuiDrawText: map entry 0 transparent, the requested ink's colour stored as entry
    /// inkIndex (253 is the caption ink) and drawn in the UI font.</summary>
    public void DrawText(int x, int y, int inkIndex, short ink, ReadOnlySpan<byte> text)
    {
        _context.ActiveFont = _fonts.Ui;
        _fonts.StoreColor(0, 0);
        // Ink index 253 is stored at the CaptionInk entry instead, and the ink is cut to a byte.
        _fonts.StoreColor(inkIndex == 253 ? CaptionInk : inkIndex, (byte)ink);
        _text.Format(x, y, text);
    }

    public void SetTextPosition(int x, int y) => _engine.SetPosition((short)x, (short)y);

    /// <summary>
    /// Characters are taken as signed bytes, so 200 becomes -56.
    /// </summary>
    public int GlyphWidth(int character) => _fonts.GlyphWidth((sbyte)character);

    public void DrawGlyph(int character) => _glyphs.Draw((ushort)character);

    /// <summary>GuiAdjustAndDrawStringVarList's format pass, given at most one argument, on the active
    /// text position and font.</summary>
    public void DrawFormatted(string format, object? value)
    {
        // The format is encoded as Latin-1 at one byte per character, so characters above U+00FF
        // become '?'.
        _engine.FormatText(0, System.Text.Encoding.Latin1.GetBytes(format),
            value is null ? new FormatArguments(Array.Empty<object>()) : new FormatArguments(new object[] { value }));
    }

    /// <summary>GuiSetColorInFontManager: move a colour from one map entry to another, making the new
    /// map entry the current text colour.</summary>
    public void RemapFontColor(int source, int destination)
    {
        _fonts.SetColor(source, destination);
        // The store's text font is read again so that the context sees the font as it is after the
        // move.
        _textContext.Font = _fonts.Text;
    }

    /// <summary>GuiSetGuiTextStringsToDirty: present the given extents.</summary>
    public void MarkDirty(int left, int top, int right, int bottom)
        => _display.Present(left, top, right, bottom);
}
