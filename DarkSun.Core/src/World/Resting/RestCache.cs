using DarkSun.Core.World.Combat;

namespace DarkSun.Core.World.Resting;

/// <summary>
/// The two healing counters both Rest routines use, kept in script memory:
/// for each of five slots, thirty bytes apart, nine per-level counts of kind 1
/// after <c>0x4b08</c> and of kind 2 after <c>0x4b11</c>.
///
/// Rebuild leaves the counts alone when no AI tables are loaded.
/// </summary>
public sealed class RestCache
{
    /// <summary>Slots 0 to 4.</summary>
    public const int Slots = 5;
    public const int Stride = 30;
    public const int Levels = 9;
    const int FirstKindAt = 0x4b08;
    const int SecondKindAt = 0x4b11;

    public RestCache(GameWorld world) => _world = world;
    GameWorld _world;

    /// <summary>Reads a count back, as the two routines do between rests.</summary>
    public byte Counter(int kind, int slot, int level)
        => _world.ItemUse.MemoryByte(Address(kind, slot, level));

    /// <summary>Writes one count.</summary>
    public void SetCounter(int kind, int slot, int level, byte value)
        => _world.ItemUse.SetMemoryByte(Address(kind, slot, level), value);

    static int Address(int kind, int slot, int level)
    {
        // Kind must be 1 or 2, slot 0 to 4, and level 1 to 9. Anything else throws.
        if (kind != 1 && kind != 2 || (uint)slot >= Slots || level is < 1 or > Levels)
            throw new ArgumentOutOfRangeException(nameof(kind), $"No counter for kind {kind}, slot {slot}, level {level}.");
        // Kind 2, slot 3, level 4 gives 0x4b11 + 90 + 4 = 0x4b6f. Kind 1 fills 0x4b09 to 0x4b11 in
        // each slot and kind 2 fills 0x4b12 to 0x4b1a, so the two never overlap.
        return (kind == 1 ? FirstKindAt : SecondKindAt) + slot * Stride + level;
    }

    /// <summary>
    /// Rebuilds the given slot's counts from the spell book, for each kind
    /// and level.
    /// </summary>
    public void Rebuild(int slot)
    {
        // The slot number is also passed as the actor to Count. Party actors outside 0 to 4, or
        // empty AI tables, leave the counts as they were.
        if ((short)slot is > 4 or < 0 || _world.CombatAi.Tables == AiTables.Empty) return;
        for (int level = 1; level <= Levels; level++)
        {
            // A count is stored as a byte, so values above 255 wrap.
            SetCounter(1, slot, level, (byte)Count(slot, 1, level));
            SetCounter(2, slot, level, (byte)Count(slot, 2, level));
        }
    }

    /// <summary>
    /// Slots of the given kind at the level currently in the actor's spell
    /// book.
    /// </summary>
    public int Count(int actor, int kind, int level)
        => _world.CombatAi.Book.SpellSlots(actor, kind, level);
}
