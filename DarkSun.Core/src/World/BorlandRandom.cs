namespace DarkSun.Core.World;

/// <summary>
/// The world's one random stream, the C runtime's <c>rand()</c>: a 32-bit linear congruential
/// seed whose bits 16-30 are the result, so every draw lies in 0..32767 and callers scale it by
/// <c>Next() * n / 32768</c>.
/// </summary>
public sealed class BorlandRandom
{
    private uint _seed = 1;

    /// <summary>Advances the seed and returns the next draw, 0 to 32767.</summary>
    public int Next()
    {
        _seed = unchecked(_seed * 22695477u + 1u);
        return (int)((_seed >> 16) & 0x7FFF);
    }
}
