/*
 * Walks handles 5 through 319 in the object table and counts those whose kind is Combatant,
 * reading each one's faction as a signed byte from the combatant pool at its index times the pool
 * stride.
 */
using DarkSun.Core.Objects;

namespace DarkSun.Core.World;

/// <summary>
/// Counts the combatant entries whose faction byte shares a bit with a mask;
/// a zero mask counts every combatant.
/// </summary>
public static class CombatantCensus
{
    private const int FirstHandle = 5;
    private const int EndHandle = 320;
    private const int FactionOffset = 29;

    public static int Count(ObjectStore objects, int mask)
    {
        ArgumentNullException.ThrowIfNull(objects);

        byte[]? pool = objects.Pool(ObjectKind.Combatant);
        int stride = objects.Layout.Stride(ObjectKind.Combatant);
        int count = 0;

        for (int handle = FirstHandle; handle < EndHandle; handle++)
        {
            (ObjectKind kind, int index) = objects.Entry(handle);
            if (kind != ObjectKind.Combatant)
            {
                continue;
            }

            // Only the low 16 bits of the mask count, so a mask of 0x10000 counts every combatant.
            if ((short)mask == 0)
            {
                count++;
                continue;
            }

            int offset = (ushort)(index * stride) + FactionOffset;
            // With no pool, or an offset past its end, the faction reads as 0 and never matches.
            int faction = pool != null && offset < pool.Length ? (sbyte)pool[offset] : 0;

            // The signed cast sign-extends the faction, so a byte of 0x80 becomes 0xFF80 and also
            // matches mask bits above bit 7.
            if (((short)mask & (short)faction) != 0)
            {
                count++;
            }
        }

        return count;
    }
}
