/*
 * Round-trips a save game. It loads the test save into a world, changes the money and a map flag,
 * serializes the world through its region banks, parses the written archive as a new save, and
 * loads it again. The asserts then compare caption, region, money, flag, actors, catalog and
 * visible objects between the two worlds.
 */
using DarkSun.Content.Gff;
using DarkSun.Core.Scripting;
using DarkSun.Core.World;
using DarkSun.Core.World.Regions;
using DarkSun.Persistence;

namespace DarkSun.Tests.Persistence;

public class SaveGameTests
{
    /// <summary>No script runs here, so the games get no text window.</summary>
    private static PlayedGame Load(TestGame game, SaveGame save) =>
        GameSetup.Load(game.Folder, save.Banks[0], save, null!, new LoggedScriptWorld(_ => { }), NullRegionHost.Instance);

    [Fact]
    public void WrittenSaveReadsBackWithTheSameWorld()
    {
        using var game = new TestGame();
        PlayedGame first = Load(game, SaveGame.Read(GffArchive.Parse(File.ReadAllBytes(game.SavePath))));
        GameWorld world = first.World;
        world.Registers.Money = 4321;
        // Sets bit 0x80 on map cell (3, 2); GetFlag80 reads it back after reload.
        RegionGrid.SetFlag(world.Map, 3, 2, 0x80);

        var banks = (RegionBanks)world.Regions.Banks;
        // Serialize writes slot 0 with the caption "Test" into the banks' working archive, which
        // is then re-read as if from disk.
        Assert.True(banks.Serialize(world, 0, "Test"u8.ToArray()));
        SaveGame written = SaveGame.Read(GffArchive.Parse(banks.Working.ToArchive().ToBytes()));
        GameWorld read = Load(game, written).World;

        Assert.Equal("Test", written.CaptionText);
        Assert.Equal(TestGame.Region, read.Region);
        Assert.Equal(4321, read.Registers.Money);
        Assert.Equal(0x80, RegionGrid.GetFlag80(read.Map, 3, 2));
        Assert.Equal(world.Actors.Records.ToArray(), read.Actors.Records.ToArray());
        Assert.Equal(world.Objects.Catalog.ToArray(), read.Objects.Catalog.ToArray());
        Assert.Equal(world.Resolver.Visible.Count, read.Resolver.Visible.Count);
        Assert.Equal(world.Resolver.Visible.Get(0), read.Resolver.Visible.Get(0));
    }
}
