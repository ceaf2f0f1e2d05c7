using System.Buffers.Binary;

namespace DarkSun.Core.World.Combat;

/// <summary>
/// Checks whether a walking actor has arrived at its destination, and in
/// combat attacks the target it walked up to.
/// </summary>
public sealed class CombatArrival(GameWorld world, Action<int, int, int> attack)
{
    /// <summary>
    /// Order kinds, as read from the order table.
    /// </summary>
    private const int GoTo = 15;
    private const int WalkUpTo = 19;
    private const byte NoDirection = 255;

    /// <summary>Checks the destination after an order's move step.</summary>
    public void Check(int actor)
    {
        OrderTable orders = world.Orders;
        short kind = orders.Kind(actor);
        if (kind == GoTo)
        {
            (ushort x, ushort y) = world.Actors.CachedPosition(actor);
            // The destination's column is the order target and its row is the word at offset 2,
            // both in cells.
            short cell = BinaryPrimitives.ReadInt16LittleEndian(orders.Record(actor).Slice(2));
            if (orders.Target(actor) == x >> 4 && cell == y >> 4)
            {
                // Arrival only stops the path direction; the GoTo order itself stays set.
                world.Paths.SetDirection(actor, NoDirection);
            }
            return;
        }

        if (kind != WalkUpTo)
        {
            return;
        }

        short target = orders.Target(actor);
        // More than one cell away, the actor keeps walking its path.
        if (world.PathService.FootprintDistance(actor, target) > 1)
        {
            world.PathService.Run(actor, true);
            return;
        }

        // The order is cleared before the attack so arrival does not fire again. Outside combat
        // the walk just ends.
        orders.SetKind(actor, 0);
        world.Paths.SetDirection(actor, NoDirection);
        if (world.Registers.InCombat)
        {
            // Distance 1 makes this a melee attack.
            attack(actor, target, 1);
        }
    }
}
