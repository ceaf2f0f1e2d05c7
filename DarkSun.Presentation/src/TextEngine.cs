/*
 * Formats and draws text through a shared TextContext that holds the pen, font, target surface and
 * text buffers. FormatText walks a zero-terminated '%' stream and sends each byte either to the
 * glyph sink or into the context's Output buffer. DrawWrappedText measures words against the
 * active surface's right edge, stores the chosen line in the private wrap fields, and hands it to
 * one of four alignment drawers. LineFeed advances Y, calls the overflow service, counts a
 * deferred scroll, or scrolls the surface, and ScrollDeferred and ScrollPending link it to the
 * wrapping loop. Context and Glyphs must be set first, and the context is fetched again after any
 * call that might replace it.
 */
using System;
using System.Buffers.Binary;
using System.Globalization;
using DarkSun.Content.Graphics;
using DarkSun.Core.Text;

namespace DarkSun.Presentation;

/// <summary>Mutable text output state.</summary>
public sealed class TextContext
{
    /// <summary>Target surface.</summary>
    public ushort Surface { get; set; }
    /// <summary>Current pen.</summary>
    public short X { get; set; }
    /// <summary>
    /// Top row of the current text line; LineFeed adds the font height to it.
    /// </summary>
    public short Y { get; set; }
    /// <summary>Current decoded font.</summary>
    public Font Font { get; set; } = null!;
    /// <summary>Text delay.</summary>
    public ushort Delay { get; set; }
    /// <summary>Overflow callback; null means no callback.</summary>
    public Func<bool> Overflow { get; set; } = null!;
    /// <summary>Direct text pointer.</summary>
    public TextPointer Source { get; set; }
    /// <summary>Text mode destination pointer.</summary>
    public TextPointer Output { get; set; }
    /// <summary>The low two bits select the alignment.</summary>
    public ushort Alignment { get; set; }
}

/// <summary>A byte buffer with an offset; reads outside the buffer yield zero.</summary>
public readonly record struct TextPointer(byte[] Buffer, int Offset)
{
    /// <summary>
    /// Index is relative to Offset, and the sum is compared as uint, so a negative position fails
    /// the bounds check and reads 0; with Offset 4 and index -5, absolute -1 yields 0.
    /// </summary>
    public byte At(int index)
    {
        int absolute = Offset + index;
        return Buffer is not null && unchecked((uint)absolute) < (uint)Buffer.Length
            ? Buffer[absolute] : (byte)0;
    }
    /// <summary>
    /// Uses the same bounds test as At but reports it, so a real zero byte can be told apart from a
    /// read outside the buffer.
    /// </summary>
    public bool Contains(int index) => Buffer is not null && unchecked((uint)(Offset + index)) < (uint)Buffer.Length;
}

/// <summary>
/// The wrap fields at the end of the class are filled per line by DrawWrappedText, read by the
/// alignment drawers, and exposed through WrapCells.
/// </summary>
public sealed class TextEngine
{
    private GraphicsSurfaces surfaces;
    private SurfaceCanvases canvases;
    /// <summary>
    /// Built on the same surfaces and canvases, so scrolls act on the surface handles selected
    /// here.
    /// </summary>
    private readonly SurfaceScroll _scroll;
    /// <summary>
    /// Set by FormatText's mode and read by Put to choose between the text buffer and the glyph
    /// sink.
    /// </summary>
    private bool _toText;

    public TextEngine(GraphicsSurfaces surfaces, SurfaceCanvases canvases)
    {
        this.surfaces = surfaces;
        this.canvases = canvases;
        _scroll = new SurfaceScroll(this.surfaces, this.canvases);
    }

    /// <summary>
    /// Require throws if this is null, so most members need it set first.
    /// </summary>
    public TextContext Context { get; set; } = null!;
    /// <summary>Attaches an active context.</summary>
    public void SetContext(TextContext context) => Context = context;

    /// <summary>Glyph consumer used by direct text, wrapping, and formatting.</summary>
    public IGlyphSink Glyphs { get; set; } = null!;

    // While ScrollDeferred is nonzero, a line feed that would scroll counts a
    // pending scroll instead.
    public ushort ScrollDeferred { get; set; }
    /// <summary>
    /// DrawWrappedText resets this to zero and stops as soon as it reaches one while deferral is
    /// active.
    /// </summary>
    public ushort ScrollPending { get; set; }

    /// <summary>Moves the active pen.</summary>
    public void SetPosition(short x, short y)
    {
        TextContext context = Require();
        context.X = x;
        context.Y = y;
    }

    /// <summary>Maps the low byte of a colour through the font; the high byte remains untranslated.</summary>
    public ushort TranslateColor(ushort colour)
    {
        TextContext context = Require();
        // Only the low byte goes through ColorMap; for colour 0x1203 with ColorMap[3] equal to 7,
        // the result is 0x1207.
        return (ushort)((colour & 0xff00) | context.Font.ColorMap[(byte)colour]);
    }

    /// <summary>Moves to the active surface left edge and returns the departed x.</summary>
    public short CarriageReturn()
    {
        TextContext context = Require();
        // Selecting makes surfaces.Active refer to the context's surface, so Left comes from it.
        surfaces.Select(context.Surface);
        short oldX = context.X;
        context.X = surfaces.Active.Left;
        return oldX;
    }

    /// <summary>Ordinary line feed with overflow service or surface scroll.</summary>
    public bool LineFeed()
    {
        TextContext context = Require();
        short oldX = CarriageReturn();
        short next = (short)(context.Y + context.Font.Height);
        // The whole next line must end at or above Bottom; with Y 100, Height 8 and Bottom 115,
        // next is 108 and its last row is 115, so Y becomes 108 and no scroll is needed.
        if ((short)(next + context.Font.Height - 1) <= surfaces.Active.Bottom)
        {
            context.Y = next;
            return false;
        }

        Func<bool>? overflow = context.Overflow;
        if (overflow is not null)
        {
            // The overflow service observes the departed pen. Its
            // result decides whether the ordinary vertical advance follows.
            context.X = oldX;
            // Read before the callback, so the pen reset afterwards uses the left edge of the
            // surface active at this point.
            short returnedPen = surfaces.Active.Left;
            if (!overflow()) return true;
            // The callback may replace the active context.
            context = Require();
            context.X = returnedPen;
        }
        // With deferral active, no scroll happens and Y is unchanged; the caller sees true and a
        // raised ScrollPending.
        if (ScrollDeferred != 0)
        {
            ScrollPending++;
            return true;
        }

        Font font = context.Font;
        // Shifts the surface by minus one font height and fills with the background colour; Y
        // stays put, so the next line reuses the bottom row.
        _scroll.Scroll(context.Surface, 0, (short)-font.Height, false, font.BackgroundColor);
        surfaces.Select(context.Surface);
        return false;
    }

    /// <summary>Fills the rest of the current line with the font background.</summary>
    public void ClearLine()
    {
        TextContext context = Require();
        surfaces.Select(context.Surface);
        Font font = context.Font;
        short top = context.Y;
        // The sub-surface runs from the pen to the right edge and is exactly one font height tall.
        ushort line = surfaces.CreateSub(context.Surface, context.X, top, surfaces.Active.Right,
            (short)(top + font.Height - 1));
        // A MaxValue handle is treated as no sub-surface, so nothing is filled or deleted.
        if (line == ushort.MaxValue) return;
        canvases.Fill((short)line, (byte)TranslateColor(font.BackgroundColor));
        surfaces.Delete(line);
    }

    private IGlyphSink Sink => Glyphs ?? throw new InvalidOperationException("There is no glyph sink.");

    private TextContext Require() => Context ?? throw new InvalidOperationException("There is no active text context.");

    /// <summary>
    /// Formats a <c>'%'</c> stream, terminated by zero, either to the glyph sink
    /// (mode 0) or into the context's output buffer. Any mode other than 0 and 2
    /// restarts the output at the context's source pointer.
    /// </summary>
    public void FormatText(ushort mode, ReadOnlySpan<byte> format,
        FormatArguments? arguments = null)
    {
        // Missing arguments become an empty list, so control letters read from that.
        arguments ??= new FormatArguments([]);
        if (mode == 0)
        {
            _toText = false;
        }
        else
        {
            _toText = true;
            // Mode 2 keeps appending at the current Output position; other nonzero modes restart
            // at Source.
            if (mode != 2)
            {
                TextContext context = Require();
                context.Output = context.Source;
            }
        }
        int index = 0;
        while (index < format.Length)
        {
            byte item = format[index++];
            if (item == 0) return;
            if (item == (byte)'%')
            {
                // A '%' at the end or before a zero ends formatting, and "%%" puts a single '%',
                // so "5%%" yields '5' and '%'.
                if (index >= format.Length || format[index] == 0) return;
                item = format[index++];
                // Letters not handled in Control produce no output and consume no arguments.
                if (item != (byte)'%') { Control(item, arguments); continue; }
            }
            Put(item);
        }
    }

    /// <summary>
    /// Each case reads its arguments in stream order; H and V move the pen, C replaces the font,
    /// and P wraps the context's source text.
    /// </summary>
    private void Control(byte letter, FormatArguments arguments)
    {
        switch ((char)letter)
        {
            case 'd': FormatSigned(arguments); break;
            case 'u': FormatUnsigned(arguments); break;
            case 'D': FormatSignedLong(arguments); break;
            case 'U': FormatUnsignedLong(arguments); break;
            case 'c': FormatCharacter(arguments); break;
            case 's': FormatString(arguments); break;
            case 'H': FormatX(arguments); break;
            case 'V': FormatY(arguments); break;
            case 'C': FormatColour(arguments); break;
            case 'P': FormatWrapped(); break;
        }
    }

    /// <summary>One output byte: text-buffer append or glyph transfer.</summary>
    private void Put(ushort character)
    {
        if (_toText) AppendToText(character);
        else Sink.Draw(character);
    }

    private void AppendToText(ushort character)
    {
        TextContext context = Require();
        TextPointer output = context.Output;
        // Writing needs at least one free byte; when a second one exists it is zeroed, so the
        // buffer stays zero-terminated after each append.
        if (output.Buffer is null || output.Offset >= output.Buffer.Length)
            throw new InvalidOperationException("The text buffer is full or missing.");
        output.Buffer[output.Offset] = (byte)character;
        if (output.Offset + 1 < output.Buffer.Length) output.Buffer[output.Offset + 1] = 0;
        context.Output = output with { Offset = output.Offset + 1 };
    }

    private void PutDigits(string digits)
    {
        foreach (char digit in digits) Put(digit);
    }

    /// <summary>
    /// Reinterprets the word as 16-bit signed, so 0xFFFF prints "-1", while 'u' prints it as 65535.
    /// </summary>
    private void FormatSigned(FormatArguments arguments) =>
        PutDigits(((short)arguments.Word()).ToString(CultureInfo.InvariantCulture));

    private void FormatUnsigned(FormatArguments arguments) =>
        PutDigits(arguments.Word().ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// The long value is cast to a 32-bit signed int, so all bits set prints "-1".
    /// </summary>
    private void FormatSignedLong(FormatArguments arguments) =>
        PutDigits(((int)arguments.Long()).ToString(CultureInfo.InvariantCulture));

    private void FormatUnsignedLong(FormatArguments arguments) =>
        PutDigits(arguments.Long().ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// The word goes out as one character; in text mode only its low byte is stored.
    /// </summary>
    private void FormatCharacter(FormatArguments arguments) => Put(arguments.Word());

    private void FormatString(FormatArguments arguments)
    {
        // Stops at the first zero or at the end of the argument text.
        foreach (byte byteValue in arguments.Text())
        {
            if (byteValue == 0) return;
            Put(byteValue);
        }
    }

    private void FormatX(FormatArguments arguments) => Require().X = (short)arguments.Word();

    private void FormatY(FormatArguments arguments) => Require().Y = (short)arguments.Word();

    /// <summary>
    /// Reads two words, the colour and its replacement, and uses only their low bytes to build a
    /// remapped font that replaces the current one.
    /// </summary>
    private void FormatColour(FormatArguments arguments)
    {
        ushort colour = arguments.Word();
        ushort replacement = arguments.Word();
        ushort first = colour;
        TextContext context = Require();
        context.Font = context.Font.Remap((byte)first, (byte)replacement);
    }

    private void FormatWrapped() => DrawWrappedText(0);

    /// <summary>Line cells of the last wrapped output.</summary>
    public (ushort LineWidth, ushort Available, int LineStart, int LineEnd, ushort Skip) WrapCells =>
        (_lineWidth, _available, _lineStart, _lineEnd, _skip);

    /// <summary>
    /// Wraps the source text at word boundaries using the current surface, font,
    /// pen and alignment. A nonzero start line skips the lines before it and
    /// stops at the first deferred scroll.
    /// </summary>
    public void DrawWrappedText(ushort startLine)
    {
        TextContext context = Require();
        surfaces.Select(context.Surface);
        // With startLine 3, _skip is 2, so two measured lines are skipped and drawing starts at
        // the third; with startLine 0, ScrollDeferred is zero and _skip is never consulted.
        ScrollDeferred = startLine;
        _skip = (ushort)(startLine - 1);
        ScrollPending = 0;
        int lineStart = 0;
        while (true)
        {
            if (ScrollDeferred != 0 && ScrollPending >= 1) break;
            context = Require();
            TextPointer text = context.Source;
            _lineStart = lineStart;
            // Starting at the first word's end means a word wider than the line is still kept
            // whole on its own line.
            _lineEnd = FirstWordEnd(text, lineStart);
            short probe = context.X;
            int end = lineStart;
            byte character;
            short xEnd;
            GraphicsSurfaces.SurfaceView active;
            // With X 0, Right 99 and 8-pixel glyphs, the 13th glyph takes the probe to 104, past
            // 100, so the break is the last space among those 13 bytes.
            do
            {
                character = text.At(end);
                // A zero or line feed ends the line and is included in it.
                if (character is 0 or 10) { _lineEnd = end + 1; break; }
                if (character == 32) _lineEnd = end;
                end++;
                probe = (short)(probe + GlyphWidth(character));
                xEnd = probe;
                active = surfaces.Active;
            } while (xEnd <= active.Right + 1);
            active = surfaces.Active;
            // Room from the pen to the right edge inclusive, used by the alignment drawers.
            _available = (ushort)(active.Right - context.X + 1);
            _lineWidth = 0;
            // Pixel width of the chosen line, leading and inner spaces included.
            for (int i = _lineStart; i != _lineEnd; i++)
                _lineWidth = (ushort)(_lineWidth + GlyphWidth(text.At(i)));
            if (ScrollDeferred != 0 && _skip != 0)
            {
                _skip--;
                lineStart = _lineEnd;
                // A skipped line ending in zero means the text is exhausted.
                if (text.At(_lineEnd - 1) == 0) break;
                lineStart = SkipSpaces(text, lineStart);
                continue;
            }
            // The low two bits of Alignment choose the drawer; value 3 goes to justification.
            switch ((TextAlignment)(context.Alignment & 3))
            {
                case TextAlignment.Left: DrawPlain(); break;
                case TextAlignment.Right: DrawRight(text); break;
                case TextAlignment.Centred: DrawCentred(text); break;
                default: DrawJustified(text); break;
            }
            // The source is read again because drawing may have replaced the context.
            text = Require().Source;
            int previous = lineStart;
            lineStart = _lineEnd;
            byte last = text.At(lineStart - 1);
            // Stops at the end of the text, or when the line end did not advance, which would
            // otherwise repeat the same line forever.
            if (last == 0 || lineStart <= previous) break;
            if (last != 10)
            {
                // A line ended by a width break gets a line feed drawn, and the spaces at the
                // break are not carried to the next line.
                Sink.Draw(10);
                lineStart = SkipSpaces(Require().Source, lineStart);
            }
        }
        ScrollDeferred = 0;
    }

    /// <summary>
    /// Returns the index of the first space, the index just past a line feed, or the index of a
    /// zero; for "ab cd" from 0 it returns 2.
    /// </summary>
    private static int FirstWordEnd(TextPointer text, int index)
    {
        int i = index;
        while (true)
        {
            byte value = text.At(i);
            if (value == 0) return i;
            i++;
            if (value == 10) return i;
            if (value == 32) return i - 1;
        }
    }

    private static int SkipSpaces(TextPointer text, int index)
    {
        while (text.At(index) == 32) index++;
        return index;
    }

    private int GlyphWidth(byte character) => Require().Font.Width(character);

    /// <summary>Draws the current line; a zero byte ends it.</summary>
    private void DrawPlain()
    {
        for (int i = _lineStart; i < _lineEnd; i++)
        {
            byte value = Require().Source.At(i);
            if (value == 0) return;
            Sink.Draw(value);
        }
    }

    private void DrawRight(TextPointer text)
    {
        short pen = surfaces.Active.Left;
        // Right-aligns only a non-empty line that fits; with Right 99 and width 40, the pen
        // becomes 60, so the last glyph ends at 99.
        if (_lineWidth <= _available && text.At(_lineStart) != 0)
            pen = (short)(surfaces.Active.Right - _lineWidth + 1);
        Require().X = pen;
        DrawPlain();
    }

    private void DrawCentred(TextPointer text)
    {
        // Adds half of the spare room, rounded up; with room 101 and width 40, the delta is 61 and
        // X moves by 31.
        if (_available > _lineWidth && text.At(_lineStart) != 0)
        {
            ushort delta = (ushort)(_available - _lineWidth);
            TextContext context = Require();
            context.X = (short)(context.X + (ushort)((delta + 1) >> 1));
        }
        DrawPlain();
    }

    /// <summary>
    /// Spreads the remaining room over the line's interior spaces. The last
    /// line of a paragraph and lines that do not fit are drawn plainly.
    /// </summary>
    private void DrawJustified(TextPointer text)
    {
        IGlyphSink sink = Sink;
        // A line with no spare room, or one ending in zero or a line feed, is not stretched.
        if (_lineWidth >= _available || text.At(_lineEnd - 1) is 0 or 10)
        {
            DrawPlain();
            return;
        }
        // Leading spaces and the first word are drawn unstretched, and their widths are removed
        // from _lineWidth, so only later spaces share the room.
        while (Require().Source.At(_lineStart) == 32)
        {
            sink.Draw(32);
            _lineWidth = (ushort)(_lineWidth - GlyphWidth(32));
            _lineStart++;
        }
        while (true)
        {
            TextPointer p = Require().Source;
            if (!p.Contains(_lineStart)) break;
            byte b = p.At(_lineStart);
            if (b == 32) break;
            sink.Draw(b);
            _lineWidth = (ushort)(_lineWidth - GlyphWidth(b));
            _lineStart++;
        }
        TextContext context = Require();
        // Room from the pen, now past the first word, to the right edge, less the width still to
        // draw.
        ushort spread = (ushort)(surfaces.Active.Right - context.X + 1 - _lineWidth);
        int spaces = 0;
        for (int i = _lineStart; i < _lineEnd; i++)
            if (context.Source.At(i) == 32) spaces++;
        // Spreading needs between 1 and 255 spaces; other counts draw the line plainly.
        if (spaces == 0 || spaces > 255) { DrawPlain(); return; }
        int divided = spread / spaces;
        if (divided > 255)
            throw new InvalidOperationException("The original divides the room by the number of spaces in a byte register and raises a divide error.");
        // Each space gets _gap extra pixels, and the first _gapRemainder spaces one more; with
        // spread 10 and 3 spaces, the gaps are 4, 3 and 3.
        _gap = (byte)divided;
        _gapRemainder = (byte)(spread % spaces);
        for (int i = _lineStart; i < _lineEnd; i++)
        {
            byte value = Require().Source.At(i);
            if (value == 0) break;
            sink.Draw(value);
            if (value != 32) continue;
            context = Require();
            context.X = (short)(context.X + _gap);
            if (_gapRemainder == 0) continue;
            context.X++;
            _gapRemainder--;
        }
    }

    private int _lineStart;
    private int _lineEnd;
    private ushort _lineWidth;
    private ushort _available;
    private byte _gap;
    private byte _gapRemainder;
    private ushort _skip;
    private const byte Space = 32;
    private const byte NewLine = 10;
}
