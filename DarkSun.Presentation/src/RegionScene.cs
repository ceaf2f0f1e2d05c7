using DarkSun.Content.Gff;
using DarkSun.Content.Graphics;
using DarkSun.Content.World;

namespace DarkSun.Presentation;

/// <summary>
/// A full 128×98-cell region composed from its GFF parts, for the room-catalogue preview
/// (<c>RegionView</c>): the ground-tile grid, the per-cell wall art at its base rows, and the placed
/// objects (trees, crags, debris) in the artist's sorted depth order. Composition is ResolveRoom
/// (Region.cs of the RE, <c>&lt;00490..00500&gt;</c>), simplified: no hex pixel masking, no wall
/// owner/half terrain join, no switch states, creatures, or references.
/// </summary>
public sealed class RegionScene
{
    /// The engine's hex cell is 16 pixels; a region is 128×98 cells.
    public const int CellSize = 16;

    /// <summary>
    /// Instances come only from Compose, so Region, Canvas and Palette always match one region.
    /// </summary>
    private RegionScene(RegionMap region, IndexedCanvas canvas, Palette palette)
    {
        Region = region;
        Canvas = canvas;
        Palette = palette;
    }

    public RegionMap Region { get; }
    public IndexedCanvas Canvas { get; }
    public Palette Palette { get; }

    /// <param name="regionArchive"><c>{pwRegionNumber}Region.GFF</c> — region.cs <c>&lt;00488&gt;</c>.</param>
    /// <param name="shared"><c>GPLDATA.GFF</c> (palettes, tiles, walls).</param>
    /// <param name="objects"><c>OBJDATA.GFF</c> (bitmaps).</param>
    public static RegionScene Compose(GffArchive regionArchive, GffArchive shared, GffArchive objects)
    {
        ArgumentNullException.ThrowIfNull(regionArchive);
        ArgumentNullException.ThrowIfNull(shared);
        ArgumentNullException.ThrowIfNull(objects);

        var region = RegionMap.Read(regionArchive);
        // The palette is keyed by the region id, and a missing one fails the whole compose.
        var paletteBytes = shared.ReadChunk(Palette.PaletteType, region.Id)
            ?? throw new InvalidDataException($"GPLDATA.GFF has no palette for region {region.Id}.");
        var palette = Palette.Read(paletteBytes);

        // 128 × 16 = 2048 wide and 98 × 16 = 1568 high, one pixel cell per map cell.
        var canvas = new IndexedCanvas(2048, 1568);

        // The order matters: later draws overwrite, so walls land over tiles and objects over
        // both.
        DrawTiles(canvas, region, regionArchive);
        DrawWalls(canvas, region, shared);
        DrawObjects(canvas, region, objects);

        return new RegionScene(region, canvas, palette);
    }

    private static void DrawTiles(IndexedCanvas canvas, RegionMap region, GffArchive archive)
    {
        // Every tile in the archive is decoded up front. A cell naming an absent tile id throws in
        // the loop below.
        var tiles = archive.Chunks(Bitmap.TileType).ToDictionary(c => c.Id, c => Bitmap.Read(archive.Read(c)).Frames[0].ToImage());

        for (var y = 0; y < 98; y++)
            for (var x = 0; x < 128; x++)
                canvas.Draw(tiles[region.Tile(x, y)], x * CellSize, y * CellSize, false);
    }

    private static void DrawWalls(IndexedCanvas canvas, RegionMap region, GffArchive shared)
    {
        // A missing wall chunk is cached as null, so it is looked up once and then skipped.
        var cache = new Dictionary<int, IndexedImage?>();

        for (var y = 0; y < 98; y++)
            for (var x = 0; x < 128; x++)
            {
                // A cell with no wall yields no id. A 40-px wall in row 10 is drawn from 176 − 40
                // = 136, rising into the rows above.
                if (Walls.WallId(region.Id, region.Grid.Wall(x, y)) is not { } id)
                    continue;

                if (!cache.TryGetValue(id, out var image))
                {
                    var chunk = shared.ReadChunk(Walls.WallType, id);
                    cache[id] = image = chunk is null ? null : Bitmap.Read(chunk).Frames[0].ToImage();
                }

                // Every wall lands with its bottom on the bottom row of its own cell.
                if (image is not null)
                    canvas.Draw(image, x * CellSize, (y + 1) * CellSize - image.Height, false);
            }
    }

    private static void DrawObjects(IndexedCanvas canvas, RegionMap region, GffArchive objects)
    {
        var definitions = ObjectDefinition.ReadAll(objects);
        var cache = new Dictionary<int, IndexedImage>();

        // ResolveRoom: Qsort on the object depth (y), then placed in that order.
        foreach (var placement in region.Placements.OrderBy(p => p.Y))
        {
            // OrderBy is stable, so placements with equal Y keep their stored order, the later one
            // drawn on top. Unknown ids and bitmap 0 draw nothing.
            if (placement.ObjectId is not { } id || !definitions.TryGetValue(id, out var definition)
                || definition.BitmapId == 0)
                continue;

            // Keyed by bitmap id, so objects sharing art decode it once.
            if (!cache.TryGetValue(definition.BitmapId, out var image))
                cache[definition.BitmapId] = image = Bitmap.Read(
                    objects.ReadChunk(Bitmap.BitmapType, definition.BitmapId)!).Frames[0].ToImage();

            // The image is raised by YOffset from the placement's depth row.
            canvas.Draw(image, placement.X, placement.Y - placement.YOffset, placement.Mirrored);
        }
    }
}
