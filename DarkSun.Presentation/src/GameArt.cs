using DarkSun.Content.Gff;
using DarkSun.Content.Graphics;
using DarkSun.Content.World;

namespace DarkSun.Presentation;

/// <summary>
/// The game's art, behind one interface: the active region's tiles and walls, and any
/// actor's sprites and object definitions, each read once and kept.
/// </summary>
public sealed class GameArt : IWorldArt
{
    private readonly GffArchive _region, _shared;
    private readonly int _regionId;
    private readonly GffArchive[] _bitmapArchives;
    /// <summary>
    /// Misses are kept as null too, so a chunk an archive lacks is looked up only once.
    /// </summary>
    private readonly Dictionary<int, IndexedImage?> _tiles = new(), _walls = new();
    private readonly Dictionary<int, Bitmap?> _bitmaps = new();
    private readonly Dictionary<(int, int), IndexedImage?> _sprites = new();
    private readonly Dictionary<int, ObjectDefinition?> _definitions = new();

    /// <summary>The art of a region, with its shared archive and the archives the bitmaps are in.</summary>
    public GameArt(GffArchive region, GffArchive shared, int regionId,
        params GffArchive[] bitmapArchives)
    {
        _region = region;
        _shared = shared;
        _regionId = regionId;
        _bitmapArchives = bitmapArchives;
    }

    /// <summary>A tile of the region's archive, its first frame; null when there is none.</summary>
    public IndexedImage? Tile(int id)
    {
        if (!_tiles.TryGetValue(id, out IndexedImage? tile))
        {
            _tiles[id] = tile = FirstFrame(_region.ReadChunk(Bitmap.TileType, id));
        }

        return tile;
    }

    /// <summary>A wall of the shared archive, by the region's wall index; null when there is none.</summary>
    public IndexedImage? Wall(int index)
    {
        if (!_walls.TryGetValue(index, out IndexedImage? wall))
        {
            _walls[index] = wall = Walls.WallId(_regionId, index) is { } id ? FirstFrame(_shared.ReadChunk(Walls.WallType, id)) : null;
        }

        return wall;
    }

    /// <summary>An actor's sprite in a frame — the actor's own bitmap, from the first of the archives that holds it.</summary>
    public IndexedImage? Sprite(int bitmapId, int frame)
    {
        if (_sprites.TryGetValue((bitmapId, frame), out IndexedImage? sprite))
        {
            return sprite;
        }

        if (!_bitmaps.TryGetValue(bitmapId, out Bitmap? bitmap))
        {
            // Select is lazy, so the archives are read in order only until one holds the chunk,
            // and earlier archives win.
            byte[]? bytes = _bitmapArchives.Select(a => a.ReadChunk(Bitmap.BitmapType, bitmapId))
                .FirstOrDefault(b => b is not null);
            _bitmaps[bitmapId] = bitmap = bytes is null ? null : DarkSun.Content.Graphics.Bitmap.Read(bytes);
        }

        // The bitmap is cached apart from its frames, so asking for another frame doesn't read or
        // decode it again. A missing frame is cached as null.
        return _sprites[(bitmapId, frame)] = bitmap?.Frame(frame)?.ToImage();
    }

    /// <summary>
    /// An object definition from the first bitmap archive whose chunk is exactly 16 bytes. A chunk
    /// of any other length is passed over for the next archive.
    /// </summary>
    public ObjectDefinition? Definition(int id)
    {
        if (!_definitions.TryGetValue(id, out ObjectDefinition? definition))
        {
            byte[]? bytes = _bitmapArchives.Select(a => a.ReadChunk(ObjectDefinition.DefinitionType, id))
                .FirstOrDefault(b => b is not null && b.Length == 16);
            _definitions[id] = definition = bytes is null ? null : ObjectDefinition.Read(bytes);
        }

        return definition;
    }

    /// <summary>
    /// Tiles and walls use only frame 0.
    /// </summary>
    private static IndexedImage? FirstFrame(byte[]? bytes) => bytes is null ? null : DarkSun.Content.Graphics.Bitmap.Read(bytes).Frame(0)?.ToImage();
}
