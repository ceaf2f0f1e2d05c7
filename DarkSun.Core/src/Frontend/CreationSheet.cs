namespace DarkSun.Core.Frontend;

using System.Globalization;

/// <summary>Text and bullet helpers of the character creation sheet.</summary>
public static class CreationSheet
{
    private const int TextLimit = 80;

    private const string Pad = " ";

    private const int Rows = 6;

    private const int RowHeight = 7;

    private const int BulletSize = 3;

    private const int ShadowInk = 31;

    /// <summary>The label without its last character, followed by the value;
    /// values 0..9 get a padding space. The text is kept below
    /// <see cref="TextLimit"/> characters.</summary>
    public static string Labelled(string label, int value)
    {
        ArgumentNullException.ThrowIfNull(label);
        var length = Math.Min(label.Length, TextLimit);
        // Labelled("Age:", 7) gives "Age 7" and Labelled("Age:", 12) gives "Age12". An empty label
        // gives just the value.
        var text = length > 0 ? label[..(length - 1)] : string.Empty;
        // Negative values become large as uint, so -3 gets no pad: "Age-3".
        if ((uint)value < 10u)
        {
            text = Append(text, Pad);
        }

        return Append(text, value.ToString(CultureInfo.InvariantCulture));
    }

    private static string Append(string text, string extra)
    {
        if (text.Length >= TextLimit)
        {
            return text;
        }

        // Results stop at 79 characters: text of length 78 plus "12" keeps only the "1".
        if (text.Length + extra.Length >= TextLimit)
        {
            return text + extra[..(TextLimit - text.Length - 1)];
        }

        return text + extra;
    }

    /// <summary>Fills one bullet per row in <paramref name="ink"/>, each with
    /// a shadow offset by <paramref name="shadow"/>.</summary>
    public static void Bullets(short x, short y, short shadow, short ink,
        Action<short, short, short, short, short> fill)
    {
        ArgumentNullException.ThrowIfNull(fill);
        for (var row = 0; row < Rows; row++)
        {
            // Rows are 7 apart: with y 50 the bullets start at 50, 57 and so on up to 85.
            var top = (short)(y + RowHeight * row);
            fill(x, top, (short)(x + BulletSize), (short)(top + BulletSize), ink);
            var shadowTop = (short)(y + shadow + RowHeight * row);
            // The shadow is filled after the bullet, so where the two overlap, ink 31 wins.
            fill((short)(x + shadow), shadowTop, (short)(x + shadow + BulletSize),
                (short)(shadowTop + BulletSize), ShadowInk);
        }
    }
}
