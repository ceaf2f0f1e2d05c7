namespace DarkSun.Core.World;

/// <summary>Dice over a 0..32767 random source such as <see cref="BorlandRandom.Next"/>.</summary>
public static class Dice
{
    /// <summary>One draw scaled to 0..<paramref name="range"/>-1: a draw of 16384 with range 20 gives 10.</summary>
    public static int Scaled(Func<int> next, int range) => (int)((long)next() * range / 32768);

    /// <summary>
    /// <paramref name="count"/> dice of <paramref name="sides"/> sides, each 1..sides, plus
    /// <paramref name="bonus"/>; no dice roll only the bonus.
    /// </summary>
    public static int Roll(Func<int> next, int count, int sides, int bonus = 0)
    {
        int total = bonus;
        for (int i = 0; i < count; i++)
        {
            total += Scaled(next, sides) + 1;
        }

        return total;
    }
}
