using System.Buffers.Binary;
using DarkSun.Core.Objects;

namespace DarkSun.Core.World.Regions;

/// <summary>Moves the party and the waiting guests between regions through the transfer
/// archive (115:3223 and 115:338A). ACTR resources 1 to 4 of bank 0 hold the party members
/// and the later ones the guests; GRPH uses the same numbering.</summary>
public sealed class PartyTransfer
{
    GameWorld world;
    TransferArchive archive;

    /// <summary>
    /// Chunks 1 to 4 are the party. Waiting guest n is stored as chunk n+5, so the first guest is
    /// chunk 5.
    /// </summary>
    const int FirstTransferChunk = 5;
    const byte Occupied = 64;
    const int MaxVisible = 1250;
    const int ReferenceField = 5;
    const int LargestClass = 7;

    public PartyTransfer(GameWorld world, TransferArchive archive)
    {
        this.world = world;
        this.archive = archive;
        this._stash = new StashResources(archive);
    }

    ObjectGraphs? _graphs;
    RecordPools? _pools;
    RdffInstantiator? _instantiator;
    readonly StashResources _stash;
    RecordPools Pools => _pools ??= new RecordPools(world.Objects);
    ObjectGraphs Graphs => _graphs ??= new ObjectGraphs(world.Objects, world.Resolver.FreeLists, Pools);
    RdffInstantiator Instantiator => _instantiator ??= new RdffInstantiator(world.Objects,
        world.Resolver.FreeLists, Pools, Graphs, new ItemSlots(Pools, Graphs), _stash,
        NoReclaimer.Instance, world.Paths);

    /// <summary>Stores the graph and record of every party member placed at the tile, then
    /// takes the members out of the visible list (115:3223).</summary>
    public bool Outgoing(int region, int tileX, int tileY)
    {
        var actors = world.Actors;
        var visible = world.Resolver.Visible;
        // Positions are saved here because the first loop may move members to the exit tile only
        // for the stored records. The second loop restores them before removal.
        var cached = new (ushort X, ushort Y)[4];
        for (int d = 0; d < 4; d++)
        {
            if (actors.VisibleIndex(d) == -1) continue;
            cached[d] = actors.CachedPosition(d);
            // Only the selected member moves to the tile, unless PlaceFollowers is set, in which
            // case all members do.
            if (world.Registers.SelectedActor == d || world.PlaceFollowers)
                actors.SetCachedPosition(d, (ushort)((tileX << 4) + 8),
                    (ushort)((tileY << 4) + 8));
            if (actors.Animation(d) >= 0)
            {
                var cache = world.Engine.Animations.Cache;
                if (cache is not null)
                {
                    // The animation is stored negated as its resource number, and the visible
                    // record loses its occupied bit before the record is written.
                    actors.SetAnimation(d, (short)-cache.Resource(actors.Animation(d)));
                    short index = actors.VisibleIndex(d);
                    var toggled = visible.Get(index);
                    toggled.Flags = (byte)(toggled.Flags & ~Occupied);
                    visible.Set(index, toggled);
                }
            }
            // The graph and record are written while the moved position is in place, so the stored
            // copy carries the exit tile.
            WriteGraph(d, region, d + 1);
            archive.Put("ACTR", 0, d + 1, actors.RecordBytes(d).ToArray());
        }
        // Removal waits for a second pass, so every member is written before any visible object is
        // removed.
        for (int d = 0; d < 4; d++)
        {
            if (actors.VisibleIndex(d) == -1) continue;
            actors.SetCachedPosition(d, cached[d].X, cached[d].Y);
            world.Removal.Remove(actors.VisibleIndex(d), 0, 0);
        }
        return true;
    }

    /// <summary>Restores the party and the waiting guests into the region (115:338A);
    /// returns whether a party member was placed.</summary>
    public bool Incoming(int region)
    {
        var actors = world.Actors;
        var visible = world.Resolver.Visible;
        // The number of waiting guests is read before any of them is placed.
        int waiting = Waiting(region);
        bool partyMoved = false;
        // Each guest owns its own resource; an empty one does not stop the later guests.
        _stash.Region = region;
        // Indices below 4 use the party slots directly. Guest d uses chunk d+1, matching Send's
        // id+5 when id is d-4.
        for (int d = 0; d < waiting + 4; d++)
        {
            int placed = d;
            if (d >= 4)
            {
                placed = world.Resolver.FreeLists.Pop(CatalogList.Actors);
                // 9999 means the actor free list is empty. Visible objects are dropped once and
                // the pop is retried. If it still fails, the method returns early and RGTP stays
                // in place.
                if (placed == 9999)
                {
                    new VisibleDropper(world, null).DropVisible(5, 1, 0);
                    placed = world.Resolver.FreeLists.Pop(CatalogList.Actors);
                }
                if (placed == 9999) return false;
            }
            bool retain = false;
            var record = archive.Get("ACTR", 0, d + 1);
            if (record is not null)
            {
                record.CopyTo(actors.RecordBytes(placed));
                if (actors.VisibleIndex(placed) != -1)
                {
                    var live = actors.RecordBytes(placed);
                    // Word 15 of the copied record is set to -1 before the visible object is
                    // built.
                    BinaryPrimitives.WriteInt16LittleEndian(live[15..],
                        -1);
                    var instance = Add(placed);
                    // Without a free visible slot the party cannot go on; a guest is released.
                    if (instance < 0)
                    {
                        if (d < 4)
                            throw new DarkSun.Core.Scripting.ScriptFatalException(
                                "The party cannot be given a visible object in the new region.");
                    }
                    else
                    {
                        // The graph is read through the stash, which uses the region set above.
                        if (Instantiator.Instantiate(placed, d + 1, -1) == -1)
                            throw new DarkSun.Core.Scripting.ScriptFatalException(
                                "The graph of a transferred actor is missing from the working archive.");
                        var v = visible.Get(instance);
                        // The class is capped at 7, so these flags range from 8 to 15.
                        v.Flags = (byte)(ClassOf(placed) + 8);
                        visible.Set(instance, v);
                        if (placed < 4)
                        {
                            world.Paths.SetDirection(d, 255);
                            world.Orders.Prepend(d);
                            partyMoved = true;
                        }
                        retain = true;
                    }
                }
            }
            // A guest slot that was not placed goes back to the free list; party slots are never
            // released.
            if (!retain && placed >= 4) world.Resolver.Release(placed);
        }
        // Deleting the count means the guests are restored only once. This runs only when every
        // guest was handled.
        archive.Delete("RGTP", region, 0);
        return partyMoved;
    }

    /// <summary>115:3561.</summary>
    public bool Send(int actor, int region, int pixelX, int pixelY)
    {
        // The new guest takes the next id, and the stored count becomes id+1.
        int id = Waiting(region);
        world.Actors.SetCachedPosition(actor, (ushort)pixelX, (ushort)pixelY);
        WriteGraph(actor, region, id + FirstTransferChunk);
        archive.Put("ACTR", 0, id + FirstTransferChunk, world.Actors.RecordBytes(actor).ToArray());
        var count = new byte[2];
        BinaryPrimitives.WriteInt16LittleEndian(count, (short)(id + 1));
        archive.Put("RGTP", region, 0, count);
        world.Removal.Remove(world.Actors.VisibleIndex(actor), 1, 0);
        return true;
    }

    /// <summary>
    /// A missing count, or one shorter than two bytes, means no guests are waiting.
    /// </summary>
    int Waiting(int region) => archive.Get("RGTP", region, 0) is { Length: >= 2 } b
        ? BinaryPrimitives.ReadInt16LittleEndian(b) : 0;

    /// <summary>The working copy of the record: position, direction, class flag and
    /// drawing origin (115:326B). No free visible slot is the original <c>-1</c> return.</summary>
    int Add(int actor)
    {
        var visible = world.Resolver.Visible;
        // At most 1250 visible objects can exist.
        if (visible.Count >= MaxVisible) return -1;
        var member = world.Actors.RecordBytes(actor);
        var (px, py) = world.Actors.CachedPosition(actor);
        // The sprite origin is recalculated before the record is turned into a visible object.
        ActorCreation.RecalculateSpriteOrigin(member);
        int index = visible.Add(new VisibleRecord(px, py, unchecked((sbyte)member[13]),
            8, (short)actor), world.Actors);
        // The new visible index is stored back so later lookups and removal find this object.
        world.Actors.SetVisibleIndex(actor, (short)index);
        return index;
    }

    /// <summary>116:1508.</summary>
    void WriteGraph(int actor, int region, int id)
    {
        archive.Put("GRPH", region, id, GraphBlob.Build(world, Graphs, actor));
    }

    /// <summary>107:32F1; the maximum class byte wins. No graph is the original collector's
    /// empty count, leaving a zero class.</summary>
    public int ClassOf(int actor)
    {
        var members = new byte[800];
        int count = Graphs.Collect(actor, members);
        int top = 0;
        for (int m = 0; m < count; m++)
        {
            var member = members.AsSpan(m * 10, 10);
            // Scratch entry 520 is pointed at each member so that field 5 can be read.
            world.Objects.SetEntry(520, (ObjectKind)member[2],
                BinaryPrimitives.ReadInt16LittleEndian(member[4..]));
            top = Math.Max(top, world.Objects.ReadField(520, ReferenceField));
        }
        return Math.Min(top, LargestClass);
    }

    /// <summary>Reads graph resources from the transfer archive for the region being entered.</summary>
    sealed class StashResources(TransferArchive archive) : IResourceSource
    {
        public int Region { get; set; }

        /// <summary>
        /// Only the record resources (the party graphs) come from the archive, under the region set by Incoming.
        /// </summary>
        public byte[]? Read(ResourceKind kind, int resource) =>
            kind == ResourceKind.Records ? archive.Get("GRPH", Region, resource) : null;
    }
}
