using System.Buffers.Binary;
using DarkSun.Core.Objects;

namespace DarkSun.Core.World;

/// <summary>
/// Footprint occupancy flags and the placement of an actor in the visible array.
///
/// <para>
/// Occupancy covers the footprint from the feet tile: the width on both sides and
/// the height upward, one flag per tile. A move clears the footprint at the old
/// position before the new one is marked.
/// </para>
/// </summary>
public sealed class ActorPlacer(ObjectStore objects, ActorTable actors, VisibleObjects visible, Func<RegionGrid> map)
{
    public const byte OccupiedMask = 0x60;

    private const int PartyCount = 4;

    // Draw-flag bits over VisibleRecord.Flags and the actor flags.
    private const byte NoOrdersMark = 0x20;   // order_flag
    private const byte Redraw = 0x40;         // mt_flag_block_for_redraw
    private const byte DisposedMark = 0x80;

    /// <summary>Party last-known tiles.</summary>
    public (short X, short Y)[] PartyTiles { get; } = new (short, short)[PartyCount];

    /// <summary>The "not placed yet" tile of a party member.</summary>
    public static readonly (short X, short Y) PartyAway = (129, 99);

    /// <summary>
    /// Given the feet pixel the caller already folded: cache it and the sprite
    /// origin, let <see cref="VisibleObjects.Place"/> position the record, and
    /// mark it for redraw.
    /// </summary>
    public void Place(int actor, ushort pixelX, ushort pixelY)
    {
        // The old footprint is cleared at the still-cached old position. This must come before
        // SetCachedPosition overwrites it.
        if (ActorFootprint.IsCombatant(objects, actor))
            ClearFootprint(actor, TileOf(actors.CachedPosition(actor)));

        actors.SetCachedPosition(actor, pixelX, pixelY);

        short visibleIndex = actors.VisibleIndex(actor);

        // The unsigned compare also catches negative indexes. The sprite origin is still resynced,
        // but nothing is placed.
        if ((uint)visibleIndex >= (uint)visible.Count)
            Resync(actor, default);                         // off the visible prefix: nothing to place
        else
        {
            VisibleRecord current = visible.Get(visibleIndex);

            // Place may move the record. The returned index is stored before the redraw step reads
            // it.
            actors.SetVisibleIndex(actor, (short)visible.Place(visibleIndex, Resync(actor, current), visible.Count, actors));
        }

        actors.SetFlags(actor, (byte)(actors.Flags(actor) & ~NoOrdersMark));

        // mt_flag_block_for_redraw: 'new | 40h' on the actor's own record.
        if (visibleIndex >= 0 && visibleIndex < visible.Count)
        {
            VisibleRecord record = visible.Get(actors.VisibleIndex(actor));
            record.Flags |= Redraw;
            visible.Set(actors.VisibleIndex(actor), record);
        }

        // The footprint is marked at the new cached position.
        if (ActorFootprint.IsCombatant(objects, actor))
            SetFootprint(actor, TileOf(actors.CachedPosition(actor)));
    }

    /// <summary>
    /// The visible record carries the cached feet point, and the sprite origin
    /// pulls the feet back by the template's anchor and the actor's height.
    /// </summary>
    public VisibleRecord Resync(int actor, VisibleRecord record)
    {
        (ushort pixelX, ushort pixelY) = actors.CachedPosition(actor);
        (sbyte anchorX, sbyte anchorY) = actors.Anchor(actor);

        // The sprite origin = feet - anchor, with Y also less the actor's height.
        actors.SetSpriteOrigin(actor,
            (short)(pixelX - anchorX),
            (short)(pixelY - anchorY - actors.Z(actor)));

        record.X = pixelX;
        record.Y = pixelY;
        return record;
    }

    /// <summary>
    /// Footprint flags for <paramref name="actor"/> at <paramref name="tile"/>:
    /// the width across, then the height upward.
    /// </summary>
    public void ClearFootprint(int actor, (int X, int Y) tile)
    {
        (int width, int height) = ActorFootprint.Of(objects, actor);

        // For example, width 2 and height 3 cover columns -2..2 and rows 0..3 upward from the
        // feet, which is 20 tiles.
        for (int column = -width; column <= width; column++)
        {
            for (int row = 0; row <= height; row++)
                RegionGrid.ClearFlag(map(), tile.X + column, tile.Y - row, OccupiedMask);
        }
    }

    public void SetFootprint(int actor, (int X, int Y) tile)
    {
        // Disposed actors get no flags and no party tile.
        if ((actors.Flags(actor) & DisposedMark) != 0) return;

        (int width, int height) = ActorFootprint.Of(objects, actor);

        for (int column = -width; column <= width; column++)
        {
            for (int row = 0; row <= height; row++)
                RegionGrid.SetFlag(map(), tile.X + column, tile.Y - row, OccupiedMask);
        }

        // The party tile is only recorded when the footprint is set.
        RecordPartyTile(actor, (short)tile.X, (short)tile.Y);
    }

    public void RecordPartyTile(int slot, short x, short y)
    {
        // The unsigned compare rejects negative slots as well as slots of 4 or more.
        if ((ushort)slot < PartyCount) PartyTiles[slot] = (x, y);
    }

    private static (int X, int Y) TileOf((ushort X, ushort Y) pixel) => (pixel.X >> 4, pixel.Y >> 4);

    public void ResetPartyTile(int slot)
    {
        if ((ushort)slot < PartyCount) PartyTiles[slot] = PartyAway;
    }
}
