using System.Buffers.Binary;
using DarkSun.Core.Objects;

namespace DarkSun.Core.World;

/// <summary>
/// The visible actor's creation path: builds the object, folds the feet point into
/// its record, registers its visible half and, for arriving combatants, occupies the
/// tile and raises the arrival events.
/// </summary>
public sealed class ActorCreation
{
    /// <summary>
    /// This is -1 as an int.
    /// </summary>
    private const int Failed = unchecked((int)0xFFFFFFFF);
    /// <summary>The visible-index cap.</summary>
    private const int Cap = 1250;
    /// <summary>The draw flags every new visible record starts with, on top of the class bits.</summary>
    private const byte OccupiedFlags = 72;
    private const byte ClassMask = 7;

    private const int SpriteOriginFlag = 8;
    private const int ArrivalFlag = 4;

    private const int PartyCount = 4;

    // Offsets into the instantiated record.
    private const int SpriteOriginXOffset = 3;
    private const int SpriteOriginYOffset = 5;
    private const int AnchorXOffset = 7;
    private const int AnchorYOffset = 8;
    private const int PixelXOffset = 9;
    private const int PixelYOffset = 11;
    private const int HeightOffset = 13;

    private readonly ActorBuilder builder;
    private readonly ActorTable actors;
    private readonly VisibleObjects visible;
    private readonly ObjectStore objects;
    private readonly TileOccupancy occupancy;
    private readonly WorldRegisters registers;
    private readonly IReclaimer drops;

    public ActorCreation(ActorBuilder builder, ActorTable actors, VisibleObjects visible,
                         ObjectStore store, TileOccupancy occupancy, WorldRegisters registers,
                         IReclaimer reclaimer, IArrivalEvents arrival)
    {
        this.builder = builder;
        this.actors = actors;
        this.visible = visible;
        this.objects = store;
        this.occupancy = occupancy;
        this.registers = registers;
        this.drops = reclaimer;
        Arrival = arrival;
    }

    /// <summary>The arrival events the creation path raises.</summary>
    public IArrivalEvents Arrival { get; set; }

    public ActorBuilder Builder => builder;

    /// <summary>
    /// Builds the object and registers its visible half; the handle, or -1 when the
    /// cap could not be worked around or the build failed.
    /// </summary>
    public int Create(int template, int handle, int x, int y, int z,
                      int placementClass, int flags)
    {
        // The cap check compares unsigned.
        if ((ushort)visible.Count >= Cap)
        {
            // Drop visible objects to make room, and give up if that was not enough.
            drops.DropVisible((byte)placementClass, 0, 1);
            // One drop pass only. If the count is still at the cap, the create fails without
            // building.
            if ((ushort)visible.Count >= Cap) return Failed;
        }

        // The draw flags start as the class bits plus the occupied flags.
        byte drawFlags = (byte)((placementClass & ClassMask) + OccupiedFlags);
        // The builder is given the current count, which is the index the record would take before
        // the increment below.
        short built = (short)builder.Build(template, visible.Count, handle,
            // Only the class bits are handed to the builder.
            drawFlags & ClassMask, flags);
        // Compared as a short, so only a 16-bit -1 counts as failure.
        if (built == -1) return Failed;

        Span<byte> record = actors.RecordBytes(built);
        ushort pixelX, pixelY;
        if ((flags & SpriteOriginFlag) != 0)
        {
            // The caller passed the sprite origin: the feet point lies at the anchor.
            pixelX = (ushort)(x + (sbyte)record[AnchorXOffset]);
            pixelY = (ushort)(y + (sbyte)record[AnchorYOffset] + (sbyte)z);
        }
        else if (objects.Entry(built).Kind != ObjectKind.Item)
        {
            pixelX = (ushort)x;
            pixelY = (ushort)y;
        }
        else
        {
            (int restX, int restY) = ItemRestPosition.Find(visible, x, y);
            pixelX = (ushort)restX;
            pixelY = (ushort)restY;
        }
        sbyte height = (sbyte)z;

        // The count goes up before Place, which receives the new count.
        visible.Count++;
        BinaryPrimitives.WriteUInt16LittleEndian(record[PixelXOffset..], pixelX);
        BinaryPrimitives.WriteUInt16LittleEndian(record[PixelYOffset..], pixelY);
        record[HeightOffset] = (byte)height;
        // This must run after the pixel and height writes, because it reads them back from the
        // record.
        RecalculateSpriteOrigin(record);

        // Place may return an index other than the one stored. The result is written back so the
        // actor points at its record.
        int index = visible.Place(actors.VisibleIndex(built),
            new VisibleRecord(pixelX, pixelY, height, drawFlags, built), visible.Count, actors);
        actors.SetVisibleIndex(built, (short)index);

        if ((flags & ArrivalFlag) != 0 && objects.Entry(built).Kind == ObjectKind.Combatant)
        {
            // The tile the arrival fires on.
            int tileX = pixelX >> 4;
            int tileY = pixelY >> 4;
            occupancy.Occupy(built, tileX, tileY);
            registers.EventActor = built;

            // 0: the selected party member, 1: another party member, 2: anyone else.
            int source = built < PartyCount
                ? registers.SelectedActor == built ? 0 : 1
                : 2;
            // TileEntered is raised before Introduced, and both come after the tile is occupied
            // and EventActor is set.
            Arrival.TileEntered(built, tileX, tileY, source);
            Arrival.Introduced(built);
        }

        return built;
    }

    /// <summary>
    /// The sprite origin, recomputed from the folded position, the anchor the template
    /// carries and the height above the surface.
    /// </summary>
    internal static void RecalculateSpriteOrigin(Span<byte> record)
    {
        ushort pixelX = BinaryPrimitives.ReadUInt16LittleEndian(record[PixelXOffset..]);
        ushort pixelY = BinaryPrimitives.ReadUInt16LittleEndian(record[PixelYOffset..]);

        // Origin = feet - anchor, and for Y also less the height. For example, feet (108, 90),
        // anchor (8, 20) and height 4 give origin (100, 66).
        BinaryPrimitives.WriteInt16LittleEndian(record[SpriteOriginXOffset..],
            (short)(pixelX - (sbyte)record[AnchorXOffset]));
        BinaryPrimitives.WriteInt16LittleEndian(record[SpriteOriginYOffset..],
            (short)(pixelY - (sbyte)record[AnchorYOffset] -
                     (sbyte)record[HeightOffset]));
    }

}
