namespace DarkSun.Host.Sdl;

using System.Runtime.InteropServices;

using StbTrueTypeSharp;

/// <summary>A TrueType font, kept in memory: stb_truetype's font info points into the buffer it was initialised
/// on, so the bytes are pinned for as long as the font is used.</summary>
internal sealed class LauncherTrueTypeFont : IDisposable
{
    private readonly GCHandle _pin;

    public unsafe LauncherTrueTypeFont(byte[] file)
    {
        _pin = GCHandle.Alloc(file, GCHandleType.Pinned);
        var data = (byte*)_pin.AddrOfPinnedObject();
        Info = new StbTrueType.stbtt_fontinfo();
        if (StbTrueType.stbtt_InitFont(Info, data, StbTrueType.stbtt_GetFontOffsetForIndex(data, 0)) == 0)
        {
            // Freed here because Dispose is never reached when the constructor throws.
            _pin.Free();
            throw new InvalidDataException("not a TrueType font");
        }
    }

    public StbTrueType.stbtt_fontinfo Info { get; }

    /// <summary>
    /// Glyph index 0 is the font's missing-glyph slot.
    /// </summary>
    public bool Has(int codepoint) => StbTrueType.stbtt_FindGlyphIndex(Info, codepoint) != 0;

    public void Dispose()
    {
        if (_pin.IsAllocated)
        {
            _pin.Free();
        }
    }
}

/// <summary>A font face at one pixel size, with its glyphs rasterised once and kept as a coverage mask each.
/// A character the font lacks is drawn from the fallback face, when there is one. Shaping is none of this
/// class's business: the launcher's strings are plain LTR.</summary>
internal sealed class LauncherTextFace
{
    private readonly LauncherTrueTypeFont _font;
    private readonly LauncherTextFace? _fallback;
    private readonly float _scale;
    private readonly Dictionary<int, Glyph> _glyphs = [];

    public unsafe LauncherTextFace(LauncherTrueTypeFont font, float pixelsPerEm, LauncherTextFace? fallback)
    {
        _font = font;
        _fallback = fallback;
        _scale = StbTrueType.stbtt_ScaleForMappingEmToPixels(font.Info, pixelsPerEm);
        int ascent, descent, lineGap;
        StbTrueType.stbtt_GetFontVMetrics(font.Info, &ascent, &descent, &lineGap);
        // stb's descent is negative, so subtracting it adds the depth below the baseline. With
        // ascent 1900, descent -500, no gap and scale 0.01, Ascent is 19 and LineHeight 24.
        Ascent = (int)Math.Round(ascent * _scale);
        LineHeight = (int)Math.Round((ascent - descent + lineGap) * _scale);
    }

    /// <summary>How far above the top of the line the baseline sits.</summary>
    public int Ascent { get; }

    /// <summary>The distance between the baselines of two consecutive single-spaced lines.</summary>
    public int LineHeight { get; }

    public int Measure(ReadOnlySpan<char> text)
    {
        var width = 0;
        for (var i = 0; i < text.Length; i++)
        {
            // Uses the same kerned advances as drawing, so the measured width matches where Draw
            // ends.
            width += Advance(text, i);
        }

        return width;
    }

    /// <summary>Draws <paramref name="text"/> so its top-left corner is at (<paramref name="x"/>,
    /// <paramref name="y"/>), with an optional drop shadow <paramref name="shadow"/> pixels down and to the
    /// right, and an optional outline <paramref name="strokeWidth"/> pixels wide in <paramref name="stroke"/>.
    /// Returns the x the text ended at.</summary>
    public int Draw(LauncherCanvas canvas, ReadOnlySpan<char> text, int x, int y, uint colour,
        int shadow = 0, uint shadowColour = 0u, int strokeWidth = 0, uint stroke = 0u)
    {
        if (shadow > 0)
        {
            // The shade first, so the text itself is drawn over it.
            DrawRun(canvas, text, x + shadow, y + shadow, shadowColour);
        }

        // The outline: the run at every offset within the radius, under the text.
        for (int dy = -strokeWidth; dy <= strokeWidth; dy++)
            for (int dx = -strokeWidth; dx <= strokeWidth; dx++)
                if ((dx != 0 || dy != 0) && dx * dx + dy * dy <= strokeWidth * strokeWidth)
                    DrawRun(canvas, text, x + dx, y + dy, stroke);

        return DrawRun(canvas, text, x, y, colour);
    }

    /// <summary>Greedy word wrap into at most <paramref name="width"/> pixels, treating '\n' as a hard break.
    /// A single word longer than a line keeps a line of its own rather than being chopped.</summary>
    public IReadOnlyList<string> Wrap(string text, int width)
    {
        var lines = new List<string>();
        foreach (var paragraph in text.Split('\n'))
        {
            var line = "";
            foreach (var word in paragraph.Split(' '))
            {
                var candidate = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && Measure(candidate) > width)
                {
                    lines.Add(line);
                    line = word;
                }
                else
                {
                    line = candidate;
                }
            }

            // An empty paragraph still adds an empty line, so "\n\n" keeps a blank line.
            lines.Add(line);
        }

        return lines;
    }

    /// <summary>The longest prefix of <paramref name="text"/> (or suffix, when <paramref name="middle"/>) that
    /// fits, with an ellipsis where the rest was cut.</summary>
    public string Fit(string text, int width, bool middle = false)
    {
        if (Measure(text) <= width)
        {
            return text;
        }

        if (middle)
        {
            // Drops characters from the start. If even "..." plus the last character is too wide,
            // that is returned anyway and may exceed the width.
            for (var keep = text.Length; keep > 1; keep--)
            {
                var candidate = "..." + text[^keep..];
                if (Measure(candidate) <= width)
                {
                    return candidate;
                }
            }

            return "..." + text[^1..];
        }

        var length = text.Length;
        // The kept part is trimmed before the ellipsis, so no space ends up in front of it. When
        // nothing fits, the result is "..." alone.
        while (length > 0 && Measure(text[..length].TrimEnd() + "...") > width)
        {
            length--;
        }

        return text[..length].TrimEnd() + "...";
    }

    private int DrawRun(LauncherCanvas canvas, ReadOnlySpan<char> text, int x, int y, uint colour)
    {
        for (var i = 0; i < text.Length; i++)
        {
            var (owner, glyph) = Of(text[i]);
            // stb's OffsetY is measured from the baseline and is negative above it, so this face's
            // baseline lies Ascent below y.
            var top = y + Ascent + glyph.OffsetY + (owner == this ? 0 : owner.Ascent - Ascent);
            for (var row = 0; row < glyph.Height; row++)
            {
                for (var column = 0; column < glyph.Width; column++)
                {
                    var coverage = glyph.Coverage[(row * glyph.Width) + column];
                    // Zero coverage is skipped so the canvas underneath is left untouched.
                    if (coverage != 0)
                    {
                        canvas.Blend(x + glyph.OffsetX + column, top + row, colour, coverage);
                    }
                }
            }

            x += Advance(text, i);
        }

        return x;
    }

    private int Advance(ReadOnlySpan<char> text, int i)
    {
        var (owner, glyph) = Of(text[i]);
        var advance = glyph.Advance;
        // Kerning applies only between two characters of this font. A glyph from the fallback
        // face, or a neighbour this font lacks, gets no adjustment.
        if (owner == this && i + 1 < text.Length && _font.Has(text[i + 1]))
        {
            advance += (int)Math.Round(StbTrueType.stbtt_GetCodepointKernAdvance(_font.Info, text[i], text[i + 1]) * _scale);
        }

        return advance;
    }

    /// <summary>This face's own glyph, or the fallback face's when the font lacks the character — the
    /// baseline alignment in <see cref="DrawRun"/> uses the face the glyph came from.</summary>
    private (LauncherTextFace Face, Glyph Glyph) Of(char c)
    {
        // A space always stays with this face, so its advance comes from this font. The fallback's
        // own fallback is followed in turn.
        if (!_font.Has(c) && c != ' ' && _fallback != null)
        {
            return _fallback.Of(c);
        }

        // The lock keeps the glyph cache consistent if a face is drawn or measured from more than
        // one thread.
        lock (_glyphs)
        {
            if (!_glyphs.TryGetValue(c, out var glyph))
            {
                glyph = Rasterise(c);
                _glyphs[c] = glyph;
            }

            return (this, glyph);
        }
    }

    private unsafe Glyph Rasterise(int c)
    {
        int bitmapAdvance, leftSideBearing;
        StbTrueType.stbtt_GetCodepointHMetrics(_font.Info, c, &bitmapAdvance, &leftSideBearing);
        int width, height, offsetX, offsetY;
        var bits = StbTrueType.stbtt_GetCodepointBitmap(_font.Info, _scale, _scale, c,
            &width, &height, &offsetX, &offsetY);
        // Glyphs with no outline, such as a space, give no bitmap and an empty mask.
        var coverage = new byte[Math.Max(0, width * height)];
        if (bits != null)
        {
            new ReadOnlySpan<byte>(bits, coverage.Length).CopyTo(coverage);
            // The mask is copied into a managed array so the cache holds no native memory.
            StbTrueType.stbtt_FreeBitmap(bits, null);
        }

        // The advance is rounded per glyph, so a long run can drift a pixel or two from the exact
        // width.
        return new Glyph((int)Math.Round(bitmapAdvance * _scale), offsetX, offsetY, width, height, coverage);
    }

    private sealed record Glyph(int Advance, int OffsetX, int OffsetY, int Width, int Height, byte[] Coverage);
}
