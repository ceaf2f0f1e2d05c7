/*
 * Runs one walk step for each actor in the order table. Run first calls the update pass, then
 * follows the table's linked slots from Head until a link reads -1 or the running callback turns
 * false. Slots of kinds 1, 10, 11, 13, 15, 18 and 19 go to Walk, and the rest go to Idle. Walk
 * tests the next path tile, asks the path service for a new route when it is blocked, and moves
 * the footprint only if the animation command's offsets match that step. It returns NoDirection
 * unless the active actor moved.
 */
using System.Buffers.Binary;
using DarkSun.Core.Objects;
using DarkSun.Core.Scripting;

namespace DarkSun.Core.World;

/// <summary>
/// Sim_RunNonCombatActors (ovr111:EBA5): the one-step walk for every actor that
/// is not under combat control, run once per game cycle. Each pass walks the
/// order-table items and steps the walking actors.
/// </summary>
public sealed class NoncombatWalk
{
    private GameWorld world;
    private ActorUpdatePass updates;
    private Func<bool> running;
    private Func<short> activeActor;

    /// <summary>unk_28BB2 of the host is this special direction.</summary>
    public const int NoDirection = 8;

    /// <summary>unk_25AF4.</summary>
    private const int Tries = 2;

    /// <summary>The walk step is the command's dx and dy.</summary>
    private const int PixelsPerStep = 4;

    /// <summary>
    /// Direction 0 steps up (y - 1), 2 steps right, 4 steps down and 6 steps left; the odd
    /// directions are the diagonals between them.
    /// </summary>
    internal static readonly sbyte[] StepX = [0, 1, 1, 1, 0, -1, -1, -1];
    internal static readonly sbyte[] StepY = [-1, -1, 0, 1, 1, 1, 0, -1];
    /// <summary>
    /// Entry numbers for each direction, passed to AnimationCache.Selector. Several idle directions
    /// share an entry: directions 1, 2 and 3 all use 8.
    /// </summary>
    internal static readonly byte[] WalkEntry = [1, 7, 9, 15, 17, 23, 25, 31];
    internal static readonly byte[] IdleEntry = [0, 8, 8, 8, 16, 24, 24, 24];

    public NoncombatWalk(GameWorld world, ActorUpdatePass pass, Func<bool> running,
        Func<short> activeActor)
    {
        this.world = world;
        updates = pass;
        this.running = running;
        this.activeActor = activeActor;
    }

    /// <summary>The host leaves the walk with the updated direction.</summary>
    public int Run()
    {
        updates.Run(9999);                                  // sub_35E6E
        int direction = NoDirection;
        OrderTable orders = world.Orders;
        int slot = orders.Head;
        while (slot != -1)
        {
            if (!running())
            {
                break;
            }
            switch (orders.Kind(slot))
            {
                case 1: case 10: case 11: case 13: case 15: case 18: case 19:
                    Walk(slot, ref direction);
                    break;
                default:
                    Idle(slot);
                    break;
            }
            // Next is read as a signed byte, so a stored 255 becomes -1 and ends the walk.
            slot = (sbyte)orders.Next(slot);
        }
        return direction;
    }

    /// <summary>Sim_MoveNPCOneStep_Walk.</summary>
    private void Walk(int slot, ref int direction)
    {
        ActorTable actors = world.Actors;
        ObjectStore objects = world.Objects;
        PathTable paths = world.Paths;
        ActorAnimations animations = world.Engine.Animations;
        // Mask 160 tests bits 32 and 128. A path direction of 0xFF means there is no step to take.
        if (actors.VisibleIndex(slot) <= -1
            || objects.Entry(slot).Kind != ObjectKind.Combatant
            || (actors.Flags(slot) & 160) != 0
            || paths.Direction(slot) == 0xFF)
        {
            return;
        }
        animations.Materialize(slot);                       // sub_37532

        RouteBuilder builder = world.PathService.Builder;
        (int width, int height) = ActorFootprint.Of(objects, slot);     // sub_2FA16
        builder.SetFootprint(width, height);

        (ushort positionX, ushort positionY) = actors.CachedPosition(slot);     // dseg_3c30
        // Cached positions are 16 units per tile, so a position of 565 becomes tile 35.
        int x = positionX >> 4;
        int y = positionY >> 4;
        bool blocked = true;
        int tries = 0;
        while (blocked && tries < Tries)
        {
            // The actor's own marks come off before the fit test and go back on after it, so the
            // actor is never tested against itself.
            if (slot < 4)
            {
                PartyMarks(world, clear: true);            // set_party_attribs
            }
            else
            {
                world.Placer.ClearFootprint(slot, (x, y));
            }
            byte step = paths.Direction(slot);
            // Any other direction outside 0 to 7 falls back to 0, as the step below does.
            int stepIndex = (sbyte)step < 0 || (sbyte)step > 7 ? 0 : (sbyte)step;
            // The test only fails when a step exists and Fit returns -1. The route is then
            // rebuilt, and the loop retests the new direction.
            blocked = step != 0xFF && builder.Fit(x + StepX[stepIndex], y + StepY[stepIndex]) == -1; // sub_37019
            if (blocked)
            {
                world.PathService.Run(slot, true);                                      // sub_34005
            }
            if (slot < 4)
            {
                PartyMarks(world, clear: false);           // set_all_attribs
            }
            else
            {
                world.Placer.SetFootprint(slot, (x, y));
            }
            tries++;
        }
        // The walk goes on only when the first try fits. A second try, blocked or not, leaves
        // tries at 2 and returns here.
        if (tries == Tries || paths.Direction(slot) == 0xFF)
        {
            return;
        }

        sbyte walkDirection = (sbyte)paths.Direction(slot);
        if (walkDirection < 0 || walkDirection > 7)
        {
            walkDirection = 0;
        }
        AnimationCache cache = animations.Cache
            ?? throw new ScriptUnsupportedException("The animation cache is not attached to the actor animations.");
        short animationSlot = actors.Animation(slot);
        if (animationSlot < 0)
        {
            return;
        }
        int entry = WalkEntry[walkDirection];
        ushort selector = cache.Selector(animationSlot, entry);         // word_28B84
        byte[] script = Command(cache, animationSlot, selector);
        // Bytes 3 and 4 of the command are the signed per-frame dx and dy. Direction 3, for
        // example, needs 4 and 4. On a mismatch only flag 32 is set, and the actor stays where it
        // is.
        if ((sbyte)script[3] != StepX[walkDirection] * PixelsPerStep
            || (sbyte)script[4] != StepY[walkDirection] * PixelsPerStep)
        {
            actors.SetFlags(slot, (byte)(actors.Flags(slot) | 32)); // bMoveActors
            return;
        }

        // The object moves: the footprint is repainted and the combat facing is set.
        world.Placer.ClearFootprint(slot, (x, y));
        // The footprint is redrawn one tile over, and the direction is stored as the facing in the
        // combatant record.
        int newX = x + StepX[walkDirection];
        int newY = y + StepY[walkDirection];
        world.Placer.SetFootprint(slot, (newX, newY));
        SetCombatFacing(slot, walkDirection);               // sub_37E6A
        actors.SetFlags(slot, (byte)(actors.Flags(slot) | 32));
        animations.SetCommand(slot, (byte)selector);        // sub_32D40

        // Only the active actor's move changes the value returned from Run.
        if (activeActor() == slot)                          // word_2FC96
        {
            direction = (sbyte)paths.Direction(slot);       // word_2FC92
        }
    }

    /// <summary>Sim_MoveNPCOneStep_Idle.</summary>
    private void Idle(int slot)
    {
        ActorTable actors = world.Actors;
        // Idle skips actors with flag 32, the flag that Walk sets on every actor that passes its
        // checks.
        if (world.Objects.Entry(slot).Kind != ObjectKind.Combatant || actors.VisibleIndex(slot) <= -1
            || (actors.Flags(slot) & 32) != 0)
        {
            return;
        }
        // The facing is the word at offset 56 of the combatant record, the same one
        // SetCombatFacing writes. An out-of-range facing falls back to 0.
        short direction = CombatFacingOf(slot);
        if (direction < 0 || direction > 7)
        {
            direction = 0;
        }
        ActorAnimations animations = world.Engine.Animations;
        animations.Materialize(slot);
        AnimationCache cache = animations.Cache
            ?? throw new ScriptUnsupportedException("The animation cache is not attached to the actor animations.");
        short animationSlot = actors.Animation(slot);
        if (animationSlot < 0)
        {
            return;
        }
        ushort selector = cache.Selector(animationSlot, IdleEntry[direction]);
        // The command is rewritten only when it differs, so an idle actor keeps its current
        // command.
        if (actors.Command(slot) != selector)
        {
            animations.SetCommand(slot, (byte)selector);
        }
    }

    /// <summary>A slot's script command is 8 bytes at index*8.</summary>
    private static byte[] Command(AnimationCache cache, int slot, int index)
    {
        byte[]? file = cache.Commands(slot);
        var value = new byte[8];
        // A missing or short command file yields eight zero bytes. Since every direction has a
        // nonzero dx or dy, that never matches a step in Walk.
        if (file is not null && (index + 1) * 8 <= file.Length)
        {
            Array.Copy(file, index * 8, value, 0, 8);
        }
        return value;
    }

    /// <summary>set_party_attribs / set_all_attribs (BlockOnPartyMember, ovr131).</summary>
    internal static void PartyMarks(GameWorld world, bool clear)
    {
        (short x, short y)[] marks = world.Placer.PartyTiles;
        for (int slot = 0; slot < 4; slot++)
        {
            (ObjectKind kindResult, int record) = world.Objects.Entry(slot);
            ObjectKind kind = kindResult;
            // Only combatant party members without flag 128 take part. Clearing always removes
            // mark 96 at the member's stored tile, but setting adds it back only when word 0 of
            // the record is positive.
            if (kind == ObjectKind.Combatant && (world.Actors.Flags(slot) & 128) == 0)
            {
                if (clear)
                {
                    RegionGrid.ClearFlag(world.Map, marks[slot].x, marks[slot].y, 96);
                }
                else if (CombatWord(world, record, 0) > 0)
                {
                    RegionGrid.SetFlag(world.Map, marks[slot].x, marks[slot].y, 96);
                }
            }
        }
    }

    /// <summary>Combatant fields.</summary>
    private short CombatWord(int record, int offset)
    {
        return CombatWord(world, record, offset);
    }

    private static short CombatWord(GameWorld world, int record, int offset)
    {
        byte[] pool = world.Objects.Pool(ObjectKind.Combatant)
            ?? throw new ScriptUnsupportedException("The Combatant pool is not loaded.");
        int stride = world.Objects.Layout.Stride(ObjectKind.Combatant);
        // Each combatant record is stride bytes long, so the field sits at record * stride +
        // offset, read as a little-endian 16-bit value.
        return BinaryPrimitives.ReadInt16LittleEndian(pool.AsSpan(record * stride + offset));
    }

    private short CombatFacingOf(int slot)
    {
        return CombatWord(world.Objects.Entry(slot).Index, 56);
    }

    private void SetCombatFacing(int slot, short facing)
    {
        byte[] pool = world.Objects.Pool(ObjectKind.Combatant)!;
        int stride = world.Objects.Layout.Stride(ObjectKind.Combatant);
        BinaryPrimitives.WriteInt16LittleEndian(
            pool.AsSpan(world.Objects.Entry(slot).Index * stride + 56), facing);
    }
}
