using DarkSun.Content.Graphics;

namespace DarkSun.Presentation;

/// <summary>
/// Text still holds the % codes and break bytes; Drawn strips them. Height is LineHeight, or
/// EmptyLineHeight when nothing printable is on the line.
/// </summary>
public sealed record NarrationLine(byte[] Text, int Height);

/// <summary>
/// Greedy word-wrapping of narration text into display-ready lines — a port of
/// <c>FormatStringFromReadFile</c> (PlayGame.cs &lt;0350-0351&gt;). Text is packed into a
/// <c>fcXWIDTH</c>-pixel line; when the next glyph would exceed the width the line is closed and the
/// current (possibly empty) line starts instead. A space spanning a break is consumed by the wrap
/// (PortraitWindSize &lt;0513&gt; decrements lastChar), and when the break lands on a word the
/// partial word moves whole to the new line.
/// </summary>
public static class NarrationLayout
{
    /// <summary><c>fcXWIDTH</c> — the text-window narration column width.</summary>
    public const int WrapWidth = 228;

    /// <summary>The elementary's <c>MAX_LINES_ON_A_PAGE</c> — one half-window (wind.c &lt;0358&gt;).</summary>
    public const int MaxLines = 64;

    /// <summary><c>iFontHeight</c> — the nominal line spacing (PortraitWindSize &lt;0512&gt;).</summary>
    public const int LineHeight = 9;

    /// <summary>An empty line takes <c>2 + iFontHeight / 6</c> (wind.c &lt;0528&gt;).</summary>
    public const int EmptyLineHeight = 7;

    /// <summary>
    /// The layout of <paramref name="text"/>. Raw 0x0D / 0x0A are breaks; a 0x25 ('%') escape keeps its
    /// code byte on the line and is never treated as a break (wind.c &lt;0344&gt;). A glyph with width 0
    /// ends the measuring (the lump's embedded 0xFE terminator, Render.cs &lt;0136&gt;).
    /// </summary>
    public static IReadOnlyList<NarrationLine> Lay(Font font, ReadOnlySpan<byte> text, int width = WrapWidth)
    {
        ArgumentNullException.ThrowIfNull(font);
        var lines = new List<NarrationLine>();
        var line = new List<byte>();
        var x = 0;
        var wordStart = 0;     // index in the current line past which the trailing partial word lies
        // This is true only when a non-space precedes the latest space on the line. Without it, a
        // single over-long word would be moved whole and never fit.
        var wordBefore = false;

        // Output stops at MaxLines, and any text past that point is dropped.
        for (var i = 0; i < text.Length && lines.Count < MaxLines; i++)
        {
            var c = text[i];
            if (c is (byte)'\n' or (byte)'\r')
            {
                // The break byte opens the next line at zero width. wordStart = 1 keeps it there
                // if a later word is moved off that line.
                CloseLine([c]);
                wordStart = 1;
                continue;
            }

            // Both bytes of a code are kept without width. A '%' as the very last byte is measured
            // as an ordinary glyph.
            if (c == '%' && i + 1 < text.Length)
            {
                line.Add(c);
                line.Add(text[++i]);   // a PartsData code embedded by narration (wind.c keeps both bytes)
                continue;
            }

            var glyph = font.Width(c);
            if (glyph == 0)            // the terminator (Render.cs <0136>) — nothing after it is measured
                break;

            // On an empty line an over-wide glyph is still added, so every pass advances.
            if (x + glyph > width && line.Count > 0)
            {
                if (wordBefore && wordStart > 0)
                {
                    // Say the line holds "ab cd" with wordStart 3 and the next glyph overflows.
                    // Then "cd" moves down and x is remeasured from it.
                    var word = line.GetRange(wordStart, line.Count - wordStart);
                    line.RemoveRange(wordStart, line.Count - wordStart);
                    CloseLine(word);
                }
                else
                {
                    CloseLine([]);
                }
                if (c == ' ' && line.Count == 0)
                    continue;
            }

            line.Add(c);
            x += glyph;
            if (c == ' ')
            {
                wordBefore |= line.Take(line.Count - 1).Skip(wordStart).Any(b => b != ' ');
                wordStart = line.Count;
            }
        }

        if (line.Count > 0 && lines.Count < MaxLines)
            CloseLine([]);

        return lines;

        void CloseLine(List<byte> next)
        {
            lines.Add(new NarrationLine([.. line], line.Exists(c => Printable(font, c)) ? LineHeight : EmptyLineHeight));
            line = next;
            // Break bytes carried to the new line count as zero width.
            x = Measure(font, next);
            wordStart = 0;
            wordBefore = false;
        }
    }

    /// <summary>
    /// What is actually drawn from a line — the text without any embedded PartsData code. A 0x0D or 0x0A
    /// embedded in narrated text is never printed (the wrapper turns it into a break; the main engine
    /// simply skips the glyph, DrawDescripStr &lt;0000&gt;).
    /// </summary>
    public static byte[] Drawn(ReadOnlySpan<byte> line)
    {
        var visible = new List<byte>(line.Length);
        for (var i = 0; i < line.Length; i++)
        {
            if (line[i] == '%') i++;    // PartsData code (the index byte follows, also skipped here)
            else if (line[i] is not ((byte)'\n' or (byte)'\r')) visible.Add(line[i]);
        }
        return [.. visible];
    }

    /// <summary>The width of carried bytes, with break bytes and embedded codes taking none.</summary>
    private static int Measure(Font font, List<byte> bytes)
    {
        var w = 0;
        for (var i = 0; i < bytes.Count; i++)
        {
            if (bytes[i] == '%' && i + 1 < bytes.Count) i++;
            else if (bytes[i] is not ((byte)'\n' or (byte)'\r')) w += font.Width(bytes[i]);
        }
        return w;
    }

    /// <summary>A glyph that takes space and has a shape — what makes a line's text height (<c>TableEntryRow</c>).</summary>
    private static bool Printable(Font font, byte c) => c is not ((byte)'\n' or (byte)'\r' or (byte)' ')
                                                          && font.Width(c) > 0;
}
