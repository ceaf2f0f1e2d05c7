using System.Buffers.Binary;
using System.IO;
using DarkSun.Core;

namespace DarkSun.Content.Gff;

/// <summary>
/// An archive held whole.
/// </summary>
/// <remarks>
/// <para>
/// The file is every chunk, back to back, and the directory after them.
/// </para>
/// <para>
/// Parsing keeps every byte the format does not name, and <see cref="ToBytes"/>
/// writes them back together with the header and the re-encoded directory.
/// </para>
/// </remarks>
public sealed class GffArchive
{
    private readonly byte[] _file;
    private readonly GffDirectory _directory;

    private GffArchive(byte[] file, GffHeader header, GffDirectory directory)
    {
        _file = file;
        Header = header;
        _directory = directory;
    }

    public GffHeader Header { get; }
    public IReadOnlyList<GffType> Types => _directory.Types;

    /// <summary>
    /// Opens an archive held in <paramref name="file"/>.
    /// </summary>
    public static GffArchive Parse(byte[] file)
    {
        ArgumentNullException.ThrowIfNull(file);
        if (file.Length < GffHeader.Size)
        {
            throw new InvalidDataException("Shorter than a GFF header.");
        }

        ReadOnlySpan<byte> file2 = file;
        GffHeader header = GffHeader.Read(file2);
        if (header.Magic != GffHeader.ArchiveMagic)
        {
            throw new InvalidDataException($"Not a GFF archive (magic {header.Magic}).");
        }
        // The sum is taken in ulong so that a large offset plus length cannot wrap. For example,
        // 0xFFFFFFF0 + 0x20 would wrap to 0x10 in uint.
        if ((ulong)header.DirectoryOffset + header.DirectoryLength > (ulong)file.Length)
        {
            throw new InvalidDataException("The directory lies outside the file.");
        }

        // Both values are bounded by file.Length after the check above, so the int casts keep
        // their values.
        GffDirectory directory = GffDirectory.Decode(file2.Slice(
            (int)header.DirectoryOffset,
            (int)header.DirectoryLength));
        return new GffArchive(file, header, directory);
    }

    /// <summary>
    /// The file, in the form it was found.
    /// </summary>
    public byte[] ToBytes()
    {
        // Works on a copy, so the parsed bytes are not touched. Only the header and directory are
        // overwritten; every other byte stays as parsed.
        byte[] file = (byte[])_file.Clone();
        Span<byte> span = file;
        Header.Write(span);
        byte[] directory = _directory.Encode();
        // The directory is written back in place. A different length would either run over the
        // bytes after it or leave stale bytes behind.
        if (directory.Length != Header.DirectoryLength)
        {
            throw new InvalidOperationException("The directory model does not encode to its original length.");
        }
        directory.CopyTo(span.Slice((int)Header.DirectoryOffset));
        return file;
    }

    /// <summary>
    /// Every chunk of <paramref name="type"/>, in id order.
    /// </summary>
    public IEnumerable<GffChunk> Chunks(GffTag type)
    {
        foreach (GffType one in Types)
        {
            if (one.Tag != type)
            {
                continue;
            }
            // Ordinary entries come out in the order the directory stores them.
            if (one is OrdinaryGffType ordinary)
            {
                foreach (GffEntry entry in ordinary.Entries)
                {
                    yield return new GffChunk(type, entry.Id, entry.Offset, entry.Length);
                }
            }
            else if (one is SegmentedGffType segmented)
            {
                // Every id the runs cover is tried, and ids that do not resolve are skipped. Each
                // lookup scans the type list again from the start.
                foreach (GffRun run in segmented.Runs)
                {
                    for (uint i = 0; i < run.Count; i++)
                    {
                        if (TryFind(type, run.FirstId + (int)i, out GffChunk chunk))
                        {
                            yield return chunk;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// A chunk by type and id, if held.
    /// </summary>
    public bool TryFind(GffTag type, int id, out GffChunk chunk)
    {
        foreach (GffType one in Types)
        {
            if (one.Tag != type)
            {
                continue;
            }
            if (one is OrdinaryGffType ordinary)
            {
                foreach (GffEntry entry in ordinary.Entries)
                {
                    if (entry.Id == id)
                    {
                        chunk = new GffChunk(type, id, entry.Offset, entry.Length);
                        return true;
                    }
                }
            }
            else if (one is SegmentedGffType segmented && TryResolve(segmented, id, out chunk))
            {
                return true;
            }
        }
        chunk = default;
        return false;
    }

    /// <summary>
    /// A segmented type resolved through its index chunk.
    /// </summary>
    private bool TryResolve(SegmentedGffType type, int id, out GffChunk chunk)
    {
        chunk = default;
        // Counts the index slots used by earlier runs, so each run's records follow the previous
        // run's in the index chunk.
        long position = 0;
        foreach (GffRun run in type.Runs)
        {
            // Runs are taken as ascending by FirstId: an id below this run's first cannot be in
            // any later run.
            if (id < run.FirstId)
            {
                return false;
            }
            if ((long)id - run.FirstId < run.Count)
            {
                if (!TryFind(GffTag.Index, type.IndexChunkId, out GffChunk index))
                {
                    return false;
                }
                // The index chunk has four leading bytes, then one 8-byte offset-and-length record
                // per id, across all runs in order. With runs (100,3) and (200,2), id 201 uses
                // slot 3+1=4, at index.Offset + 4 + 32.
                long entry = index.Offset + 4 + (8 * (position + id - run.FirstId));
                // This is checked against the end of the file, not the end of the index chunk.
                if (entry + 8 > _file.Length)
                {
                    throw new InvalidDataException($"Index chunk of {type.Tag} is shorter than its runs.");
                }
                ReadOnlySpan<byte> span = _file.AsSpan((int)entry, 8);
                chunk = new GffChunk(type.Tag, id,
                    BinaryPrimitives.ReadUInt32LittleEndian(span),
                    BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(4)));
                return true;
            }
            position += run.Count;
        }
        return false;
    }

    /// <summary>
    /// A chunk's bytes.
    /// </summary>
    public ReadOnlySpan<byte> Read(GffChunk chunk)
    {
        // The observer is called before the bounds check, so reads that are out of range are
        // reported too.
        Exercise.Observer?.Invoke("gff",
            $"{Header.DataStart:x}.{Header.DirectoryOffset:x}.{Header.DirectoryLength:x}.{Header.Flags}.{Header.Extra}|{chunk.Type}|{chunk.Id}");
        // The sum is taken in ulong so that offset plus length cannot wrap past the check.
        if ((ulong)chunk.Offset + chunk.Length > (ulong)_file.Length)
        {
            throw new InvalidDataException($"Chunk {chunk.Type}/{chunk.Id} lies outside the file.");
        }
        // The span points into the held bytes and is not a copy; ReadChunk copies.
        return _file.AsSpan((int)chunk.Offset, (int)chunk.Length);
    }

    /// <summary>
    /// A chunk's bytes by type and id, null if the chunk is not held.
    /// </summary>
    public byte[] ReadChunk(GffTag type, int id) =>
        TryFind(type, id, out GffChunk chunk) ? Read(chunk).ToArray() : null;
}
