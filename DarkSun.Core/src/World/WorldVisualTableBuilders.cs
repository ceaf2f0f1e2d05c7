namespace DarkSun.Core.World;

using System;
using System.Buffers.Binary;
using System.Linq;

/// <summary>Individual visual record: sub_3F034 (0x3F034).</summary>
public record struct VisibleRecord(
    ushort X,
    ushort Y,
    sbyte Z,
    byte Flags,
    short Owner)
{
}

/// <summary>
/// The transient visual placement tables (dseg:13C2-14ED), recomposed
/// as one object graph. <see cref="Add"/> is sub_3F704 (0x3F704).
/// </summary>
public sealed class VisualRecords(ActorTable actors, VisibleObjects visible)
{
    private readonly ActorTable _actors = actors;
    private readonly VisibleObjects _visible = visible;

    /// <summary>sub_3F704 (0x3F704). Places an indexed visual record.</summary>
    public int Add(int actor, int x, int y, int z, int placementClass)
    {
        // A full table returns -1 before anything changes, so a failed add leaves the count and
        // both actors' flags untouched.
        if (_visible.Count >= VisibleObjects.Capacity)
            return -1;
        // The flags byte is 0x68 with the low three bits of the class; class 9 keeps only 1,
        // giving 0x69.
        VisibleRecord record = new(
            (ushort)x, (ushort)y, (sbyte)z,
            (byte)(BaseFlags | (placementClass & ClassMask)),
            (short)actor);
        // The count grows before Place, so the new record is placed at the index equal to the new
        // count.
        _visible.Count++;
        _actors.SetFlags(actor, (byte)(_actors.Flags(actor) | EffectActor));
        // The record at the actor's visible index is also marked as having effect records.
        short index = _actors.VisibleIndex(actor);
        VisibleRecord group = _visible.Get(index);
        _visible.Set(index, group with
        {
            Flags = (byte)(group.Flags | HasEffectRecords)
        });
        return _visible.Place(_visible.Count, record, _visible.Count, _actors);
    }

    private const byte EffectActor = 0x02;
    private const byte HasEffectRecords = 0x40;
    private const byte BaseFlags = 0x68;
    private const int ClassMask = 7;
}
