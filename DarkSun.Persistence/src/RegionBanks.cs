using DarkSun.Content.Gff;
using DarkSun.Core.Objects;
using DarkSun.Core.World;
using DarkSun.Core.World.Regions;
using DarkSun.Core.Scripting;

namespace DarkSun.Persistence;

/// <summary>
/// Reading and writing the save banks in the game files. Bank 0 is restored together with the
/// rest of the game; every other bank restores one region's tables and rebuilds its objects.
/// </summary>
public sealed class RegionBanks : IRegionBanks
{
    private readonly GffArchive _gplData;
    private readonly Func<int, GffArchive> _regions;
    private readonly IResourceSource _resources;
    private readonly ScriptVariables? _variables;

    public RegionBanks(SaveGame working, GffArchive gplData, Func<int, GffArchive> regions,
        IResourceSource resources, ScriptVariables? variables = null)
    {
        Working = working ?? throw new ArgumentNullException(nameof(working));
        _gplData = gplData ?? throw new ArgumentNullException(nameof(gplData));
        _regions = regions ?? throw new ArgumentNullException(nameof(regions));
        _resources = resources ?? throw new ArgumentNullException(nameof(resources));
        _variables = variables;
    }

    // Engine block images by block number (the caller supplies them).
    public Func<int, byte[]>? EngineBlocks { get; set; }

    /// <summary>The in-progress save (the original's working copy).</summary>
    public SaveGame Working { get; private set; }

    /// <summary>
    /// A bank counts only when all of blocks 1 to 16 are present. A partially written bank is
    /// treated as absent.
    /// </summary>
    public bool Has(int bank) => Working.Banks.TryGetValue(bank, out var b) && Enumerable.Range(1, SaveBlocks.BlocksInOtherBanks).All(b.Blocks.ContainsKey);

    /// <summary>Serialises the bank into the working save, keeping its caption.</summary>
    public bool Serialize(GameWorld world, int bank) => Serialize(world, bank, null);

    /// <summary>Serialises the bank into the working save.
    /// <paramref name="caption"/> is written into <c>BANK.GFF</c>'s <c>BASE</c> chunk, which is what
    /// the game's loading list shows for the save (see <see cref="SaveGame.WithCaption"/>); null
    /// keeps the one already there.</summary>
    public bool Serialize(GameWorld world, int bank, byte[]? caption)
    {
        ArgumentNullException.ThrowIfNull(world);
        // Existing is null for a bank that has never been written to the working save.
        Working.Banks.TryGetValue(bank, out var existing);   // where the variables live when nothing was changed this session
        var written = SavedBanks.Serialize(world, _gplData, bank, existing, _variables, EngineBlocks);

        // The title is its own chunk, not one of the eight - see SaveGame.WithCaption.
        var after = Working.WithBank(written);
        Working = caption is null ? after : after.WithCaption(caption);
        // Always true; failures surface as exceptions from SavedBanks.Serialize.
        return true;
    }

    public bool RestoreGame(GameWorld world, SaveGame save)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(save);
        // Without bank 0, nothing is touched, Working included.
        if (!save.Banks.TryGetValue(0, out var bank0)) return false;
        // Working is replaced before the world is loaded, so a throw part way leaves Working on
        // the new save.
        Working = save;

        // The bank is decoded into a separate world with fresh registers and a script world that
        // discards its log. The region archive is the one named by bank 0's region number.
        var read = SavedWorld.Read(bank0, _gplData, _regions(SavedWorld.RegionNumber(bank0)),
            new WorldRegisters(), new LoggedScriptWorld(_ => { }));
        LoadTables(world, read);
        world.Triggers.Load(read.Triggers);
        // Effects load only when both the live and the saved world have a table. Otherwise the
        // current effects are kept.
        if (world.Effects is { } effects && read.Effects is { } savedEffects)
            effects.Table.Load(savedEffects.Table);
        world.Statuses = read.Statuses;
        // The clock and the spell memory come off this bank's chunks.
        SavedWorld.ReadTime(bank0, world);
        SavedWorld.ReadSpellMemory(bank0, world);
        SavedWorld.ReadRegisters(bank0, world.Registers);
        // Script variables are copied only when a ScriptVariables was supplied.
        _variables?.CopyFrom(SavedScriptVariables.Read(bank0));

        world.Region = read.Region;
        world.Map = read.Map;

        // The other region records are recreated before the rebuild.
        world.Regions.Archive.Clear();
        // The archive is cleared first so no record from the previous game survives. Every chunk
        // in Others must carry a type, or Value throws.
        foreach (var chunk in save.Others)
            world.Regions.Archive.Restore(chunk.Type!.Value, chunk.Id, chunk.Bytes);
        LoadRebuild.RestoreBank(world, Builder(world));
        // Invalidation runs only on a full game restore, not on a single region bank.
        LoadRebuild.Invalidate(world);
        return true;
    }

    public bool Restore(GameWorld world, int bank)
    {
        ArgumentNullException.ThrowIfNull(world);
        if (bank == 0) return false;   // bank 0 is restored by RestoreGame
        if (!Has(bank))
        {
            // No snapshot for this region: only the tail of the rebuild runs.
            LoadRebuild.RestoreTail(world);
            return false;
        }
        var image = Working.Banks[bank];
        // The region archive is chosen by bank number, so bank n reads region n.
        var read = SavedWorld.Read(image, _gplData, _regions(bank),
            new WorldRegisters(), new LoggedScriptWorld(_ => { }));
        LoadTables(world, read);
        // Without a map of its own, the bank's live map is taken from the current one.
        world.Map = read.Map ?? (world.Map is null ? null : SavedWorld.LiveMap(world.Map, image));
        LoadRebuild.RestoreBank(world, Builder(world));
        return true;
    }

    // The tables read from the bank, into the destination world.
    private static void LoadTables(GameWorld world, GameWorld read)
    {
        // Only the item, combatant and character pools are carried over.
        world.Objects.Load(read.Objects.Catalog, new Dictionary<ObjectKind, byte[]>
        {
            [ObjectKind.Item] = read.Objects.Pool(ObjectKind.Item),
            [ObjectKind.Combatant] = read.Objects.Pool(ObjectKind.Combatant),
            [ObjectKind.Character] = read.Objects.Pool(ObjectKind.Character),
        });
        world.Objects.FreeItemRecord = read.Objects.FreeItemRecord;
        world.Actors.Load(read.Actors.Records);
        world.Orders.Load(read.Orders.Records, read.Orders.Head);
        world.Paths.Load(read.Paths.Records);
        world.Resolver.Visible.Load(read.Resolver.Visible.Records);
        var f = read.Resolver.FreeLists;
        // Heads are restored for the order-slot, reserved and actor lists, counts only for reserved
        // and actors.
        world.Resolver.FreeLists.Restore(f.Head(CatalogList.OrderSlots), f.Head(CatalogList.Reserved),
            f.Head(CatalogList.Actors), f.Count(CatalogList.Reserved), f.Count(CatalogList.Actors));
    }

    // The world's own builder, or one attached for it when it has none.
    private ActorBuilder Builder(GameWorld world)
    {
        var builder = world.Creation?.Builder;
        // Attaching creation services sets the builder through the out parameter, so a later call
        // finds world.Creation's own.
        if (builder is null)
            ActorCreationServices.Attach(world, _resources, ObjectReclaimer.For(world), null, out builder);
        return builder;
    }
}
