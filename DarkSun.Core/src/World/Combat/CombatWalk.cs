using System.Buffers.Binary;
using DarkSun.Core.Objects;
using DarkSun.Core.Scripting;

namespace DarkSun.Core.World.Combat;

/// <summary>
/// The combat walker: the active combatant takes one cell of its path when the cell is free and
/// its moves pay for it (<c>walk_where</c>), and the step's cost comes off its moves
/// (<c>spend_move</c>). The animation the step starts is moved along by
/// <see cref="CombatAnimationStep"/>.
/// </summary>
public sealed class CombatWalk(GameWorld world, CombatArrival arrival)
{
    /// <summary>The walker's answer when nobody stepped.</summary>
    public const int NoStep = 8;

    // Bit 32 marks an actor in the middle of a step; bit 128 an actor that takes no commands.
    private const byte Stepping = 32, Excluded = 128;
    private const int FacingOffset = 56;
    // Moves are movement times ten, so a straight step costs 10. No diagonal cost is in the code;
    // the plainest value that keeps diagonals dearer than straight steps is one and a half.
    private const int StraightCost = 10, DiagonalCost = 15;

    /// <summary>Steps the actor one cell along its path; returns the direction 0-7, or <see cref="NoStep"/>.</summary>
    public int Walk(int actor)
    {
        ActorTable actors = world.Actors;
        ObjectStore objects = world.Objects;
        if ((uint)actor >= ActorTable.Capacity || actors.VisibleIndex(actor) < 0
            || objects.Entry(actor).Kind != ObjectKind.Combatant
            || (actors.Flags(actor) & (Stepping | Excluded)) != 0)
        {
            return NoStep;
        }

        // An actor that has reached its goal (or its foe) stops here.
        arrival.Check(actor);
        int direction = world.Paths.Direction(actor);
        if (direction > 7 || world.CombatState.Moves(world.CombatState.PoolIndex(actor)) < Cost(direction))
        {
            return NoStep;
        }

        (ushort positionX, ushort positionY) = actors.CachedPosition(actor);
        int x = positionX >> 4, y = positionY >> 4;
        int newX = x + NoncombatWalk.StepX[direction], newY = y + NoncombatWalk.StepY[direction];
        RouteBuilder builder = world.PathService.Builder;
        (int width, int height) = ActorFootprint.Of(objects, actor);
        builder.SetFootprint(width, height);
        // The actor's own footprint is lifted so the fit test does not collide with itself.
        world.Placer.ClearFootprint(actor, (x, y));
        bool fits = builder.Fit(newX, newY) != -1;
        world.Placer.SetFootprint(actor, fits ? (newX, newY) : (x, y));
        if (!fits)
        {
            // A blocked cell rebuilds the path for the next pass.
            world.PathService.Run(actor, true);
            return NoStep;
        }

        SpendMoves(actor, direction);
        Span<byte> combatant = world.CombatRecords.CombatantOf(actor);
        BinaryPrimitives.WriteInt16LittleEndian(combatant[FacingOffset..], (short)direction);
        actors.SetFlags(actor, (byte)(actors.Flags(actor) | Stepping));
        ActorAnimations animations = world.Engine.Animations;
        animations.Materialize(actor);
        short animation = actors.Animation(actor);
        if (animation >= 0)
        {
            AnimationCache cache = animations.Cache
                ?? throw new ScriptUnsupportedException("The animation cache is not attached to the actor animations.");
            animations.SetCommand(actor, (byte)cache.Selector(animation, NoncombatWalk.WalkEntry[direction]));
        }

        return direction;
    }

    /// <summary>Takes a step in <paramref name="direction"/> off the mover's moves; returns the moves left.</summary>
    public int SpendMoves(int handle, int direction)
    {
        CombatState state = world.CombatState;
        int pool = state.PoolIndex(handle);
        int left = Math.Max(state.Moves(pool) - Cost(direction), 0);
        state.SetMoves(pool, (short)left);
        return left;
    }

    private static int Cost(int direction) => (direction & 1) != 0 ? DiagonalCost : StraightCost;
}
