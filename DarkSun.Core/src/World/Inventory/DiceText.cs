using System;
using DarkSun.Core.Text;

namespace DarkSun.Core.World.Inventory;

/// <summary>The line for a hand attack: dice times blows, with the odd blow counted apart,
/// scaled on a two-blow base so a rate below one per round still prints whole dice.</summary>
public static class DiceText
{
    private const int WithBlowsAndBonus = 7494;
    private const int WithBlows = 7511;
    private const int WithBonus = 7499;
    private const int Plain = 7516;
    private const int HalfBlow = 7508;
    private const int WholeBlow = 6793;

    public static string Format(PartsData data, int blows, int dice, int sides, int bonus)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Both values are cut to 16 bits and sign-extended, so 65535 becomes -1.
        blows = unchecked((short)blows);
        bonus = unchecked((short)bonus);
        // Blows count in halves. For example, 5 prints 2 with the half-blow text and 4 prints 2
        // with the whole-blow text. Two or fewer prints dice only.
        if (blows > 2)
        {
            string blow = data.Text((blows & 1) != 0 ? HalfBlow : WholeBlow);
            return bonus == 0
                ? PrintfFormatter.Format(data.Text(WithBlows), new object[] { blows >> 1, blow, dice, sides })
                : PrintfFormatter.Format(data.Text(WithBlowsAndBonus), new object[] { blows >> 1, blow, dice, sides, bonus });
        }

        return bonus == 0
            ? PrintfFormatter.Format(data.Text(Plain), new object[] { dice, sides })
            : PrintfFormatter.Format(data.Text(WithBonus), new object[] { dice, sides, bonus });
    }
}
