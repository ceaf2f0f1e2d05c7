using System.Buffers.Binary;
using DarkSun.Content.Gff;
using DarkSun.Core.World;
using DarkSun.Core.World.Regions;

namespace DarkSun.Content.World;

/// <summary>
/// A region's map, read from its archive: the terrain cells, the ground tile of every cell and the
/// objects placed on it. No tag for these chunks appears elsewhere in the code, so the plainest is
/// chosen: three types, each keyed by the region number as the region's palette is —
/// <c>RMAP</c> the 128×98 terrain cells (required), <c>TMAP</c> the 128×98 tile ids and
/// <c>PLAC</c> the 8-byte placement records (both optional). Cells run row by row.
/// </summary>
public sealed class RegionMap
{
    public static readonly GffTag GridType = GffTag.Parse("RMAP");
    public static readonly GffTag TileMapType = GffTag.Parse("TMAP");
    public static readonly GffTag PlacementType = GffTag.Parse("PLAC");

    /// <summary>A placed object: its position, how far its image is raised, the definition it
    /// names (null for a record owned by an actor) and whether it is drawn mirrored.</summary>
    public readonly record struct Placement(int X, int Y, int YOffset, int? ObjectId, bool Mirrored);

    private RegionMap(int id, RegionGrid grid, byte[]? tiles, byte[]? placements)
    {
        Id = id;
        Grid = grid;
        Tiles = tiles;
        PlacementBytes = placements;
        var list = new List<Placement>();
        // Each record is X u16, Y u16, Z s8, flags u8, owner s16: a negative owner is a
        // definition id, and flag 0x80 mirrors the image.
        for (int at = 0; placements is not null && at + 8 <= placements.Length; at += 8)
        {
            ReadOnlySpan<byte> record = placements.AsSpan(at, 8);
            short owner = BinaryPrimitives.ReadInt16LittleEndian(record.Slice(6));
            list.Add(new Placement(BinaryPrimitives.ReadUInt16LittleEndian(record),
                BinaryPrimitives.ReadUInt16LittleEndian(record.Slice(2)), (sbyte)record[4],
                owner < 0 ? -owner : null, (record[5] & 0x80) != 0));
        }
        Placements = list;
    }

    /// <summary>The region number: the key of its map chunks, its palette and its walls.</summary>
    public int Id { get; }

    /// <summary>The terrain cells.</summary>
    public RegionGrid Grid { get; }

    /// <summary>The tile id of every cell, row * 128 + column; null when the archive has none.</summary>
    public byte[]? Tiles { get; }

    /// <summary>The placement records as stored; null when the archive has none.</summary>
    public byte[]? PlacementBytes { get; }

    public IReadOnlyList<Placement> Placements { get; }

    /// <summary>The tile id at a cell; 0 without tiles.</summary>
    public int Tile(int x, int y) => Tiles is null ? 0 : Tiles[(y * RegionGrid.Width) + x];

    /// <summary>The map of a region archive; one without a terrain chunk throws InvalidDataException.</summary>
    public static RegionMap Read(GffArchive region)
    {
        ArgumentNullException.ThrowIfNull(region);
        GffChunk grid = region.Chunks(GridType).Cast<GffChunk?>().FirstOrDefault()
            ?? throw new InvalidDataException("The region archive has no map.");
        return new RegionMap(grid.Id, new RegionGrid(region.Read(grid).ToArray()),
            region.ReadChunk(TileMapType, grid.Id), region.ReadChunk(PlacementType, grid.Id));
    }
}

/// <summary>The regions' grids and placements, read from their archives.</summary>
public sealed class RegionMapSource(Func<int, GffArchive> regions) : IRegionSource
{
    /// <summary>A fresh grid on each call, so the live map never changes the archive's.</summary>
    public RegionGrid Grid(int region) => RegionMap.Read(regions(region)).Grid;

    public byte[] Placements(int region) => RegionMap.Read(regions(region)).PlacementBytes;
}
