using System.Buffers.Binary;

namespace DarkSun.Content.Gff;

/// <summary>
/// Builds a new archive in the image form this library reads: in memory, one
/// ordinary type per tag, the chunks in file order.
/// </summary>
public sealed class GffBuilder
{
    /// <summary>
    /// Written into the header of every built archive.
    /// </summary>
    public const uint Version = 0x00030000;

    private readonly List<(GffTag Type, int Id, byte[] Bytes)> _chunks = [];

    public GffBuilder Add(GffTag type, int id, ReadOnlySpan<byte> bytes)
    {
        // Duplicates are refused here, so the directory never holds two entries with the same type
        // and id.
        if (_chunks.Exists(c => c.Type == type && c.Id == id))
        {
            throw new ArgumentException($"Chunk {type}/{id} added twice.", nameof(id));
        }
        _chunks.Add((type, id, bytes.ToArray()));
        return this;
    }

    /// <summary>
    /// The archive.
    /// </summary>
    public GffArchive Build(uint flags = 0, uint extra = 1,
        IReadOnlyList<GffTag> typeOrder = null)
    {
        long dataLength = _chunks.Sum(c => (long)c.Bytes.Length);
        const int headerSize = GffHeader.Size;

        // Offsets are assigned in the order the chunks were added.
        uint cursor = headerSize;
        var entries = new Dictionary<GffTag, List<GffEntry>>();
        var order = new List<GffTag>();
        foreach ((GffTag type, int id, byte[] bytes) in _chunks)
        {
            if (!entries.TryGetValue(type, out List<GffEntry> list))
            {
                entries[type] = list = [];
                order.Add(type);
            }
            list.Add(new GffEntry(id, cursor, (uint)bytes.Length));
            cursor += (uint)bytes.Length;
        }
        if (typeOrder != null)
        {
            // Given types first, in their own order; any held but not named
            // follow, so nothing is left out.
            var named = new List<GffTag>();
            named.AddRange(typeOrder.Where(order.Contains));
            named.AddRange(order.Where(t => !typeOrder.Contains(t)));
            order = named;
        }
        // Each type's entries are listed by ascending id, which the in-place writer's binary
        // search needs; the data stays in the order it was added.
        byte[] directory = GffDirectory.Create(order.Select(t =>
                (GffType)new OrdinaryGffType(t, entries[t].OrderBy(e => e.Id).ToList())).ToList())
            .Encode();

        // Header, data and directory, with no gaps between them.
        byte[] file = new byte[headerSize + dataLength + directory.Length];
        Span<byte> span = file;
        new GffHeader(GffHeader.ArchiveMagic, Version, headerSize,
                cursor, (uint)directory.Length, flags, extra)
            .Write(span);
        int at = headerSize;
        // Copies in the same order the offsets were assigned above, so each entry points at its
        // own bytes.
        foreach ((GffTag _, int _, byte[] bytes) in _chunks)
        {
            bytes.CopyTo(span.Slice(at));
            at += bytes.Length;
        }
        directory.CopyTo(span.Slice(at));
        // Parsing the result checks the header and directory just built, and gives the archive.
        return GffArchive.Parse(file);
    }
}
