
namespace DarkSun.Core.World.Powers;

/// <summary>
/// Places the spell objects the power effects summon.
/// </summary>
public sealed class EffectObjects
{
    /// <summary>
    /// Both collaborators are stored as given, without a null check.
    /// </summary>
    private readonly GameWorld _world;
    private readonly QueuedEffectVisuals _visuals;

    /// <summary>
    /// The kind meaning "no effect object". The record stores the kind
    /// biased by one, so this kind is stored as zero.
    /// </summary>
    public const byte NoKind = 0xFF;

    /// <summary>The coordinate the caller passes to mean "find a free spot".</summary>
    public const short Unplaced = -1;

    /// <summary>The sound played when a spell object appears.</summary>
    public const int AppearSound = 107;

    /// <summary>The plain spell object, used when there is no kind.</summary>
    private const int PlainTemplate = 8000;

    /// <summary>
    /// Where a spell object is parked when no spot is given, far off the
    /// visible area.
    /// </summary>
    private const short OffMap = 2112;

    /// <summary>The level stored with the strength is five bits.</summary>
    private const int MaxLevel = 31;

    /// <summary>Five bits hold the level in the strength byte.</summary>
    private const int StrengthLevelMask = 0x1F;

    /// <summary>
    /// The allegiance rides in the top three bits of the same byte.
    /// </summary>
    private const int StrengthGroupBits = 0xE0;

    /// <summary>
    /// Keeps the allegiance to three bits before it is shifted, so a group of 9 is stored as 1.
    /// </summary>
    private const int StrengthGroupMask = 0x07;

    /// <summary>The allegiance starts at the fifth bit.</summary>
    private const int GroupShift = 5;

    /// <summary>The placement class a spell object is created with.</summary>
    private const int PlacementClass = 5;

    /// <summary>The flags a spell object is created with.</summary>
    private const int CreateFlags = 1;

    /// <summary>The mode byte of the removal event's payload.</summary>
    private const int FadePayloadMode = 2;

    // Offsets in the actor record.
    private const int EffectKindAt = 14;
    private const int StrengthAt = 20;

    /// <summary>Word 2 of the visual record: the kind's placement layer and blocking bits.</summary>
    private const int RowType = 2;

    /// <summary>
    /// Words 3 and 4 of the visual record hold the template, low byte first.
    /// </summary>
    private const int RowTemplate = 3;
    /// <summary>
    /// Bit 4 of the placement byte makes a placed object set the 0x80 flag on its cell.
    /// </summary>
    private const int MarksBlockedBit = 4;
    /// <summary>
    /// Bit 5 of the placement byte makes a placed object set the 0x40 flag on its cell.
    /// </summary>
    private const int MarksWallBit = 5;

    public EffectObjects(GameWorld world, QueuedEffectVisuals visuals)
    {
        _world = world;
        _visuals = visuals;
        // The default looks up the world's creation at each call, so it throws only when an object
        // is actually made and none is attached.
        CreateActor = (template, handle, x, y, z, placementClass, flags)
            => (_world.Creation
                ?? throw new Scripting.ScriptUnsupportedException(
                    "The world holds no actor creation.")).Create(
                template,
                handle,
                x,
                y,
                z,
                placementClass,
                flags);
    }

    /// <summary>
    /// Creates an actor from a template, handle, position, placement class
    /// and flags, returning its handle or -1.
    /// </summary>
    public Func<int, int, int, int, int, int, int, int> CreateActor { get; set; }

    /// <summary>
    /// Finds a free spot and creates the object.
    /// </summary>
    /// <remarks>
    /// Returns the new object's handle, or -1 when the spot is taken or
    /// the object could not be placed.
    /// </remarks>
    public int Create(
        byte kind, int duration, short x, short y, byte height,
        byte level, byte group, sbyte queue, int baseTime)
    {
        PowerGateTables tables = _world.Powers.GateTables
            ?? throw new Scripting.ScriptUnsupportedException(
                "The power gate tables are not loaded.");

        // Low byte first: template bytes 0x40 and 0x1F give 0x1F40, which is 8000.
        int template = kind == NoKind
            ? PlainTemplate
            : tables.VisualByte(kind, RowTemplate)
                | (tables.VisualByte(kind, RowTemplate + 1) << 8);

        // All three sentinels must match. An x of -1 with a real y is treated as a coordinate.
        bool findSpot = x == Unplaced && y == Unplaced && height == 0xFF;

        // Integer division truncates toward zero, so x from -15 to 15 all fall in cell 0.
        int cellX = x / 16;
        int cellY = y / 16;

        // The spot is refused only when both blocking flags are set.
        if (RegionGrid.GetFlag40(_world.Map, cellX, cellY) != 0
            && RegionGrid.GetFlag80(_world.Map, cellX, cellY) != 0
            && !findSpot)
        {
            // This is the only refusal before the actor exists, so a refused spot plays no sound
            // and schedules nothing.
            return -1;
        }

        if (findSpot)
        {
            // Off the visible area until one of the effects releases them.
            short offMap = OffMap;
            y = offMap;
            x = offMap;
            height = 0;
        }

        // The handle is cut to 16 bits, so -1 from the creator still compares equal below.
        short handle = (short)CreateActor(
            template, -1, x, y, height, PlacementClass, CreateFlags);

        if (handle == -1)
        {
            return -1;
        }

        _world.CombatHost.Sound(AppearSound);

        Span<byte> record = _world.Actors.RecordBytes(handle);
        // Levels above 31 are clamped: level 40 is stored as 31. The allegiance bits are kept.
        record[StrengthAt] = (byte)(
            (record[StrengthAt] & StrengthGroupBits)
            | (Math.Min((int)level, MaxLevel) & StrengthLevelMask));
        // Stored biased by one, so NoKind (0xFF) wraps to zero.
        record[EffectKindAt] = (byte)(kind + 1);
        // Each write keeps the other field's bits, so the order does not matter. Level 3 with
        // group 2 gives 0x43.
        record[StrengthAt] = (byte)(
            (record[StrengthAt] & StrengthLevelMask)
            | ((group & StrengthGroupMask) << GroupShift));

        if (!findSpot)
        {
            // Only a placed object is made visible and marks its cell.
            _visuals.ContactPass(_world.Actors.VisibleIndex(handle), false);

            byte placement = tables.VisualByte(kind, RowType);
            cellX = x / 16;
            cellY = y / 16;
            if (((placement >> MarksBlockedBit) & 1) != 0)
            {
                RegionGrid.SetFlag(_world.Map, cellX, cellY, 0x80);
            }

            if (((placement >> MarksWallBit) & 1) != 0)
            {
                RegionGrid.SetFlag(_world.Map, cellX, cellY, 0x40);
            }
        }

        // A negative duration schedules no removal.
        if (duration >= 0)
        {
            // The payload carries the handle low byte first, then the mode byte.
            _world.Time.Queue.Insert(
                queue,
                baseTime + duration,
                3,
                [
                    (byte)handle,
                    (byte)(handle >> 8),
                    FadePayloadMode,
                    0,
                ]);
        }

        return handle;
    }
}
