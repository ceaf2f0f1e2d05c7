using System;
using DarkSun.Core.Objects;
using DarkSun.Core.Scripting;

namespace DarkSun.Core.World.Combat;

/// <summary>
/// How a fight begins and ends with the party scattered: the port of <c>go_combat</c> and <c>leave_combat</c>.
/// </summary>
public sealed class CombatStart(GameWorld world)
{
    /// <summary>
    /// The actor has been materialized this pass.
    /// </summary>
    private const byte OnScreen = 8;
    /// <summary>
    /// The bit a placement sets on the record.
    /// </summary>
    private const byte Redraw = 0x40;
    /// <summary>
    /// The combatant status a seat is gated on.
    /// </summary>
    private const int Alive = 1;
    /// <summary>
    /// The order a seat sets.
    /// </summary>
    private const int GoTo = 15;
    /// <summary>
    /// The cell a party member is hidden on after combat ends.
    /// </summary>
    private const int HideX = 0x840;
    /// <summary>
    /// In cells this is 132 by 102, outside the 128 by 98 grid.
    /// </summary>
    private const int HideY = 0x660;
    /// <summary>
    /// How far the seat search widens before concluding the grid offers no opening.
    /// </summary>
    private const int SearchRadius = 20;
    private const int MapColumns = 128;
    private const int MapRows = 98;
    private const int PartySize = 4;

    private GameWorld _world = world;

    /// <summary>
    /// What the host redraws after the seating, so only the shell need know how.
    /// </summary>
    public Action AfterPlacement { get; set; }

    /// <summary>
    /// Seats the followers next to the selected actor as a fight begins, the port of <c>go_combat</c>.
    /// </summary>
    public void Gather(bool redraw)
    {
        // PlaceFollowers is set before the loop, so Gather runs once per fight until Disband
        // clears it.
        if (_world.PlaceFollowers)
        {
            return;
        }
        _world.PlaceFollowers = true;
        var actors = _world.Actors;
        var visible = _world.Resolver.Visible;
        short selected = _world.Registers.SelectedActor;
        var animations = _world.Engine.Animations;
        for (int member = 0; member < PartySize; member++)
        {
            bool resynchronized = false;
            // The selected actor is the anchor and is never moved. Members without a visible entry
            // are skipped.
            if (member != selected && actors.VisibleIndex(member) != -1)
            {
                // Only on-screen members with bit 0x80 set are gathered. Clearing the bit marks
                // them seated.
                if ((visible.Get(actors.VisibleIndex(member)).Flags & OnScreen) != 0 && (actors.Flags(member) & 0x80) != 0)
                {
                    actors.SetFlags(member, (byte)(actors.Flags(member) & ~0x80));
                    // Only live members are materialized and given an idle command. Dead ones are
                    // still placed.
                    if (CombatByte(member, CombatRecords.Status) == Alive)
                    {
                        animations.Materialize(member);
                        short direction = CombatWord(member, CombatRecords.Facing);
                        // A facing outside 0 to 7 falls back to 0, which keeps the IdleEntry index
                        // in range.
                        if (direction is < 0 or > 7)
                        {
                            direction = 0;
                        }
                        ushort selector = (animations.Cache ?? throw new ScriptUnsupportedException("The animation cache is not attached to the actor animations.")).Selector(actors.Animation(member), IdleEntry[direction]);
                        // The command is rewritten only when it differs from the idle selector.
                        if (actors.Command(member) != selector)
                        {
                            animations.SetCommand(member, (byte)selector);
                        }
                        actors.SetFlags(member, (byte)(actors.Flags(member) | 1));
                        resynchronized = true;
                    }
                    // The seat is searched around the selected actor's pixel. If no cell turns up,
                    // x and y are left unchanged and the member lands on that pixel.
                    var (pixelX, pixelY) = actors.CachedPosition(selected);
                    int x = pixelX, y = pixelY;
                    FreeSpotNear(ref x, ref y);
                    _world.Placer.Place(member, (ushort)x, (ushort)y);
                    if (resynchronized)
                    {
                        // For resynchronized members, bit 0x40 is cleared on the visible record
                        // after placement and written back through Set.
                        var viewed = actors.VisibleIndex(member);
                        var viewedRecord = visible.Get(viewed);
                        var viewedSnapshot = viewedRecord;
                        viewedSnapshot.Flags = (byte)(viewedRecord.Flags & ~0x40);
                        visible.Set(viewed, viewedSnapshot);
                    }
                    var (anchorX, anchorY) = actors.CachedPosition(member);
                    // The go-to order targets the member's own new cell, since pixels shifted
                    // right by 4 give 16-pixel cells, and the path service then runs for it.
                    _world.Orders.SetOrder(member, (short)(anchorX >> 4), (short)(anchorY >> 4), GoTo);
                    _world.PathService.Run(member, true);
                }
            }
        }
        if (redraw)
        {
            AfterPlacement?.Invoke();
        }
    }

    /// <summary>
    /// Hides the followers once combat is over, the port of <c>leave_combat</c>.
    /// </summary>
    public void Disband(bool redraw)
    {
        // Nothing is hidden while combat is still on, and PlaceFollowers stays set.
        if (_world.Registers.InCombat)
        {
            return;
        }
        var actors = _world.Actors;
        var visible = _world.Resolver.Visible;
        short selected = _world.Registers.SelectedActor;
        for (int member = 0; member < PartySize; member++)
        {
            if (member != selected && actors.VisibleIndex(member) != -1)
            {
                // MapColumns is 128, the same 0x80 bit Gather clears. Here it marks a member as
                // hidden, so each member is hidden once.
                if ((visible.Get(actors.VisibleIndex(member)).Flags & OnScreen) != 0 && (actors.Flags(member) & MapColumns) == 0)
                {
                    actors.SetFlags(member, (byte)(actors.Flags(member) | MapColumns));
                    var (pixelX, pixelY) = actors.CachedPosition(member);
                    // The footprint is cleared at the cell taken before Place moves the member, so
                    // the old cell does not stay occupied.
                    _world.Placer.ClearFootprint(member, (pixelX >> 4, pixelY >> 4));
                    _world.Placer.Place(member, HideX, HideY);
                }
            }
        }
        if (redraw)
        {
            _world.CombatHost.Redraw();
        }
        // Clearing the guard last lets the next Gather seat the party again.
        _world.PlaceFollowers = false;
    }

    /// <summary>
    /// Finds an unwalled cell around a pixel, the port of <c>get_random_spot</c>.
    /// </summary>
    /// <remarks>
    /// Widens a square ring around the pixel's cell until a cell without the wall flag turns up, and moves the pixel to that cell's middle.
    /// </remarks>
    public bool FreeSpotNear(ref int pixelX, ref int pixelY)
    {
        // The pixels are read as unsigned, so a negative pixel lands far off the grid and only
        // wider rings can reach real cells.
        int columnIndex = (ushort)pixelX / 16, rowIndex = (ushort)pixelY / 16;
        int column = 0, row = 0;
        bool found = false;
        int radius = 0;
        do
        {
            // Each radius rescans the full square, in column-then-row order. Radius 0 tests the
            // pixel's own cell, and the first clear cell wins even when it is not the nearest.
            for (int x = columnIndex - radius; x <= columnIndex + radius && !found; x++)
            {
                for (int y = rowIndex - radius; y <= rowIndex + radius && !found; y++)
                {
                    if (x >= 0 && x < MapColumns && y >= 0 && y < MapRows && RegionGrid.GetFlag40(_world.Map, x, y) == 0)
                    {
                        column = x << 4;
                        row = y << 4;
                        found = true;
                    }
                }
            }
            radius++;
        } while (!found && radius < SearchRadius);
        if (!found)
        {
            return false;
        }
        // The result is moved to the middle of the cell: column 5 becomes pixel 88.
        int pixelXOut = column + 16 / 2, pixelYOut = row + 16 / 2;
        pixelX = pixelXOut;
        pixelY = pixelYOut;
        return true;
    }

    /// <summary>
    /// A combatant record byte.
    /// </summary>
    private byte CombatByte(int handle, int offset)
    {
        return CombatBytes(handle)[offset];
    }

    private short CombatWord(int handle, int offset)
    {
        return System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(CombatBytes(handle)[offset..]);
    }

    private System.Span<byte> CombatBytes(int handle)
    {
        var pool = _world.Objects.Pool(ObjectKind.Combatant) ?? throw new ScriptUnsupportedException("The Combatant pool is not loaded.");
        int stride = _world.Objects.Layout.Stride(ObjectKind.Combatant);
        return pool.AsSpan(_world.Objects.Entry(handle).Index * stride);
    }

    /// <summary>
    /// The idle animation per direction.
    /// </summary>
    private static readonly byte[] IdleEntry = [0, 8, 8, 8, 16, 24, 24, 24];
}
