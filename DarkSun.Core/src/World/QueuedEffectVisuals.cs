/*
 * Applies, re-applies and removes the power effects tied to queued-effect kinds as actors come
 * near the visible records whose owning actor carries an effect kind. Contact scans the visible
 * records overlapping one actor's box, and ContactPass scans the creatures around one visible
 * record. Both judge reach by pixel distance from the record's centre, then call Show, which looks
 * the kind up in the power gate tables. The time pool records which kinds each actor already has:
 * a new kind is shown in Start mode and added, and a held-back one is restored and shown in Again
 * mode. Applying goes through the replaceable SelfApplication delegate.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

using DarkSun.Core.Scripting;
using DarkSun.Core.World.Powers;
using DarkSun.Core.World.Time;

namespace DarkSun.Core.World;

/// <summary>
/// Shows, repeats and ends the visuals of queued effects on the actors that come within their reach.
/// </summary>
public sealed class QueuedEffectVisuals
{
    public QueuedEffectVisuals(GameWorld world)
    {
        mu = world;
        // By default the effect is applied through PeriodicSelfApplication with this world; the
        // setter lets another handler take its place.
        SelfApplication = (target, power, level, allegiance) => PeriodicSelfApplication.Apply(mu, target, power, level, allegiance);
    }

    public enum ShowMode : sbyte
    {
        Start,
        Again,
        End,
    }

    public void Show(short owner, int kind, byte level, byte allegiance, sbyte mode, int flag)
    {
        // Kinds run from 0 to 254; any other kind has no visual row and is ignored.
        if (kind < 0 || kind >= KindsKept)
        {
            return;
        }
        var tables = mu.Powers.GateTables
            ?? throw new ScriptUnsupportedException("The power gate tables are not loaded.");
        // The low four bits of the row's third byte choose the visual behaviour; 0 means the kind
        // has none, so nothing happens in any mode.
        var visual = tables.VisualByte(kind, 2) & 0x0F;
        if (visual == 0)
        {
            return;
        }
        // The first two bytes form the power effect, low byte first: bytes 0x34 and 0x12 give
        // 0x1234.
        short effect = (short)(tables.VisualByte(kind, 0) | tables.VisualByte(kind, 1) << 8);
        // Mode values outside the three named ones fall through and do nothing.
        switch ((ShowMode)mode)
        {
            case ShowMode.Start:
                SelfApplication(owner, effect, level, allegiance);
                return;
            case ShowMode.Again:
                // Again re-applies except for visual 1, for visual 2 while the flag is set, and
                // for visual 3 while it is clear; visual 2 with flag 0 is re-applied.
                if (visual == 1 || (flag != 0 ? visual == 2 : visual == 3))
                {
                    return;
                }
                SelfApplication(owner, effect, level, allegiance);
                return;
            case ShowMode.End:
                // Takes the effect off the owner; throws when the world has no effect list.
                EffectListOperations.RemoveByParameter(mu.Effects ?? throw NoEffects(), owner, effect);
                return;
        }
    }

    public void Contact(short actor, int flag)
    {
        // Pool.HoldBack before the scan and Pool.Release after it bracket the loop.
        Pool.HoldBack(actor);
        var record = mu.Actors.RecordBytes(actor);
        var (px, py) = mu.Actors.CachedPosition(actor);
        // The actor's half extents, read as signed bytes, set the box searched in the visible
        // list.
        int span = (sbyte)record[HalfWidth], depth = (sbyte)record[HalfHeight];
        var resolver = mu.Resolver;
        var visible = resolver.Visible;
        var (lo, hi, _, _) = visible.InView(
            (short)(px - span),
            (short)(py - depth),
            (short)(px + span),
            (short)(py + depth));
        // The scan cursor is left at the end of the range that InView returned.
        visible.ScanCursor = (short)hi;
        for (int index = lo; index < hi; index++)
        {
            var target = visible.Owner(index);
            if (target < 0)
            {
                continue;
            }
            var other = mu.Actors.RecordBytes(target);
            // The stored kind is one more than the table kind, so a zero byte means the owner
            // carries none.
            int kind = (sbyte)other[EffectKind] - 1;
            if (kind == -1)
            {
                continue;
            }
            var effect = visible.Records.Slice(index * 8, 8);
            // Reach is half the smaller of the owner's half extents: a half-width of 8 and a
            // half-height of 6 give 3.
            int reach = Math.Min((sbyte)other[HalfWidth], (sbyte)other[HalfHeight]) / 2;
            if (!InReach(record, px, py, other, effect, reach))
            {
                continue;
            }
            // -1 means the actor has no pool slot for this kind, so the kind is shown fresh and
            // recorded.
            int slot = Pool.Find(actor, (byte)kind);
            if (slot == -1)
            {
                Show(actor, kind, Level(other), Allegiance(other), 0, flag);
                Pool.Add(actor, (byte)kind);
                continue;
            }
            // A negative kind marks a held-back slot; it is turned back and shown in Again mode,
            // so the visual 1 to 3 rules apply. A slot with a non-negative kind is left alone.
            if (Pool.Kind(slot) < 0)
            {
                Unhold(slot);
                Show(actor, kind, Level(other), Allegiance(other), 1, flag);
            }
        }
        Pool.Release(actor, flag, new QueuedEffectTimeHost(this, NullTimeHost.Instance, null));
    }

    public bool ContactPass(int index, bool timed)
    {
        // Each visible record is eight bytes: x at 0, y at 2 and the owning actor at 6.
        var effect = mu.Resolver.Visible.Records.Slice(index * 8, 8);
        short owner = BinaryPrimitives.ReadInt16LittleEndian(effect[6..]);
        if (owner < 0)
        {
            return false;
        }
        var other = mu.Actors.RecordBytes(owner);
        int kind = (sbyte)other[EffectKind] - 1;
        if (kind == -1)
        {
            return false;
        }
        int half = (sbyte)other[HalfWidth], depth = (sbyte)other[HalfHeight];
        int px = BinaryPrimitives.ReadInt16LittleEndian(effect);
        short py = BinaryPrimitives.ReadInt16LittleEndian(effect[2..]);
        short x = (short)(px - half), y = (short)(py - depth);
        int reach = Math.Min(half, depth) / 2;
        // Searches a rectangle twice the owner's half extents around the record's point, using the
        // AllCreatures filter.
        var found = mu.Areas.Rectangle(
            x,
            y,
            (short)(x + half * 2),
            (short)(y + depth * 2),
            false,
            AllCreatures);
        bool placed = false;
        foreach (var (target, _) in found)
        {
            var self = mu.Actors.RecordBytes(target);
            var (tx, ty) = mu.Actors.CachedPosition(target);
            var (cx, cy) = Centre(other, effect);
            // A creature counts when its distance to the centre is under reach plus half its own
            // half-width: reach 3 and a half-width of 10 give a limit of 8.
            if (mu.Areas.PixelDistance(tx, ty, cx, cy) >= reach + (sbyte)self[HalfWidth] / 2)
            {
                continue;
            }
            if (timed)
            {
                // Timed mode shows nothing. It queues an event for the next divided-clock tick
                // carrying the creature number, low byte first, and leaves placed false.
                mu.Time.Queue.Insert(1, mu.Time.DividedClock(1) + 1, 5, [(byte)target, (byte)(target >> 8)]);
            }
            else if (Pool.Find((short)target, (byte)kind) == -1)
            {
                Show((short)target, kind, Level(other), Allegiance(other), 0, 0);
                Pool.Add((short)target, (byte)kind);
                placed = true;
            }
        }
        // True only when the untimed pass gave at least one creature a fresh Start.
        return placed;
    }

    public Action<short, short, byte, byte> SelfApplication { get; set; }

    /// <summary>
    /// The point the effect is measured from: its own place less the actor's left and top extents and its lift, plus
    /// half its width and height.
    /// </summary>
    private static (short X, short Y) Centre(ReadOnlySpan<byte> effect, ReadOnlySpan<byte> record) =>
        ((short)(BinaryPrimitives.ReadInt16LittleEndian(record) - (sbyte)effect[SizeLeft] + (sbyte)effect[HalfWidth] / 2),
         (short)(BinaryPrimitives.ReadInt16LittleEndian(record[2..]) - (sbyte)effect[SizeTop] - (sbyte)effect[SizeLift] + (sbyte)effect[HalfHeight] / 2));

    private bool InReach(
        ReadOnlySpan<byte> self,
        ushort x,
        ushort y,
        ReadOnlySpan<byte> effect,
        ReadOnlySpan<byte> record,
        int reach)
    {
        var (cx, cy) = Centre(effect, record);
        return mu.Areas.PixelDistance(x, y, cx, cy) < reach + (sbyte)self[HalfWidth] / 2;
    }

    private QueuedEffectPool Pool => mu.Time.Pool;
    private GameWorld mu;

    /// <summary>
    /// The level is the low five bits of the strength byte and the allegiance is the top three
    /// bits: 0xA3 gives level 3 and allegiance 5.
    /// </summary>
    private static byte Level(ReadOnlySpan<byte> effect) => (byte)(effect[Strength] & 0x1F);
    private static byte Allegiance(ReadOnlySpan<byte> effect) => (byte)(effect[Strength] >> 5 & 7);

    /// <summary>
    /// Turns a held-back queue slot's kind back into its own: 254 less the stored byte.
    /// </summary>
    private void Unhold(int index)
    {
        var pool = mu.Time.Pool;
        var bytes = pool.ToBlock();
        // With three bytes per slot, the kind is the third byte; a stored 0xF9 becomes 0xFE - 0xF9
        // = 5.
        bytes[PoolRecordSize * index + 2] = (byte)(HeldBackOffset - bytes[PoolRecordSize * index + 2]);
        // The edited block is installed as a new pool with the old count.
        mu.Time.Pool = new QueuedEffectPool(bytes, pool.Count);
    }

    private const int SizeLeft = 7, SizeTop = 8, SizeLift = 0x0D;

    private const int EffectKind = 14;

    private const int HalfWidth = 18, HalfHeight = 19;

    private const int Strength = 20;

    private const int ObjectX = 0x00, ObjectY = 0x02, ObjectOwner = 0x06;

    private static ScriptUnsupportedException NoEffects() => new("The world holds no effect list.");

    private const int AllCreatures = 7;

    private const int KindsKept = 0xFF;

    private const int PoolRecordSize = 3;

    private const int HeldBackOffset = 0xFE;
}
