using DarkSun.Core.World.Powers;

namespace DarkSun.Core.World.Time;

/// <summary>
/// FUN_1ea7_019a: the target applies a power to itself. Pending deaths are
/// flushed unless the target is still standing afterwards.
/// </summary>
public static class PeriodicSelfApplication
{
    private const short Distance = 8;
    /// <summary>The recovered direct-cast/non-missile marker.</summary>
    private const byte DirectCastMarker = 99;

    public static void Apply(GameWorld world, short target, short descriptor, byte level, byte sourceAllegiance)
    {
        ArgumentNullException.ThrowIfNull(world);
        // RollDamage gives back two values: the rolled amount goes into the hit record, and the
        // damage is passed by reference, so ApplyToTarget may change it.
        ushort damage = world.Powers.RollDamage(descriptor, level, out ushort rolled);
        ushort mask = world.Powers.Descriptor(descriptor).DamageMask;
        var hit = new PowerHit(target, target, descriptor, mask, rolled, 0, 0,
            Distance, DirectCastMarker, level, sourceAllegiance, false);
        world.Powers.ApplyToTarget(in hit, ref damage);
        // Byte 28 holds the combatant's status. Pending deaths are flushed whenever the target is
        // not at status 1 after the power lands.
        if (world.CombatRecords.CombatantOf(target)[28] != 1)
            world.Deaths.Flush();
    }
}
