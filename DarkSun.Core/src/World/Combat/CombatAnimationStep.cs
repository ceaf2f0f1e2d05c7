using DarkSun.Core.Objects;
using DarkSun.Core.Scripting;

namespace DarkSun.Core.World.Combat;

/// <summary>
/// Advances one movement animation step of an actor.
/// </summary>
public sealed class CombatAnimationStep
{
    /// <summary>
    /// The visible-record bit set when the step command's byte 2 has bit 4.
    /// </summary>
    private const byte VisibleHidden = 0x80;
    private const int FirstActorAbove = 4;

    // The animation routine kind that comes to rest hidden.
    private const int RoutineKindHide = 11;
    private readonly GameWorld _world;

    /// <summary>Initializes a movement animation step.</summary>
    public CombatAnimationStep(GameWorld world)
    {
        _world = world;
    }

    /// <summary>Gets the reason the last step stopped early.</summary>
    public int Failure { get; private set; }

    /// <summary>Plays one step of an animation in a direction.</summary>
    public void Move(int actor, int direction, int pixels)
    {
        ActorAnimations animations = _world.Engine.Animations;
        ActorTable actors = _world.Actors;
        VisibleObjects visible = _world.Resolver.Visible;
        ActorBitmaps bitmaps = _world.Bitmaps;
        if (!animations.CommandsEnabled)
        {
            Failure = 1;
            return;
        }

        // The direction indexes the eight-entry tables below.
        if (direction is < 0 or > 7)
        {
            Failure = 2;
            return;
        }

        // Actor handles run below 320.
        if (actor >= 320)
        {
            Failure = 3;
            return;
        }

        // A hidden actor (flag 0x04) first has its bitmap table prepared.
        if ((actors.Flags(actor) & 4) != 0)
        {
            bitmaps.Prepare(visible.Owner(actors.VisibleIndex(actor)), true, 0);
            // The flag is cleared so the bitmap table is prepared only once.
            actors.SetFlags(actor, (byte)(actors.Flags(actor) & ~4));
        }

        // Materialized first so the animation read next is current.
        animations.Materialize(actor);
        if (actors.Animation(actor) < 0)
        {
            Failure = 4;
            return;
        }

        AnimationCache? cache = animations.Cache;
        if (cache is null)
        {
            throw new ScriptUnsupportedException("The animation cache is not attached to the actor animations.");
        }

        short base0f6 = actors.Animation(actor);
        // Directions 1 to 3 share idle entry 8, and 5 to 7 share 24.
        ushort selector = cache.Selector(base0f6, IdleEntry[direction]);
        animations.SetCommand(actor, (byte)selector);
        byte[] command = AnimationStepping.Command(cache, base0f6, selector);

        // A 0xFF frame skips moving and anchoring, but the flag and visibility updates below still
        // run.
        if (command[0] != byte.MaxValue)
        {
            if (actors.BitmapSlot(actor) != -1)
            {
                short slot = actors.BitmapSlot(actor);
                // The frame must lie below the slot's frame count; Release clears flag 1 on every
                // early stop after this point.
                if (command[0] >= bitmaps.FrameCount(slot))
                {
                    Failure = 6;
                    Release(actor);
                    return;
                }

                actors.SetBitmapFrame(actor, command[0]);
                (byte width, byte height) = bitmaps.FrameBytes(slot, command[0]);
                actors.SetBitmapSize(actor, width, height);
            }

            // A combatant with a loaded bitmap is anchored at its half-width,
            // anything else at the command's anchor bytes.
            short owner = visible.Owner(actors.VisibleIndex(actor));
            if (_world.Objects.Entry(owner).Kind == ObjectKind.Combatant && actors.BitmapSlot(actor) != -1)
            {
                (sbyte width, sbyte height) = actors.BitmapSize(actor);
                // A width of 24 anchors at 12, with the full height as the vertical anchor.
                actors.SetAnchor(actor, (sbyte)(width / 2), height);
            }
            else
            {
                actors.SetAnchor(actor, (sbyte)command[5], (sbyte)command[6]);
            }

            (ushort x, ushort y) = actors.CachedPosition(actor);
            // Direction 3 with 2 pixels adds 2 to both x and y. Sums wrap as unsigned.
            actors.SetCachedPosition(actor,
                (ushort)(x + StepX[direction] * pixels),
                (ushort)(y + StepY[direction] * pixels));
            short visibleIndex = actors.VisibleIndex(actor);
            VisibleRecord resynced = _world.Placer.Resync(actor, visible.Get(visibleIndex));
            // Placing can move the visible record, so its new index is stored back.
            actors.SetVisibleIndex(actor, (short)visible.Place(visibleIndex, resynced,
                visible.Count, actors));

            (short spriteX, short spriteY) = actors.SpriteOrigin(actor);
            // The position has already moved when an off-screen sprite stops the step.
            if (spriteX < -64 || spriteY < -64 || spriteX > 2048 || spriteY > 1568)
            {
                Failure = 7;
                Release(actor);
                return;
            }

            actors.SetFlags(actor, (byte)(actors.Flags(actor) | 0x20));
        }

        // Outside combat an actor above four whose routine kind is not the
        // hiding one restarts its animation state and clock.
        if (actor > FirstActorAbove && KindOf(actor) != RoutineKindHide && !_world.Registers.InCombat)
        {
            actors.SetAnimationState(actor, state: 16);
            actors.SetAnimationTick(actor, animations.Clock);
        }

        // Cleared on every completed step, as Release does on a failed one.
        actors.SetFlags(actor, (byte)(actors.Flags(actor) & ~1));

        short entry = actors.VisibleIndex(actor);
        VisibleRecord record = visible.Get(entry);
        visible.Set(entry, record with
        {
            Flags = (byte)((command[2] & 4) != 0 ? record.Flags | VisibleHidden : record.Flags & ~VisibleHidden),
        });
    }

    private void Release(int actor)
    {
        _world.Actors.SetFlags(actor, (byte)(_world.Actors.Flags(actor) & ~1));
    }

    private int KindOf(int actor)
    {
        if (actor >= 48)
        {
            return -1;
        }

        return _world.Orders.Kind(actor);
    }

    // The step direction tables, and the idle command each direction starts from.
    private static readonly sbyte[] StepX = { 0, 1, 1, 1, 0, -1, -1, -1 };
    private static readonly sbyte[] StepY = { -1, -1, 0, 1, 1, 1, 0, -1 };
    private static readonly byte[] IdleEntry = { 0, 8, 8, 8, 16, 24, 24, 24 };
}
