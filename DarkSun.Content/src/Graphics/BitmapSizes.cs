/*
 * Looks up BMP resources by id across the archives in the given order, decoding each once and
 * caching both its bytes and its Bitmap, with misses cached as null. Frame counts, frame sizes and
 * byte lengths are all answered from that cache, while wall sizes are read fresh each time.
 */
using System.Collections.Generic;
using System.Linq;
using DarkSun.Content.Gff;
using DarkSun.Core.World;

namespace DarkSun.Content.Graphics;

/// <summary>Resolves image chunks through an ordered archive list and serves them as
/// <see cref="IBitmapSizes"/> and <see cref="IBitmapData"/>. The first archive holding
/// a matching resource wins; later copies are ignored.</summary>
public sealed class BitmapSizes : IBitmapSizes, IBitmapData
{
    private GffArchive[] archives;
    private readonly Dictionary<int, Bitmap?> _bitmaps = [];
    private readonly Dictionary<int, byte[]?> _bytes = [];

    public BitmapSizes(params GffArchive[] archives)
    {
        this.archives = archives;
    }

    public int? FrameCount(int bitmap) => Find(bitmap)?.Frames.Count;

    public (int Width, int Height)? FrameSize(int bitmap, int frame) =>
        Find(bitmap)?.Frame(frame) is { } frame_ ? (frame_.Width, frame_.Height) : null;

    public int? ResourceSize(int bitmap) => Resource(bitmap)?.Length;

    /// <summary>
    /// Searches WALL chunks rather than BMP ones, and nothing here is cached.
    /// </summary>
    public int? WallSize(int wall) =>
        archives
            .Select(archive => archive.ReadChunk(Bitmap.WallType, wall))
            .FirstOrDefault(bytes => bytes is not null)?.Length;

    public byte[]? Resource(int bitmap)
    {
        // Find fills _bytes for the id before returning, so the lookup below finds the key; if
        // Bitmap.Read throws, only the bytes are cached and the next call searches again.
        Find(bitmap);
        return _bytes[bitmap];
    }

    private Bitmap? Find(int id)
    {
        if (!_bitmaps.TryGetValue(id, out var bitmap))
        {
            var bytes = archives
                .Select(archive => archive.ReadChunk(Bitmap.BitmapType, id))
                .FirstOrDefault(bytes_ => bytes_ is not null);
            _bytes[id] = bytes;
            bitmap = bytes is null ? null : Bitmap.Read(bytes);
            _bitmaps[id] = bitmap;
        }
        return bitmap;
    }
}
