using DarkSun.Content;
using DarkSun.Content.Gff;
using DarkSun.Content.Scripting;
using DarkSun.Content.World;
using DarkSun.Core.Scripting;
using DarkSun.Core.World;
using DarkSun.Core.World.Regions;

namespace DarkSun.Persistence;

/// <summary>A game set up to be played: its world, the archives it reads, and the scripts over it.</summary>
/// <param name="Shared">GPLDATA.GFF: the scripts, the object layout, the palettes and walls.</param>
/// <param name="Objects">SEGOBJEX.GFF: the object definitions and their bitmaps.</param>
/// <param name="Resource">RESOURCE.GFF: the interface's art, text and region data.</param>
/// <param name="Regions">The region archives by number, each opened once.</param>
public sealed record PlayedGame(GameWorld World, GffArchive Shared, GffArchive Objects, GffArchive Resource,
    ScriptMachine Machine, ScriptEvents Events, WorldUpdate Update, Func<int, GffArchive> Regions)
{
    /// <summary>The archive of a region (RGN{n}.GFF).</summary>
    public GffArchive RegionArchive(int region) => Regions(region);
}

/// <summary>Sets a game up from a game folder and a save bank.</summary>
public static class GameSetup
{
    /// <summary>
    /// Reads the world out of <paramref name="bank"/> over the folder's archives, rebuilds its
    /// actors, and wires the region banks (over the working <paramref name="save"/>), the region
    /// maps, the host and the scripts.
    /// </summary>
    public static PlayedGame Load(string folder, SaveBank bank, SaveGame save, IScriptText text,
        LoggedScriptWorld played, IRegionHost host)
    {
        GffArchive shared = GameFiles.Open(folder, "GPLDATA.GFF");
        GffArchive objects = GameFiles.Open(folder, "SEGOBJEX.GFF");
        GffArchive resource = GameFiles.Open(folder, "RESOURCE.GFF");
        var opened = new Dictionary<int, GffArchive>();
        GffArchive Region(int region) => opened.TryGetValue(region, out GffArchive? archive)
            ? archive : opened[region] = GameFiles.Open(folder, GameFiles.RegionFileName(region));

        int saved = SavedWorld.RegionNumber(bank);
        GameWorld? world = null;
        // Records, definitions and animations come from the objects archive, else from the
        // current region's own archive; the region is the saved one until the world exists.
        var resources = new RegionResources(new RegionResources(NoResources.Instance, () => 0, _ => objects),
            () => world?.Region ?? saved, Region);
        ScriptVariables variables = SavedScriptVariables.Read(bank);
        world = SavedWorld.Restore(bank, shared, Region(saved), new WorldRegisters(), played, resources);
        // The other regions' records the save carries, as a full restore takes them.
        foreach (SaveChunk chunk in save.Others)
            world.Regions.Archive.Restore(chunk.Type.Value, chunk.Id, chunk.Bytes);
        world.Regions.Banks = new RegionBanks(save, shared, Region, resources, variables);
        world.Regions.Source = new RegionMapSource(Region);
        world.Regions.Host = host;

        GameWorld live = world;
        var machine = new ScriptMachine(new ScriptLibrary(shared),
            new ScriptHost(live.Registers, live.Objects, text, live, () => live.Random.Next()), variables);
        var events = new ScriptEvents(machine, live);
        return new PlayedGame(live, shared, objects, resource, machine, events, new WorldUpdate(live, events), Region);
    }

    /// <summary>A source with nothing in it, under the archive fallbacks.</summary>
    private sealed class NoResources : IResourceSource
    {
        public static readonly NoResources Instance = new();

        public byte[] Read(ResourceKind kind, int resource) => null;
    }
}
