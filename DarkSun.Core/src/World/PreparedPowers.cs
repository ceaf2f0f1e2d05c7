using DarkSun.Core.World.Combat;

namespace DarkSun.Core.World;

/// <summary>
/// The prepared powers' synchronization reset.
/// </summary>
public static class PreparedPowers
{
    /// <summary>
    /// The per-member slots in the power flag table.
    /// </summary>
    private const int Slots = 34;

    /// <summary>The synchronization mark's own bit in a flag byte.</summary>
    private const byte SyncMark = 0x02;

    /// <summary>
    /// Clears the synchronization mark in each of a member's slots that has a
    /// positive upkeep cost, leaving the other bits intact.
    /// </summary>
    public static void ClearSyncMarks(GameWorld world, int member)
    {
        ArgumentNullException.ThrowIfNull(world);

        // The shared flag table is changed in place.
        byte[] flags = world.CombatState.PowerFlags;
        AiTables tables = world.CombatAi.Tables;

        for (int slot = 0; slot < Slots; slot++)
        {
            // Slots with zero or negative upkeep keep their mark.
            if (tables.UpkeepCost(slot) <= 0)
                continue;

            // The table is flat: member 2, slot 5 is index 73.
            flags[member * Slots + slot] &= unchecked((byte)~SyncMark);
        }
    }
}
