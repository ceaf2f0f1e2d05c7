namespace DarkSun.Core.World;

/// <summary>
/// Small routines over the effect list: rewriting one effect's countdown,
/// collecting the kinds an owner holds, applying an effect to a list of
/// handles and removing effects by parameter.
/// </summary>
public static class EffectListOperations
{
    /// <summary>The filter value that collects every kind, whatever its bit says.</summary>
    public const sbyte AnyKind = -1;

    /// <summary>The capacity of the output list.</summary>
    public const int MaxKinds = 74;

    /// <summary>
    /// Rewrites the countdown of the owner's effect with the given serial,
    /// when it is found.
    /// </summary>
    public static void SetCountdown(EffectTable table, short owner, byte serial, byte value)
    {
        ArgumentNullException.ThrowIfNull(table);

        // The found handle may belong to another owner or lie past Count. Both are checked before
        // writing.
        int handle = table.FindSerial(owner, serial);

        if (table.Owner(handle) == owner && handle < table.Count)
        {
            table.SetCountdown(handle, value);
        }
    }

    /// <summary>
    /// Collects the kinds of an owner's effects into the output, up to
    /// <see cref="MaxKinds"/>. A kind is kept when the filter is
    /// <see cref="AnyKind"/> or equals its resident bit (1 or 0), and its bit
    /// in the mask is set. Duplicates are kept. Returns the count written.
    /// </summary>
    public static int CollectKinds(
        EffectTable table,
        EffectKindFlags flags,
        short owner,
        sbyte filter,
        ReadOnlySpan<byte> mask,
        Span<byte> output)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(flags);

        int count = 0;

        // The owner's effects are walked as one run from LowerBound. The walk stops at another
        // owner's entry or at Count.
        for (int handle = table.LowerBound(owner); table.Owner(handle) == owner && handle < table.Count; handle++)
        {
            sbyte kind = (sbyte)table.Kind(handle);

            // Filter 1 keeps resident kinds and 0 keeps the others. Any other value except AnyKind
            // keeps nothing.
            if (filter != AnyKind && (flags.Has(kind) ? 1 : 0) != filter)
            {
                continue;
            }

            int offset = kind / 8;

            if ((uint)offset >= mask.Length || (mask[offset] & (1 << (kind & 7))) == 0)
            {
                continue;
            }

            // Past 74 matches, further kinds are still tested but dropped, and the count stays at
            // 74.
            if (count < MaxKinds)
            {
                output[count++] = table.Kind(handle);
            }
        }

        return count;
    }

    /// <summary>
    /// Applies the same effect, through the checked application, to each of
    /// the first <paramref name="count"/> handles in turn.
    /// </summary>
    public static void ApplyToList(
        ActorEffects effects,
        ReadOnlySpan<short> handles,
        sbyte count,
        short source,
        short parameter,
        sbyte kind,
        int duration,
        byte auxiliary)
    {
        ArgumentNullException.ThrowIfNull(effects);

        // A zero or negative count applies nothing. The handles span must hold at least count
        // entries.
        for (int entry = 0; count > entry; entry++)
        {
            effects.ApplyChecked(handles[entry], source, parameter, kind, duration, auxiliary);
        }
    }

    /// <summary>
    /// Removes every effect of an owner whose parameter matches; an entry
    /// that does not match, or could not be removed, is stepped over.
    /// </summary>
    public static void RemoveByParameter(ActorEffects effects, short owner, short parameter)
    {
        ArgumentNullException.ThrowIfNull(effects);

        EffectTable table = effects.Table;

        for (int handle = table.LowerBound(owner);
            table.Owner(handle) == owner && handle < table.Count;)
        {
            // After a successful removal the same position is read again. A miss or a failed
            // removal moves on, so the loop cannot stall.
            if (table.Parameter(handle) != parameter || !effects.RemoveSerial(owner, table.Serial(handle)))
            {
                handle++;
            }
        }
    }
}
