/*
 * Builds the actor-creation object graph for a GameWorld from its resolver, object store, engine
 * and map, and stores the pieces on the world: Creation, the view caches, Cloning, ItemFactory and
 * the trade instantiator. One free-list set, record pool, instantiator and builder are shared by
 * every piece. Free lists that were not restored are rebuilt before any of these objects is
 * constructed.
 */
using DarkSun.Core.Objects;
using DarkSun.Core.Scripting;

namespace DarkSun.Core.World;

public static class ActorCreationServices
{
    /// <summary>
    /// Wires the actor-creation path — object creation, placement, visibility and
    /// introduction — onto a world.
    /// </summary>
    public static ActorFactory Attach(GameWorld world, IResourceSource resources,
                                      IReclaimer? reclaimer = null,
                                      IArrivalEvents? arrivals = null) =>
        Attach(world, resources, reclaimer, arrivals, out _);

    /// <summary>
    /// This overload also hands back the builder; the overload above discards it.
    /// </summary>
    public static ActorFactory Attach(GameWorld world, IResourceSource resources,
        IReclaimer? reclaimer, IArrivalEvents? arrivals, out ActorBuilder builder)
    {
        // A null reclaimer becomes the shared no-op instance, so every consumer below receives a
        // non-null one.
        reclaimer ??= NoReclaimer.Instance;
        VisibleObjects visible = world.Resolver.Visible;
        CatalogFreeLists freeLists = world.Resolver.FreeLists;
        // Difficulty is read through a delegate, so the pools see the world's current value at
        // each call rather than its value at attach time.
        var pools = new RecordPools(world.Objects) { Reclaimer = reclaimer, DifficultySource = () => world.Difficulty };
        // Free lists that were not restored are rebuilt, together with the item list.
        if (!freeLists.Restored) { freeLists.Rebuild(); pools.RebuildItemList(); }
        var graphs = new ObjectGraphs(world.Objects, freeLists, pools);

        ActorAnimations animations = world.Engine.Animations;
        var cache = new AnimationCache(resources, animations);
        var instantiator = new RdffInstantiator(world.Objects, freeLists, pools, graphs,
            new ItemSlots(pools, graphs), resources, reclaimer, world.Paths);
        builder = new ActorBuilder(world.Objects, world.Actors, visible, freeLists,
            world.Resolver, resources, instantiator, new ActorAnimationBinding(world.Actors, cache, animations, world.Bitmaps), world.Engine.Animations, cache, pools, reclaimer);
        // The map is passed as a delegate too, so occupancy and placement follow a replaced map.
        var occupancy = new TileOccupancy(world.Objects, world.Actors, () => world.Map);
        var creation = new ActorCreation(builder, world.Actors, visible, world.Objects,
            occupancy, world.Registers, reclaimer, arrivals ?? NoArrivalEvents.Instance);
        world.Creation = creation;
        var cache2 = new ViewportCaches(builder, visible, world.Actors, world.Bitmaps);
        world.Engine.View.Caches = cache2;

        var factory = new ActorFactory(instantiator, graphs, world.Objects, creation, reclaimer);
        // Cloning pops slots from the same free lists and resolver the builder uses, and creates
        // clones through the factory built just above.
        world.Cloning = new ActorCloning(freeLists, world.Resolver, world.Registers,
            new PlacementSearch(() => world.Map, world.Engine.View,
                new LineObstruction(world.Obstructed)), factory);
        world.ItemFactory = factory;
        world.ItemTrade.Instantiate = instantiator.Instantiate;

        // The encounter catalogue, read only when no caller supplied one.
        world.Encounters ??= resources.Read(ResourceKind.Encounters, 1) is { } encounter
            ? new MonsterEncounters(world.Objects, encounter, () => world.Random.Next()) { RegionSource = () => world.Region }
            : null;

        return factory;
    }

}
