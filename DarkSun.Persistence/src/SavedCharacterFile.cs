using System.Buffers.Binary;
using DarkSun.Content.Gff;
using DarkSun.Core.Characters;
using DarkSun.Core.Frontend;
using DarkSun.Core.Objects;
using DarkSun.Core.World;

namespace DarkSun.Persistence;

/// <summary>
/// A saved character archive, loaded and written through the save-game character routines.
/// </summary>
/// <remarks>
/// Opening and closing nest; the roster is written back when the last holder closes it and
/// something changed.
/// </remarks>
public sealed class SavedCharacterFile(GameWorld world, string path, string? seed = null) : ISavedCharacterFile, ICharacterChunks
{
    private static readonly GffTag Id = GffTag.Parse("CACT");
    private static readonly GffTag Character = GffTag.Parse("CHAR");
    /// <summary>
    /// Passed to every character instantiation.
    /// </summary>
    private const int LoadPriority = 7;
    private const int Spare = 768;

    private readonly GffArchiveSet _set = new();
    private readonly string? _seed = seed;
    private readonly GameWorld _world = world;
    private MemoryStream? _stream;
    private OpenGffArchive? _archive;
    private int _opened;
    private bool _changed;

    public string FilePath { get; } = path;

    /// <summary>
    /// True when either the roster or the seed file exists.
    /// </summary>
    public bool Exists => SourcePath is not null;

    /// <summary>The file to load from: the roster itself, or at the first start the seed.</summary>
    private string? SourcePath => File.Exists(FilePath) ? FilePath : _seed is not null && File.Exists(_seed) ? _seed : null;

    public void Open()
    {
        // Only the first Open loads; nested Opens only count.
        if (_opened++ == 0)
        {
            Load();
        }
    }

    public void Close()
    {
        // An unmatched Close is ignored, so the count never goes below zero.
        if (_opened == 0)
        {
            return;
        }

        if (--_opened == 0)
        {
            // The image is written to FilePath even when it was loaded from the seed, so the seed
            // file itself is only read.
            if (_changed && _stream is not null)
            {
                // The directory is held in memory until flushed; the image needs it.
                _archive?.Flush();
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
                File.WriteAllBytes(FilePath, _stream.ToArray());
            }

            // Everything is dropped, so the next first Open reloads from disk.
            _changed = false;
            _archive = null;
            _stream = null;
            _set.Active = null;
        }
    }

    public short? ReadId(int resource)
    {
        byte[]? bytes = Chunk(Id, resource);
        // A missing chunk or one shorter than two bytes gives null.
        return bytes is null || bytes.Length < 2 ? null : BinaryPrimitives.ReadInt16LittleEndian(bytes);
    }

    public bool Load(int slot, int resource)
    {
        byte[]? record = Chunk(Character, resource);
        if (record is null)
        {
            return false;
        }

        CatalogFreeLists free = _world.Resolver.FreeLists;
        RecordPools pools = new(_world.Objects);
        ObjectGraphs graphs = new(_world.Objects, free, pools);
        RdffInstantiator instantiator = new(
            _world.Objects,
            free,
            pools,
            graphs,
            new ItemSlots(pools, graphs),
            new Source(record),
            NoReclaimer.Instance,
            _world.Paths);
        // Instantiate returns -1 on failure.
        return instantiator.Instantiate(slot, resource, LoadPriority) != -1;
    }

    public bool Select()
    {
        if (_archive is null)
        {
            return false;
        }

        // Deletes and writes go to whichever archive is active in the set, so this one is made
        // active first.
        _set.Active = _archive;
        return true;
    }

    public byte[]? Read(uint tag, int id) => Chunk(new GffTag(tag), id);

    public void Delete(uint tag, int id)
    {
        if (!Select())
        {
            return;
        }

        _set.DeleteChunk(new GffTag(tag), id);
        _changed = true;
    }

    /// <summary>Removes a character's record.</summary>
    public void DeleteChunk(int resource) => Delete(Character.Value, resource);

    /// <summary>Sets a character's id. The old id chunk is removed first: the set refuses to
    /// write over an id it holds.</summary>
    public void WriteId(int resource, short value)
    {
        Delete(Id.Value, resource);
        byte[] bytes = new byte[2];
        BinaryPrimitives.WriteInt16LittleEndian(bytes, value);
        Write(Id.Value, resource, bytes);
    }

    public bool Write(uint tag, int id, ReadOnlySpan<byte> bytes)
    {
        if (!Select())
        {
            return false;
        }

        _changed = true;
        // A zero status from the set means the write succeeded.
        return _set.WriteChunk(new GffTag(tag), id, bytes) == 0;
    }

    /// <summary>Opens the roster — seeding a new one from the first-start file — writable.</summary>
    private void Load()
    {
        string? source = SourcePath;
        if (source is null)
        {
            // With no source nothing opens: Select fails and Close writes nothing.
            return;
        }

        byte[] image = File.ReadAllBytes(source);
        // The image is copied into an expandable MemoryStream so the archive can grow as chunks
        // are written.
        _stream = new MemoryStream();
        _stream.Write(image);
        _archive = OpenGffArchive.Open(_stream, Spare, 2);
    }

    /// <summary>A chunk's body, from the open roster or read on the spot when nothing is open.</summary>
    private byte[]? Chunk(GffTag tag, int id)
    {
        if (_stream is not null)
        {
            // While loaded, reads parse the current image, so writes not yet saved are seen; the
            // directory is flushed into it first.
            _archive?.Flush();
            return GffArchive.Parse(_stream.ToArray()).ReadChunk(tag, id);
        }

        // Reading straight from the file happens only when nothing is open; an open call with no
        // source returns null.
        if (_opened == 0 && SourcePath is { } source)
        {
            return GffArchive.Parse(File.ReadAllBytes(source)).ReadChunk(tag, id);
        }

        return null;
    }

    private sealed class Source(byte[] record) : IResourceSource
    {
        private readonly byte[] _record = record;

        /// <summary>
        /// Serves only the record kind, always from the single record.
        /// </summary>
        public byte[]? Read(ResourceKind kind, int resource) => kind == ResourceKind.Records ? _record : null;
    }
}
