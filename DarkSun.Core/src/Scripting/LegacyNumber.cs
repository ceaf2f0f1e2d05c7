namespace DarkSun.Core.Scripting;

/// <summary>
/// Number parsing as the original engine did it: leading blanks skipped, an optional sign,
/// then digits up to the first non-digit. Anything unreadable counts as zero.
/// </summary>
public static class LegacyNumber
{
    /// <summary>
    /// For example, " -12ab" gives -12, "+7" gives 7, and "-", "x" or an empty span give 0.
    /// </summary>
    public static int ParseLong(ReadOnlySpan<byte> text)
    {
        var at = 0;
        while (at < text.Length && IsBlank(text[at]))
        {
            at++;
        }

        var negative = at < text.Length && text[at] == (byte)'-';
        if (at < text.Length && text[at] is (byte)'+' or (byte)'-')
        {
            at++;
        }

        // Digits accumulate unsigned and wrap past 32 bits, and the cast reinterprets the bits, so
        // "2147483648" gives int.MinValue.
        uint value = 0;
        while (at < text.Length && text[at] is >= (byte)'0' and <= (byte)'9')
        {
            value = value * 10u + (uint)(text[at] - '0');
            at++;
        }

        return negative ? 0 - (int)value : (int)value;
    }

    /// <summary>
    /// Tab, line feed, vertical tab, form feed, carriage return and space.
    /// </summary>
    private static bool IsBlank(byte value) => value is >= 9 and <= 13 or 32;
}
