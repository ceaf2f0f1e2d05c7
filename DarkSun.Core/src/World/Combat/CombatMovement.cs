using System;

namespace DarkSun.Core.World.Combat;

/// <summary>
/// Holds the combat movement components and the permission layer between them.
/// </summary>
public sealed class CombatMovement
{
    /// <summary>
    /// The attack hook the arrival reaches. It defaults to the world's attack and may be replaced
    /// after construction.
    /// </summary>
    public System.Action<int, int, int> Attack { get; set; }
    public CombatMovement(GameWorld world)
    {
        // Arrival is handed a lambda that reads Attack at call time, not the delegate itself, so a
        // hook assigned later still reaches arrivals.
        Attack = (attacker, target, distance) => world.Attacks.Attack(attacker, target, distance);
        Arrival = new CombatArrival(world, (attacker, target, distance) => Attack(attacker, target, distance));
        // The walker takes the Arrival built on the line above, so Arrival has to be created
        // first.
        Walker = new CombatWalk(world, Arrival);
        Step = new CombatAnimationStep(world);
        Permissions = new ActionPermissions(world);
        Start = new CombatStart(world);
    }
    /// <summary>
    /// What happens when a closing attacker reports arrived, and the timer that finishes its walk.
    /// </summary>
    public CombatArrival Arrival { get; }
    /// <summary>
    /// Taking a step, walking a charge or a path, and paying for the step made.
    /// </summary>
    public CombatWalk Walker { get; }
    /// <summary>
    /// Advancing a turn-based animation and walking it to the mover's next cell.
    /// </summary>
    public CombatAnimationStep Step { get; }
    /// <summary>
    /// The checks a move has to pass before it may take place.
    /// </summary>
    public ActionPermissions Permissions { get; }
    /// <summary>
    /// Gathering and seating the party when a fight begins, and dissolving it.
    /// </summary>
    public CombatStart Start { get; }
    /// <summary>
    /// Walks an actor one step where it faces, the port of <c>walk_where</c>.
    /// </summary>
    public int Walk(int actor)
    {
        return Walker.Walk(actor);
    }
    /// <summary>
    /// Deducts a step's move cost from the mover, the port of <c>spend_move</c>.
    /// </summary>
    public int SpendMoves(int handle, int direction)
    {
        return Walker.SpendMoves(handle, direction);
    }
}
