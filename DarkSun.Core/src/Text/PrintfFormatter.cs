/*
 * Formats byte strings printf-style. Plain integer arguments are read as 16-bit words, l reads
 * double words, and h truncates to 16 bits. The byte overload walks the format once, parsing
 * flags, width, precision and size into a Spec. WriteConversion then builds the digits in reverse
 * and flips them, and Pad adds spaces for the width; %n reports the bytes written so far through a
 * callback. The string overload wraps it, converting strings to Latin1 bytes and other values to
 * ints. Arguments are consumed in order, and running short throws FormatException.
 */
using System.Globalization;
using System.Text;

namespace DarkSun.Core.Text;

/// <summary>
/// A bit-exact printf for the conversions the Real Mode C++ runtime preserved from the original binary.
/// <c>%p</c> writes eight hexadecimal digits.
/// </summary>
public static class PrintfFormatter
{
    // Digits for capital X and p, and for lower case x.
    private const string UpperDigits = "0123456789ABCDEF";
    private const string LowerDigits = "0123456789abcdef";

    public static string Format(string format, params object?[] arguments)
    {
        ArgumentNullException.ThrowIfNull(format);
        ArgumentNullException.ThrowIfNull(arguments);
        var converted = new FormatArgument[arguments.Length];
        for (var i = 0; i < arguments.Length; i++)
        {
            converted[i] = arguments[i] switch
            {
                string text => FormatArgument.Text(Encoding.Latin1.GetBytes(text)),
                byte[] bytes => FormatArgument.Text(bytes),
                var value => FormatArgument.Word((int)Convert.ToInt64(value, CultureInfo.InvariantCulture)),
            };
        }

        return Encoding.Latin1.GetString(Format(Encoding.Latin1.GetBytes(format), converted));
    }

    public static byte[] Format(ReadOnlySpan<byte> format, params ReadOnlySpan<FormatArgument> arguments)
    {
        var output = new List<byte>();
        var next = 0;
        for (var position = 0; ; )
        {
            // CharAt reads bytes as signed, so a byte of 128 or above is non-zero and the (byte)
            // cast copies it back unchanged; only a NUL or the end of the format stops the loop.
            var ch = CharAt(format, position);
            if (ch == 0)
            {
                break;
            }

            if (ch != '%')
            {
                output.Add((byte)ch);
                position++;
                continue;
            }

            var spec = new Spec();
            // Flags may come in any order and may repeat.
            for (position++; ; position++)
            {
                ch = CharAt(format, position);
                if (ch == '-')
                {
                    spec.Left = true;
                    continue;
                }

                if (ch == '+')
                {
                    spec.Plus = true;
                    continue;
                }

                if (ch == ' ')
                {
                    spec.Sign = ' ';
                    continue;
                }

                if (ch == '#')
                {
                    spec.Alternate = true;
                    continue;
                }

                if (ch == '0')
                {
                    spec.ZeroPad = true;
                    continue;
                }

                break;
            }

            if (ch == '*')
            {
                // A negative * width means left justification with its magnitude, e.g. -6 gives a
                // six-wide left-justified field.
                spec.Width = unchecked((short)Take(arguments, ref next).AsWord());
                if (spec.Width < 0)
                {
                    spec.Left = true;
                    spec.Width = unchecked((short)-spec.Width);
                }

                position++;
                ch = CharAt(format, position);
            }
            else
            {
                while (ch is >= '0' and <= '9')
                {
                    // Width is a short, so very long digit runs wrap.
                    spec.Width = unchecked((short)(spec.Width * 10 + ch - '0'));
                    position++;
                    ch = CharAt(format, position);
                }
            }

            if (ch == '.')
            {
                position++;
                ch = CharAt(format, position);
                if (ch == '*')
                {
                    spec.Precision = unchecked((short)Take(arguments, ref next).AsWord());
                    position++;
                    ch = CharAt(format, position);
                }
                else
                {
                    while (ch is >= '0' and <= '9')
                    {
                        spec.Precision = unchecked((short)(spec.Precision * 10 + ch - '0'));
                        position++;
                        ch = CharAt(format, position);
                    }
                }

                // A . with no digits gives precision 0; a negative * precision leaves HasPrecision
                // false, so the conversion behaves as if no precision was given.
                if (spec.Precision >= 0)
                {
                    spec.HasPrecision = true;
                }
            }

            if (spec.Left)
            {
                // Left justification overrides zero padding.
                spec.ZeroPad = false;
            }

            var literal = false;
            for (; ; )
            {
                if (ch == 'h')
                {
                    spec.Short = true;
                    position++;
                    ch = CharAt(format, position);
                }
                else if (ch == 'l')
                {
                    spec.Long = true;
                    position++;
                    ch = CharAt(format, position);
                }
                else if (ch is 'F' or 'L')
                {
                    spec.Far = true;
                    position++;
                    ch = CharAt(format, position);
                }
                else if (ch is 'X' or 'c' or 'd' or 'i' or 'n' or 'o' or 'p' or 's' or 'u' or 'x')
                {
                    break;
                }
                else if (ch == '%')
                {
                    // A percent sign after any flags or width prints one %, so %5% writes a single
                    // % with no padding.
                    output.Add((byte)ch);
                    position++;
                    literal = true;
                    break;
                }
                else
                {
                    // An unknown conversion letter, or the end of the format after %, stops
                    // formatting: the output so far is returned and the rest of the format is
                    // dropped, e.g. a%qb gives a.
                    return [.. output];
                }
            }

            if (literal)
            {
                continue;
            }

            if (ch == 'n')
            {
                // %n stores the count of bytes written so far.
                var counter = Take(arguments, ref next).AsCounter();
                // The count is truncated to 16 bits; l passes a size of 4, and otherwise the size
                // is 2.
                var written = unchecked((short)output.Count);
                if (spec.Short)
                {
                    counter(written, 2);
                }
                else if (spec.Long)
                {
                    counter(written, 4);
                }
                else
                {
                    counter(written, 2);
                }
            }
            else
            {
                WriteConversion(output, spec, ch, arguments, ref next);
            }

            // Steps past the conversion letter.
            position++;
        }

        return [.. output];
    }

    private static void WriteConversion(List<byte> output, Spec spec, int ch, ReadOnlySpan<FormatArgument> arguments, ref int next)
    {
        // Digits are built least significant first and reversed at the end; count is the field's
        // length before width padding.
        var reversed = new List<byte>();
        var count = 0;
        byte[]? text = null;
        switch (ch)
        {
            case 'd' or 'i':
            {
                // Without l, the word is sign-extended from 16 bits, e.g. 0xFFFF reads as -1.
                var raw = spec.Long ? Take(arguments, ref next).AsDoubleWord() : (uint)(short)Take(arguments, ref next).AsWord();
                var value = (int)raw;
                if (spec.Short)
                {
                    value = (short)value;
                }

                uint magnitude;
                if (value < 0)
                {
                    // Negating into uint range keeps int.MinValue exact, as 2147483648.
                    magnitude = unchecked((uint)-value);
                    spec.Sign = '-';
                }
                else
                {
                    magnitude = unchecked((uint)value);
                    if (spec.Plus)
                    {
                        spec.Sign = '+';
                    }
                }

                // A sign, whether '-', '+' or the space flag, takes one column from zero padding.
                // Example: %05d of -42 builds 0042, appends -, and after reversal gives -0042,
                // five bytes with no spaces.
                DecimalDigits(reversed, ref count, spec, magnitude, spec.Sign != 0);
                if (spec.Sign != 0)
                {
                    reversed.Add((byte)spec.Sign);
                    count++;
                }

                break;
            }
            case 'u':
            {
                var value = Unsigned(spec, arguments, ref next);
                // The space and plus flags do not apply to unsigned output.
                spec.Sign = 0;
                DecimalDigits(reversed, ref count, spec, value, false);
                break;
            }
            case 'o':
            {
                var magnitude = Unsigned(spec, arguments, ref next);
                // Zero padding without a precision fills the width with leading zeros.
                if (!spec.HasPrecision)
                {
                    if (spec.ZeroPad)
                    {
                        spec.Precision = spec.Width;
                    }

                    if (spec.Precision < 1)
                    {
                        spec.Precision = 1;
                    }
                }

                while (magnitude != 0)
                {
                    reversed.Add((byte)('0' + (magnitude & 7)));
                    count++;
                    magnitude >>= 3;
                }

                // # adds a leading 0 only when the top digit is not already 0; a zero value still
                // prints a single 0 through precision 1.
                if (spec.Alternate && count != 0 && reversed[^1] != '0')
                {
                    reversed.Add((byte)'0');
                    count++;
                }

                while (count < spec.Precision)
                {
                    reversed.Add((byte)'0');
                    count++;
                }

                break;
            }
            case 'x' or 'X' or 'p':
            {
                if (ch == 'p')
                {
                    spec.Long = true;
                    spec.HasPrecision = true;
                    spec.Precision = 8;
                }

                var digits = ch == 'x' ? LowerDigits : UpperDigits;
                var magnitude = Unsigned(spec, arguments, ref next);
                if (!spec.HasPrecision)
                {
                    if (spec.ZeroPad)
                    {
                        spec.Precision = spec.Width;
                        if (spec.Alternate)
                        {
                            // Two columns are left for the prefix. Example: %#06x of 255 gives
                            // precision 4 and digits 00ff, then 0x, for 0x00ff.
                            spec.Precision -= 2;
                        }
                    }

                    if (spec.Precision < 1)
                    {
                        spec.Precision = 1;
                    }
                }

                while (magnitude != 0)
                {
                    reversed.Add((byte)digits[(int)magnitude & 15]);
                    count++;
                    magnitude >>= 4;
                }

                while (count < spec.Precision)
                {
                    reversed.Add((byte)'0');
                    count++;
                }

                // Unlike the octal case, the prefix is added even for a zero value, e.g. %#x of 0
                // gives 0x0.
                if (spec.Alternate)
                {
                    reversed.Add((byte)ch);
                    reversed.Add((byte)'0');
                    count += 2;
                }

                break;
            }
            case 'c':
                // Only the low byte is written; a zero byte prints nothing because Pad stops at
                // NUL, but it still counts as one column for the width.
                reversed.Add(unchecked((byte)Take(arguments, ref next).AsWord()));
                count = 1;
                break;
            case 's':
            {
                var source = Take(arguments, ref next).AsText();
                var skip = 0;
                if (spec.Alternate)
                {
                    // With '#', the first byte of the text is its length.
                    count = source.Length == 0 ? 0 : source[0];
                    // count may exceed the bytes actually present; Pad copies what exists but
                    // computes width padding from count.
                    skip = 1;
                    if (spec.HasPrecision && count > spec.Precision)
                    {
                        count = spec.Precision;
                    }
                }
                else if (!spec.HasPrecision)
                {
                    // Without a precision, the text runs to its first NUL or the array's end.
                    count = LengthOf(source, int.MaxValue);
                }
                else
                {
                    count = LengthOf(source, spec.Precision);
                }

                text = Rest(source, skip);
                break;
            }
            default:
                // Unreachable: the caller handles 'n', and every other accepted letter has a case.
                throw new InvalidOperationException("Only the conversion letters the format loop accepts reach here.");
        }

        if (text is null)
        {
            reversed.Reverse();
            text = [.. reversed];
        }

        Pad(output, spec, ch, count, text);
    }

    private static uint Unsigned(Spec spec, ReadOnlySpan<FormatArgument> arguments, ref int next)
    {
        var value = spec.Long ? Take(arguments, ref next).AsDoubleWord() : (uint)Take(arguments, ref next).AsWord();
        // h keeps only the low 16 bits.
        return spec.Short ? (ushort)value : value;
    }

    private static void DecimalDigits(List<byte> reversed, ref int count, Spec spec, uint magnitude, bool signed)
    {
        if (!spec.HasPrecision)
        {
            if (spec.ZeroPad)
            {
                // Zero padding with no precision turns the width into a minimum digit count, one
                // less when a sign will be added.
                spec.Precision = spec.Width;
                if (signed)
                {
                    spec.Precision--;
                }
            }

            // Precision 1 makes zero print as 0; an explicit precision 0 prints zero as no digits,
            // so %.0d of 0 is empty.
            if (spec.Precision < 1)
            {
                spec.Precision = 1;
            }
        }

        while (magnitude != 0)
        {
            reversed.Add((byte)('0' + magnitude % 10));
            count++;
            magnitude /= 10;
        }

        while (count < spec.Precision)
        {
            reversed.Add((byte)'0');
            count++;
        }
    }

    private static void Pad(List<byte> output, Spec spec, int ch, int count, byte[] text)
    {
        var width = (int)spec.Width;
        // For right justification, spaces are added until the remaining width equals count, which
        // leaves the trailing loop nothing to do; for left justification width is untouched, and
        // the trailing loop pads instead.
        if (count < width && !spec.Left)
        {
            do
            {
                output.Add((byte)' ');
                width--;
            }
            while (count < width);
        }

        var copied = 0;
        foreach (var glyph in text)
        {
            // Text ends at a NUL byte.
            if (glyph == 0 || copied == count)
            {
                break;
            }

            output.Add(glyph);
            copied++;
        }

        while (count < width)
        {
            output.Add((byte)' ');
            count++;
        }
    }

    private static byte[] Rest(byte[] text, int start)
    {
        return start < text.Length ? text[start..] : [];
    }

    private static int LengthOf(byte[] text, int limit)
    {
        var length = 0;
        while (length < limit && length < text.Length && text[length] != 0)
        {
            length++;
        }

        return length;
    }

    private static FormatArgument Take(ReadOnlySpan<FormatArgument> arguments, ref int next)
    {
        if (next >= arguments.Length)
        {
            throw new FormatException("The format reads more arguments than were passed.");
        }

        return arguments[next++];
    }

    private static int CharAt(ReadOnlySpan<byte> format, int position)
    {
        // Reading past the end gives 0, the same as a NUL terminator.
        return position < format.Length ? (sbyte)format[position] : 0;
    }

    /// <summary>
    /// A class rather than a struct, so helpers such as DecimalDigits that set Precision change the
    /// caller's instance; a new Spec is made for each conversion.
    /// </summary>
    private sealed class Spec
    {
        public bool Left;
        public bool Plus;
        public bool Alternate;
        public bool ZeroPad;
        public bool HasPrecision;
        public bool Short;
        public bool Long;
        public bool Far;
        public int Sign;
        public short Width;
        public short Precision;
    }
}
