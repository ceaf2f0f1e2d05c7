using DarkSun.Core.Scripting;
using DarkSun.Core.World.Combat;

namespace DarkSun.Core.World;

/// <summary>
/// The lists of psionic powers an owner can start, filtered by level and
/// kind, and of those among them that cure a set of conditions.
/// </summary>
public sealed class PsionicLists
{
    private readonly GameWorld _world;

    /// <summary>The most powers listed when a level is asked for.</summary>
    public const int LevelLimit = 14;

    /// <summary>The most powers listed when any level is asked for.</summary>
    public const int FullLimit = 0x2A;

    public const int AnyLevel = 0xFF;

    /// <summary>The number of psionic powers.</summary>
    public const int Powers = 34;

    /// <summary>Byte three of a psionic power's record: its kinds then its level.</summary>
    private const int GroupByte = 3;

    private const int LevelMask = 0x3F;
    private const int SecondKind = 0x40;
    private const int ThirdKind = 0x80;

    /// <summary>Added to a psionic power's index to number it among the powers.</summary>
    private const int FirstPower = 0x8A;

    public PsionicLists(GameWorld world)
        => _world = world ?? throw new ArgumentNullException(nameof(world));

    /// <summary>
    /// The startable powers of the asked level and kinds, capped at the limit
    /// when written to the output.
    /// </summary>
    public int Startable(int owner, int level, int kinds, Span<short> output, bool hasOutput = true)
    {
        // Only the low byte of level counts, so -1 also means any level, with a limit of 42,
        // otherwise 14.
        int limit = (byte)level == AnyLevel ? FullLimit : LevelLimit;
        int found = 0;

        for (int power = 0; power < Powers; power++)
        {
            if (!_world.Psionics.CanStart(owner, power))
                continue;

            // Without a power table the byte is 0, so level 0 and kind 2.
            byte record = _world.PowerTable?.PsionicRecordByte(power, GroupByte) ?? 0;
            if ((byte)level != AnyLevel && (record & LevelMask) != (byte)level)
                continue;

            // Bit 6 gives kind 4, otherwise kind 2, and bit 7 adds 1. For example, record 0xC5 is
            // level 5, kind 5.
            int kind = ((record & SecondKind) != 0 ? 4 : 2)
                | ((record & ThirdKind) != 0 ? 1 : 0);
            if (((byte)kinds & kind) == 0)
                continue;

            if (hasOutput)
            {
                // On reaching the limit this returns at once, even if more powers would match.
                // Without output, nothing is capped.
                if (limit <= found)
                    return limit;
                output[found] = (short)power;
            }
            found++;
        }

        return (byte)found;
    }

    /// <summary>Of the startable psionics, collecting those that cure the conditions.</summary>
    public int CuringPowers(int owner, int level, int kinds, Span<short> output,
        ReadOnlySpan<byte> conditions)
    {
        // 34 slots hold every power, since Startable lists at most that many.
        Span<short> startable = stackalloc short[Powers];
        int count = (sbyte)Startable(owner, level, kinds, startable);
        int found = 0;
        for (int i = 0; i < count; i++)
        {
            // Psionic power 3 is numbered 141 among the powers.
            if (_world.PowerLists.Cures(startable[i] + FirstPower, conditions))
                output[found++] = startable[i];
        }
        return (sbyte)found;
    }
}
