/*
 * Draws a printf-style string at a point in a window. Literal characters become glyphs, and each %
 * directive consumes arguments in order. While drawing it estimates how far the text reaches to
 * the right, and it then marks that rectangle, ten pixels tall, as needing redraw.
 */
using System;
using System.Globalization;

namespace DarkSun.Core.Frontend;

public static class GuiWindowText
{
    public static int Write(
        GuiOpenWindow? window,
        int x,
        int y,
        string format,
        IGuiGlyphPainter painter,
        params object[] arguments)
    {
        ArgumentNullException.ThrowIfNull(format);
        ArgumentNullException.ThrowIfNull(painter);
        ArgumentNullException.ThrowIfNull(arguments);
        if (window is null)
            return -1;

        painter.SelectUiFont();
        painter.SetTextPosition(unchecked((short)(window.X + x)), unchecked((short)(window.Y + y)));

        int screenX = unchecked((short)(window.X + x));
        int drawX = screenX;
        int screenY = unchecked((short)(window.Y + y));
        // The dirty area is always taken as ten pixels below the start, whatever the font height.
        short bottom = unchecked((short)(screenY + 10));
        // Every character is assumed to be as wide as glyph 72 plus one pixel. The right edge is
        // an estimate built from that advance.
        short glyphAdvance = unchecked((short)(painter.GlyphWidth(72) + 1));
        int nextArgument = 0;

        for (int index = 0; index < format.Length; index++)
        {
            if (format[index] != '%')
            {
                painter.DrawGlyph(Glyph(format[index]));
                drawX = unchecked((short)(drawX + glyphAdvance));
                continue;
            }

            // A % as the last character ends the output.
            if (++index >= format.Length)
                break;

            // Number directives move the estimate by fixed counts: 6 advances for 16-bit values,
            // 11 for 32-bit values, and 2 for H and V. C takes two arguments and changes colors
            // without moving. P takes no argument. An unknown directive letter is skipped and
            // takes no argument.
            switch (format[index])
            {
                case 'd':
                    painter.DrawFormatted("%d", unchecked((short)Int(arguments, ref nextArgument)));
                    drawX = unchecked((short)(drawX + glyphAdvance * 6));
                    break;
                case 'u':
                    painter.DrawFormatted("%u", unchecked((ushort)Int(arguments, ref nextArgument)));
                    drawX = unchecked((short)(drawX + glyphAdvance * 6));
                    break;
                case 'D':
                    painter.DrawFormatted("%D", Long(arguments, ref nextArgument));
                    drawX = unchecked((short)(drawX + glyphAdvance * 11));
                    break;
                case 'U':
                    painter.DrawFormatted("%U", unchecked((uint)Long(arguments, ref nextArgument)));
                    drawX = unchecked((short)(drawX + glyphAdvance * 11));
                    break;
                case 'c':
                    painter.DrawGlyph(unchecked((sbyte)Int(arguments, ref nextArgument)));
                    drawX = unchecked((short)(drawX + glyphAdvance));
                    break;
                case 's':
                    string value = Text(arguments, ref nextArgument);
                    for (int characterIndex = 0; characterIndex < value.Length; characterIndex++)
                    {
                        char character = value[characterIndex];
                        painter.DrawGlyph(Glyph(character));
                        drawX = unchecked((short)(drawX + glyphAdvance));
                    }
                    break;
                case 'C':
                    short foregroundColor = unchecked((short)Int(arguments, ref nextArgument));
                    short backgroundColor = unchecked((short)Int(arguments, ref nextArgument));
                    painter.RemapFontColor(foregroundColor, backgroundColor);
                    break;
                case 'H':
                    painter.DrawFormatted("%H", unchecked((short)Int(arguments, ref nextArgument)));
                    drawX = unchecked((short)(drawX + glyphAdvance * 2));
                    break;
                case 'V':
                    painter.DrawFormatted("%V", unchecked((short)Int(arguments, ref nextArgument)));
                    drawX = unchecked((short)(drawX + glyphAdvance * 2));
                    break;
                case 'P':
                    painter.DrawFormatted("%P", null);
                    break;
            }
        }

        // Example: with an advance of 8, "AB%d" starting at x 100 marks from 100 to 100 + 16 + 48
        // = 164.
        painter.MarkDirty(screenX, screenY, drawX, bottom);
        return 0;
    }

    /// <summary>
    /// Keeps the character's low byte and sign-extends it, so 0xE9 becomes -23.
    /// </summary>
    private static int Glyph(char character) => (sbyte)(byte)character;

    /// <summary>
    /// A null argument counts as 0. The value is cut to 16 bits unsigned, so -1 becomes 65535, and
    /// %d's short cast turns it back into -1.
    /// </summary>
    private static int Int(object?[] arguments, ref int next) =>
        unchecked((ushort)Convert.ToInt32(
            arguments[next++] ?? 0, CultureInfo.InvariantCulture));

    /// <summary>
    /// Converts through a 64-bit value and keeps only the low 32 bits.
    /// </summary>
    private static int Long(object?[] arguments, ref int next) =>
        unchecked((int)Convert.ToInt64(
            arguments[next++] ?? 0, CultureInfo.InvariantCulture));

    /// <summary>
    /// A null argument yields an empty string. A non-string argument throws an invalid cast.
    /// </summary>
    private static string Text(object?[] arguments, ref int next)
        => (string?)arguments[next++] ?? "";
}
