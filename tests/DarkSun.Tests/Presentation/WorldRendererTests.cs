/*
 * Renders the test region with WorldRenderer onto an IndexedCanvas and checks that sampled pixels
 * match each tile's colour.
 */
using DarkSun.Content;
using DarkSun.Core.World;
using DarkSun.Presentation;

namespace DarkSun.Tests.Presentation;

public class WorldRendererTests
{
    [Fact]
    public void A_region_archive_is_drawn_to_the_pixels_of_its_tiles()
    {
        using var game = new TestGame();
        var renderer = new WorldRenderer(GameFiles.Open(game.Folder, GameFiles.RegionFileName(TestGame.Region)),
            GameFiles.Open(game.Folder, "GPLDATA.GFF"), null, [GameFiles.Open(game.Folder, "SEGOBJEX.GFF")]);
        var canvas = new IndexedCanvas(WorldRenderer.ViewWidth, WorldRenderer.ViewHeight);
        // A view 40 by 24 pixels into the map: the first column and row of cells are cut by half.
        renderer.Draw(canvas, new VisibleObjects(), new ActorTable(new byte[ActorTable.Capacity * ActorTable.RecordSize]),
            null, 40, 24);
        // Samples every fifth pixel. Screen x maps to map cell (x + 40) / 16, so x = 0 falls in
        // cell 2 and y = 0 in cell (0 + 24) / 16 = 1.
        for (int y = 0; y < canvas.Height; y += 5)
        for (int x = 0; x < canvas.Width; x += 5)
            Assert.Equal(TestGame.Colour(TestGame.TileAt((x + 40) / 16, (y + 24) / 16)), canvas.Pixels[y * canvas.Width + x]);
        // Every canvas pixel must be marked as drawn, including those of the cut first row and
        // column.
        Assert.All(canvas.Covered, Assert.True);
    }
}
