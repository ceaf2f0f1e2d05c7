using System.Buffers.Binary;
using DarkSun.Core.World.Time;

namespace DarkSun.Core.World;

/// <summary>
/// The fade-out effect servicing path: command 80 (<c>FadeOutEffect</c>)
/// and the invisibility-expiry call-back, which run one body.
///
/// <para>
/// Each call removes up to ten of the actor's own-position visible records (all of
/// them when the flag is set), repaints the area they covered and schedules the next
/// pass. When nothing was removed, or the flag is set, the actor's visible record is
/// removed instead and no further pass is scheduled.
/// </para>
/// </summary>
public sealed class ActorFadeEvent
{
    private const int FadeKind = 3;
    private const byte OwnPosition = 32;

    /// <summary>The batch: ten own-position records per call.</summary>
    private const int RemovalBatch = 10;

    private const int Unset = 10000;

    private const ushort NoPosition = 2112;
    private const int PayloadSecondWord = 2;
    private const uint RemoveRepaintMode = 65536u;

    private readonly GameWorld world;

    /// <summary>See <see cref="QueuedEffectVisuals"/>.</summary>
    private readonly QueuedEffectVisuals visuals;

    public ActorFadeEvent(GameWorld world, QueuedEffectVisuals visuals)
    {
        this.world = world;
        this.visuals = visuals;
    }

    public void Run(short actor, int flag)
    {
        ActorTable records = world.Actors;
        VisibleObjects visual = world.Resolver.Visible;
        Viewport view = world.Engine.View;

        int removed = 0, slot = 0;
        int minColumn = Unset, maxColumn = -1, minRow = Unset, maxRow = -1;

        // State 0 gives -1: no records are stripped, and the actor's visible record is removed at
        // once.
        int type = records.State(actor) - 1;

        if (type != -1)
        {
            (ushort exposedX, ushort exposedY) = records.CachedPosition(actor);

            // The contact pass is skipped only when both cached coordinates equal NoPosition.
            if (exposedX != NoPosition || exposedY != NoPosition)
            {
                visuals.ContactPass(records.VisibleIndex(actor), timed: true);
            }

            // The limit is ten per call unless the flag's low 16 bits are nonzero. The slot is not
            // advanced on removal, since RemoveAt shifts the next record in.
            while ((ushort)slot < (ushort)visual.Count && (removed < RemovalBatch || (short)flag != 0))
            {
                VisibleRecord current = visual.Get(slot);

                if ((current.Flags & OwnPosition) == 0 || current.Owner != actor)
                {
                    slot++;
                    continue;
                }

                // The widening has to happen before RemoveAt, while the record is still in hand.
                Widen(current, actor, view, ref minColumn, ref maxColumn, ref minRow, ref maxRow);

                // The per-type bit has to be cleared before the record goes.
                world.Removal.ClearTypeFlags(world.RemovalServices.EffectTypeFlags(type), type, current);

                visual.RemoveAt(slot, records);

                // Stamp the newly vacated tail.
                visual.ClearFlags(visual.Count);
                removed++;
            }
        }

        if (removed == 0 || (short)flag != 0)
        {
            // Flag zero gives mode 65537, and a nonzero flag gives 65536.
            world.Removal.Remove(records.VisibleIndex(actor), 1,
                                 RemoveRepaintMode | (uint)((short)flag == 0 ? 1 : 0));
            return;
        }

        // This is only reached with at least one removal, so the rectangle no longer holds 10000 /
        // -1.
        world.RemovalServices.Repaint(view.X, view.Y, 1,
                                      minColumn, minRow, maxColumn, maxRow);

        TimedEventQueue queue = world.Time.Queue;
        const int Repaint = 1;

        int clock = world.Time.DividedClock(1);

        // The first word is the actor, little-endian, and the second word is 2.
        byte[] payload = [(byte)actor, (byte)(actor >> 8), PayloadSecondWord, 0];

        // The next pass is queued at the divided clock, under kind 3.
        queue.Insert(Repaint, clock,
                     FadeKind, payload);
    }

    /// <summary>
    /// Widens the repaint rectangle, relative to the view, by the bitmap a removed
    /// record covered: its position less the anchor, and for the top also less its height.
    /// </summary>
    private void Widen(VisibleRecord record, short actor, Viewport view,
                       ref int left, ref int right, ref int top, ref int bottom)
    {
        (sbyte anchorX, sbyte anchorY) = world.Actors.Anchor(actor);
        (sbyte width, sbyte height) = world.Actors.BitmapSize(actor);

        // For example, X 300, anchor 8 and view X 256 give 36. The right edge is 36 plus the
        // bitmap width.
        short relativeX = (short)(record.X - anchorX - view.X);
        left = Math.Min(left, relativeX);
        right = Math.Max(right, (short)(relativeX + width));

        short relativeY = (short)(record.Y - anchorY - record.Z - view.Y);
        top = Math.Min(top, relativeY);
        bottom = Math.Max(bottom, (short)(relativeY + height));
    }
}
