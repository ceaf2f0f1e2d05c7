using DarkSun.Core.Scripting;
using DarkSun.Core.World.Combat;

namespace DarkSun.Core.World;

/// <summary>
/// Which powers cure a condition: a power whose condition code is negative
/// and names a bit set in the conditions, powers 26 and 98 when any of the
/// first seventy-four condition bits is set apart from a few masked ones,
/// and power 105 when paralysis or slow is up.
/// </summary>
public sealed class PowerLists
{
    private GameWorld _world;

    private const int Cure26 = 0x1A;
    private const int Cure98 = 0x62;
    private const int Cure105 = 0x69;
    private const int CureAllBits = 74;

    public PowerLists(GameWorld world) => _world = world;

    public bool Cures(int power, ReadOnlySpan<byte> conditions)
    {
        // Power -1 has no descriptor and counts as code 0.
        int code = power == -1 ? 0 : _world.Powers.Descriptor(power).Condition;

        if (code < 0)
        {
            // For example, code -19 tests byte 2, bit 3. Codes beyond the span never match.
            int bit = -code;
            int byteIndex = bit / 8;
            if (byteIndex < conditions.Length && (conditions[byteIndex] & (1 << (bit & 7))) != 0)
                return true;
        }

        switch (power)
        {
            case Cure26:
            case Cure98:
                Span<byte> padded = stackalloc byte[10];
                // The copy keeps the caller's span unchanged. Fewer than ten condition bytes makes
                // the slice throw.
                conditions[..10].CopyTo(padded);
                // These masks ignore bits 4, 13, 19, 30, 32, 35, 49, 50 and 51.
                padded[0] &= 0xEF;
                padded[1] &= 0xDF;
                padded[2] &= 0xF7;
                padded[3] &= 0xBF;
                padded[4] &= 0xFE;
                padded[4] &= 0xF7;
                padded[6] &= 0xFD;
                padded[6] &= 0xFB;
                padded[6] &= 0xF7;
                // 74 bits end at bit 1 of byte 9, and its higher bits are ignored.
                for (int bit = 0; bit < CureAllBits; bit++)
                {
                    if ((padded[bit / 8] & (1 << (bit & 7))) != 0)
                        return true;
                }
                return false;
            case Cure105:
                return ActorConditions.Test(conditions, EffectKind.Paralyzed)
                    || ActorConditions.Test(conditions, EffectKind.Slowed);
            default:
                return false;
        }
    }

    /// <summary>
    /// Collects into <paramref name="output"/> those of the owner's castable
    /// spells of the given kinds and group that cure the conditions.
    /// </summary>
    public int CuringSpells(int owner, Span<short> output, int kinds, int group, ReadOnlySpan<byte> conditions)
    {
        Span<short> all = stackalloc short[138];
        int count = _world.SpellLists.Casting(owner, all, kinds, group);
        int found = 0;
        for (int i = 0; i < count; i++)
        {
            if (Cures(all[i], conditions))
                output[found++] = all[i];
        }
        return (sbyte)found;
    }
}
