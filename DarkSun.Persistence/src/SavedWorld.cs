/*
 * Rebuilds a GameWorld from the numbered blocks of a save bank and produces the blocks that carry
 * its queued events. Read clones the actor block and loads objects, orders, triggers, visibility,
 * effects, free lists and registers. It resolves GPL script references in the orders and triggers
 * through the GPLI table, then builds the world and loads time and spell memory into it.
 * RestoreBank runs Read, then the engine initialisation, then attaches actor creation services and
 * rebuilds; Restore also invalidates the result. A missing actor or order block throws, while most
 * other blocks that are missing or wrongly sized leave defaults.
 */
using System.Buffers.Binary;
using DarkSun.Content.Gff;
using DarkSun.Content.World;
using DarkSun.Core.Objects;
using DarkSun.Core.Scripting;
using DarkSun.Core.World;

namespace DarkSun.Persistence;

public sealed record SaveBank(int Number, IReadOnlyDictionary<int, byte[]> Blocks);

public sealed record SaveChunk(GffTag Type, int Id, byte[] Bytes);

/// <summary>The world blocks of a save bank.</summary>
public static class SavedWorld
{
    public static readonly GffTag ReferenceType = GffTag.Parse("GPLI");
    /// <summary>
    /// Each pair names a register index X and the save block holding its 16-bit value;
    /// ReadRegisters writes that block's first word into register X.
    /// </summary>
    internal static readonly (int X, int Swap)[] RegisterBlocks =
    [
        (32, 43), (33, 40), (34, 41), (35, 42), (36, 44),
        (37, 45), (38, 46), (39, 47), (40, 48), (43, 49),
    ];

    internal const int OrderSlotsHead = 10;
    internal const int ActiveOrderHead = 11;
    internal const int ActorsHead = 12;
    internal const int ItemsHead = 13;
    internal const int ReservedHead = 14;
    internal const int ActorsCount = 15;
    internal const int ReservedCount = 16;
    internal const int TriggerPool = 37;
    internal const int Money = 38;
    internal const int Time = 39;
    internal const int TriggerFreeHead = 50;
    internal const int FirstTriggerHead = 51;
    public const int Actors = 1;
    public const int Orders = 2;
    internal const int PathBlock = 4;
    public const int MapFlags = 9;
    public const int EffectList = 23;
    public const int EffectCount = 25;
    internal const int QueuedEffects = 24;
    private const int QueuedEventsFirst = 26, QueuedEventsSecond = 27;
    /// <summary>The two timed-event queues: 0 of 100 rows, 1 of 50.</summary>
    private static class DuplicateQueue { public const int First = 0, Second = 1; }
    private const int QueuedEventCounts = 28;
    public const int Region = 17;
    public const int Statuses = 18;

    internal const int PlaneSize = 1568;
    internal const int SpellBytesBlock = 19;
    internal const int PsionicBytesBlock = 20;
    internal const int SphereBlockNumber = 21;
    internal const int CounterBlockNumber = 22;

    public static int RegionNumber(SaveBank bank)
    {
        ArgumentNullException.ThrowIfNull(bank);
        if (!bank.Blocks.TryGetValue(Region, out byte[]? bytes)) throw new InvalidDataException("The save has no region block.");
        return BinaryPrimitives.ReadUInt16LittleEndian(bytes);
    }

    /// <summary>
    /// Names that are already a WorldRegisters are used as they are, and otherwise are wrapped in a
    /// new one; with no region archive, Map stays null.
    /// </summary>
    public static GameWorld Read(SaveBank bank, GffArchive gplData, IScriptNames names, IScriptWorld services) =>
        Read(bank, gplData, null, names as WorldRegisters ?? new WorldRegisters(names), services);

    public static GameWorld Read(SaveBank bank, GffArchive gplData, GffArchive? region, WorldRegisters registers, IScriptWorld services)
    {
        ArgumentNullException.ThrowIfNull(bank);
        if (!bank.Blocks.TryGetValue(Actors, out byte[]? actors)) throw new InvalidDataException("The save has no actor block.");
        // The actor table works on a clone, so it does not share the bank's array.
        var actorBytes = (byte[])actors.Clone();
        var objects = SavedObjects.Read(bank, gplData);
        var table = new ActorTable(actorBytes);
        var orders = ReadOrders(bank);
        var triggers = ReadTriggers(bank);
        // This rewrites both tables in place, so it has to come after both of them are read and
        // before the resolver and world use them.
        DecodeScriptReferences(gplData, orders, triggers);
        var visible = new VisibleObjects(ReadVisible(bank));
        var effects = new ActorEffects(ReadEffects(bank), UnportedEffectServices.Instance);
        var lists = ReadFreeLists(bank, objects);
        ReadRegisters(bank, registers);
        var resolver = new OrderSlotResolver(objects, table, orders, lists, visible, registers, effects);
        // Map is built only when a region archive is given, and Region is 0 when the bank has no
        // region block.
        var world = new GameWorld(objects, table, registers, triggers, services, resolver) { Effects = effects, Statuses = ReadStatuses(bank), Paths = ReadPaths(bank), Map = region is null ? null : LiveMap(RegionMap.Read(region).Grid, bank), Region = bank.Blocks.ContainsKey(Region) ? (short)RegionNumber(bank) : (short)0 };
        // Time and spell memory load into the finished world because they fill world.Time and
        // world.Spells.
        ReadTime(bank, world);
        ReadSpellMemory(bank, world);
        return world;
    }

    public static GameWorld Restore(SaveBank bank, GffArchive gplData, GffArchive? region, WorldRegisters registers, IScriptWorld services, IResourceSource resources)
    {
        // The builder is discarded here, and invalidation runs only after the bank's rebuild.
        var world = RestoreBank(bank, gplData, region, registers, services, resources, out _);
        LoadRebuild.Invalidate(world);
        return world;
    }

    public static GameWorld RestoreBank(SaveBank bank, GffArchive gplData, GffArchive? region, WorldRegisters registers, IScriptWorld services, IResourceSource resources,
        out ActorBuilder builder, List<LoadRebuild.BuilderCall>? builderCalls = null)
    {
        ArgumentNullException.ThrowIfNull(resources);
        var world = Read(bank, gplData, region, registers, services);
        // The engine's first initialisation empties the actor slots; the saved actors then load into them.
        if (new WorldEngineInit(world).Run() != 0) world.Actors.Load(bank.Blocks[Actors]);
        ActorCreationServices.Attach(world, resources, ObjectReclaimer.For(world), null, out builder);
        LoadRebuild.RestoreBank(world, builder, builderCalls);
        return world;
    }

    /// <summary>Live region for the current map, from a copy of the .GFF terrain data.</summary>
    /// <remarks>The flag block holds live discoveries already merged with defaults; loading must
    /// replace every touched tile with it, not OR.</remarks>
    public static RegionGrid LiveMap(RegionGrid grid, SaveBank bank)
    {
        ArgumentNullException.ThrowIfNull(grid); ArgumentNullException.ThrowIfNull(bank);
        // The copy leaves the caller's grid untouched.
        var live = new RegionGrid(grid.Bytes.ToArray());
        // The block holds two bit planes of PlaneSize bytes each: the first for flag 64 and the
        // second for flag 128.
        if (!bank.Blocks.TryGetValue(MapFlags, out byte[]? plane) || plane.Length < PlaneSize * 2)
            throw new InvalidDataException("The save has no complete map flag block.");
        // Cells are counted with x outer and y inner, so cell = x*98 + y; 128*98 = 12544 bits,
        // exactly 1568 bytes. For x=1, y=2, cell 100 falls in byte 12, bit 4.
        const int width = 128, height = 98;
        int cell = 0;
        for (int x = 0; x < width; x++)
            for (int y = 0; y < height; y++, cell++)
            {
                int mask = 1 << (cell % 8);
                Apply(live, x, y, 64, (plane[cell / 8] & mask) != 0);
                Apply(live, x, y, 128, (plane[PlaneSize + cell / 8] & mask) != 0);
            }
        return live;
    }

    static void Apply(RegionGrid map, int x, int y, byte flag, bool on)
    {
        // Flags are cleared as well as set, so the saved state replaces the grid's bits instead of
        // adding to them.
        if (on) RegionGrid.SetFlag(map, x, y, flag); else RegionGrid.ClearFlag(map, x, y, flag);
    }

    static OrderTable ReadOrders(SaveBank bank)
    {
        // 912 bytes is 48 slots of 19 bytes each.
        if (!bank.Blocks.TryGetValue(Orders, out byte[]? order) || order.Length != 912)
            throw new InvalidDataException($"The save has no order block of {912} bytes.");
        // Without a usable ActiveOrderHead word, the active slot is the first slot whose byte 17
        // is 0xFF and whose byte 18 is not, or -1 if no slot matches. Slot 3 starts at 57, so its
        // bytes 74 and 75 are tested.
        int active = Word(bank, ActiveOrderHead) ?? Enumerable.Range(0, 48).Select(slot => slot * 19).Where(at => order[at + 17] == 0xFF && order[at + 18] != 0xFF).Select(at => at / 19).DefaultIfEmpty(-1).First();
        return new OrderTable((byte[])order.Clone(), active, new byte[288]);
    }

    /// <summary>
    /// Anything other than exactly 1344 bytes yields an empty table, without an error.
    /// </summary>
    static PathTable ReadPaths(SaveBank bank) =>
        !bank.Blocks.TryGetValue(PathBlock, out byte[]? bytes) || bytes.Length != 1344 ? new() : new((byte[])bytes.Clone());

    static EffectTable ReadEffects(SaveBank bank)
    {
        // A missing or wrongly sized list (192 ten-byte entries) or count gives an empty table,
        // but a count outside 0 to 192 throws.
        if (!bank.Blocks.TryGetValue(EffectList, out byte[]? list) || !bank.Blocks.TryGetValue(EffectCount, out byte[]? count) ||
            list.Length != 192 * 10 || count.Length != 2) return new();
        short active = BinaryPrimitives.ReadInt16LittleEndian(count);
        if (active is < 0 or > 192) throw new InvalidDataException($"The save holds {active} effects; the list takes {192}.");
        return new((byte[])list.Clone(), active);
    }

    internal static void ReadSpellMemory(SaveBank bank, GameWorld world)
    {
        // All four blocks must be present at exactly 552, 136, 28 and 120 bytes; otherwise spell
        // memory is left as it is.
        if (bank.Blocks.TryGetValue(SpellBytesBlock, out byte[]? spells) && bank.Blocks.TryGetValue(PsionicBytesBlock, out byte[]? psionics) &&
            bank.Blocks.TryGetValue(SphereBlockNumber, out byte[]? spheres) && bank.Blocks.TryGetValue(CounterBlockNumber, out byte[]? counters) &&
            spells.Length == 23 * 24 && psionics.Length == 17 * 8 && spheres.Length == 28 && counters.Length == 12 * 10)
            world.Spells.Load(spells, psionics, spheres, counters);
    }

    internal static void ReadTime(SaveBank bank, GameWorld world)
    {
        // The count block holds two words: the first queue's count at offset 0 and the second's at
        // offset 2.
        if (bank.Blocks.TryGetValue(QueuedEventsFirst, out byte[]? first) && bank.Blocks.TryGetValue(QueuedEventsSecond, out byte[]? second) &&
            bank.Blocks.TryGetValue(QueuedEventCounts, out byte[]? counts) &&
            first.Length == SaveBlocks.Get(QueuedEventsFirst).Capacity && second.Length == SaveBlocks.Get(QueuedEventsSecond).Capacity && counts.Length == 4)
        {
            // The pool is optional and is passed only when it is exactly 252 bytes.
            bank.Blocks.TryGetValue(QueuedEffects, out byte[]? pool);
            world.Time.Load(first, second, BinaryPrimitives.ReadInt16LittleEndian(counts), BinaryPrimitives.ReadInt16LittleEndian(counts.AsSpan(2)),
                pool is { Length: 252 } ? pool : null);
        }
    }

    /// <summary>The four .SAV blocks a save needs to carry the world's queued events along.</summary>
    public static IReadOnlyDictionary<int, byte[]> TimeBlocks(GameWorld world)
    {
        ArgumentNullException.ThrowIfNull(world);
        var counts = new byte[4];
        // Counts are written in the layout that ReadTime reads, cast to short.
        BinaryPrimitives.WriteInt16LittleEndian(counts, (short)world.Time.Queue.Count(DuplicateQueue.First));
        BinaryPrimitives.WriteInt16LittleEndian(counts.AsSpan(2), (short)world.Time.Queue.Count(DuplicateQueue.Second));
        return new Dictionary<int, byte[]> { [QueuedEffects] = world.Time.Pool.ToBlock(), [QueuedEventsFirst] = world.Time.Queue.Rows(DuplicateQueue.First), [QueuedEventsSecond] = world.Time.Queue.Rows(DuplicateQueue.Second), [QueuedEventCounts] = counts };
    }

    static NpcStatuses ReadStatuses(SaveBank bank) =>
        !bank.Blocks.TryGetValue(Statuses, out byte[]? bytes) || bytes.Length != 51 ? new() : new((byte[])bytes.Clone());

    /// <summary>
    /// Block 8 is copied into a 10000-byte buffer; a longer block is cut short, and a shorter or
    /// missing one leaves zeros.
    /// </summary>
    static byte[] ReadVisible(SaveBank bank) { var visible = new byte[10000]; if (bank.Blocks.TryGetValue(8, out byte[]? bytes)) bytes.AsSpan(0, Math.Min(bytes.Length, visible.Length)).CopyTo(visible); return visible; }

    /// <summary>
    /// Returns null for a missing block or one under 2 bytes, so callers can skip it.
    /// </summary>
    static short? Word(SaveBank bank, int number) => bank.Blocks.TryGetValue(number, out byte[]? bytes) && bytes.Length >= 2 ? BinaryPrimitives.ReadInt16LittleEndian(bytes) : null;

    static int? Long(SaveBank bank, int number) => bank.Blocks.TryGetValue(number, out byte[]? bytes) && bytes.Length >= 4 ? BinaryPrimitives.ReadInt32LittleEndian(bytes) : null;

    static CatalogFreeLists ReadFreeLists(SaveBank bank, ObjectStore objects)
    {
        var lists = new CatalogFreeLists(objects);
        // The lists are restored only when all six words are present; otherwise the new
        // CatalogFreeLists is returned unchanged.
        if (Word(bank, OrderSlotsHead) is short orderSlots && Word(bank, ReservedHead) is short reservedSlots && Word(bank, ActorsHead) is short actorsHead &&
            Word(bank, ReservedCount) is short reservedCount && Word(bank, ActorsCount) is short actorCount && Word(bank, ItemsHead) is short itemsHead)
        {
            lists.Restore(orderSlots, reservedSlots, actorsHead, reservedCount, actorCount);
            objects.FreeItemRecord = itemsHead;
        }
        return lists;
    }

    internal static void ReadRegisters(SaveBank bank, WorldRegisters registers)
    {
        foreach (var (x, swap) in RegisterBlocks)
            if (Word(bank, swap) is short value) registers.Write(x, value);
        // Money and time are read only from blocks of at least 4 bytes; otherwise the registers
        // keep their values.
        if (Long(bank, Money) is int money) registers.Money = money;
        if (Long(bank, Time) is int seconds) registers.Time = seconds;
    }

    static TriggerTable ReadTriggers(SaveBank bank)
    {
        // A missing pool, a size other than 2600 bytes, or a missing free head yields a new table
        // of 200.
        if (!bank.Blocks.TryGetValue(TriggerPool, out byte[]? pool) || pool.Length != 2600 || Word(bank, TriggerFreeHead) is not short free) return new(200);
        var heads = new Dictionary<TriggerList, short>();
        // Sorting the values ties the i-th list to block 51+i; a missing head becomes -1.
        var lists = Enum.GetValues<TriggerList>().Order().ToArray();
        for (int i = 0; i < lists.Length; ++i) heads[lists[i]] = Word(bank, FirstTriggerHead + i) ?? -1;
        return new((byte[])pool.Clone(), free, heads);
    }

    /// <summary>Installs the GPL name ids that a restored order table and trigger pool carry.</summary>
    public static void DecodeScriptReferences(GffArchive gplData, OrderTable orders, TriggerTable triggers, bool includeGlobals = true)
    {
        ArgumentNullException.ThrowIfNull(gplData); ArgumentNullException.ThrowIfNull(orders); ArgumentNullException.ThrowIfNull(triggers);
        byte[]? table = gplData.ReadChunk(ReferenceType, 1);
        // Rows are 6 bytes: id, name and chunk as three little-endian shorts. With no table, or
        // less than one row, nothing changes.
        if (table is null || table.Length < 6) return;
        // Integer division drops any trailing partial row.
        short count = (short)(table.Length / 6);
        (short Name, short Chunk)? Lookup(short id)
        {
            // A linear scan in which the first row with a matching id wins.
            for (int i = 0; i < count; ++i)
                if (BinaryPrimitives.ReadInt16LittleEndian(table.AsSpan(i * 6)) == id)
                    return (BinaryPrimitives.ReadInt16LittleEndian(table.AsSpan(i * 6 + 2)), BinaryPrimitives.ReadInt16LittleEndian(table.AsSpan(i * 6 + 4)));
            return null;
        }
        // Walks the order list from Head; the sbyte cast turns a 0xFF link into -1, which ends the
        // loop. Each order has two entries, selected by down.
        for (int at = orders.Head; at != -1; at = (sbyte)orders.Next(at))
            for (int i = 0; i < 2; ++i)
            {
                bool down = i == 1;
                if (Lookup((short)orders.Entry(at, down)) is { } p) orders.SetScript(at, down, p.Name, p.Chunk);
            }
        if (includeGlobals)
            for (int i = 0; i < 200; ++i)
            {
                var (script, chunk) = triggers.Script(i);
                // Triggers with script 0 are skipped, and a matched entry passes chunk before name
                // to SetScript.
                if (script != 0 && Lookup((short)chunk) is { } p) triggers.SetScript(i, p.Chunk, p.Name);
            }
    }
}
