using System.Buffers.Binary;

namespace DarkSun.Content.Gff;

/// <summary>
/// The directory: the type list and the free list.
/// </summary>
/// <remarks>
/// <para>
/// The bytes between the directory's offsets and the type list, between the
/// type list and the free list, and the free list itself are kept verbatim.
/// The directory is small, so it is decoded whole.
/// </para>
/// <para>
/// A segmented type's count carries a flag in its top bit; the count is held
/// without it and the flag is set again when the type is written back.
/// </para>
/// </remarks>
internal sealed class GffDirectory
{
    /// <summary>
    /// The top bit of a type's count marks it segmented, so counts are limited to 0x7fffffff.
    /// </summary>
    private const uint SegmentedFlag = 0x8000_0000;
    internal const uint CountMask = 0x7fff_ffff;

    private readonly byte[] _leadingGap; // from TypeListOffset+4 up to the type list
    private readonly byte[] _trailingGap; // from after the type list up to the free list
    private readonly byte[] _freeList; // the free list, verbatim

    internal static bool IsSegmented(uint rawCount) => (rawCount & SegmentedFlag) != 0;

    private GffDirectory(uint typeListOffset, uint freeListOffset,
        byte[] leadingGap, IReadOnlyList<GffType> types, byte[] trailingGap, byte[] freeList)
    {
        TypeListOffset = typeListOffset;
        FreeListOffset = freeListOffset;
        _leadingGap = leadingGap;
        Types = types;
        _trailingGap = trailingGap;
        _freeList = freeList;
    }

    public uint TypeListOffset { get; }
    public uint FreeListOffset { get; }
    public IReadOnlyList<GffType> Types { get; }

    /// <summary>
    /// Decodes a directory from its bytes.
    /// </summary>
    public static GffDirectory Decode(ReadOnlySpan<byte> bytes)
    {
        // Ten bytes: the two offsets plus the two-byte type count.
        if (bytes.Length < 10)
        {
            throw new InvalidDataException("GFF directory too short.");
        }
        uint typeListOffset = BinaryPrimitives.ReadUInt32LittleEndian(bytes);
        uint freeListOffset = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(4));
        // The type list starts at or after byte 8, so the leading gap is never negative. It must
        // also leave two bytes for its count before the free list.
        if (typeListOffset < 8
            || freeListOffset > (uint)bytes.Length
            || typeListOffset + 2u > freeListOffset)
        {
            throw new InvalidDataException("GFF directory offsets out of range.");
        }

        int at = (int)typeListOffset;
        // A 16-bit count, so at most 65535 types.
        ushort typeCount = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(at));
        at += 2;
        var types = new List<GffType>(typeCount);
        for (int i = 0; i < typeCount; i++)
        {
            // type, count, then records
            Need(bytes, at, 8);
            var tag = GffTag.Read(bytes.Slice(at));
            uint raw = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(at + 4));
            at += 8;
            if (!IsSegmented(raw))
            {
                // Multiplied in long, so a count near 0x7fffffff cannot overflow before the bounds
                // check.
                Need(bytes, at, 12 * (long)raw);
                var entries = new GffEntry[raw];
                for (int k = 0; k < raw; k++)
                {
                    entries[k] = new GffEntry(
                        BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(at)),
                        BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(at + 4)),
                        BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(at + 8)));
                    at += 12;
                }
                types.Add(new OrdinaryGffType(tag, entries));
            }
            else
            {
                // A segmented type: its leading word, its index chunk id and
                // its runs. The count is held without the flag.
                Need(bytes, at, 12);
                uint leading = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(at));
                int indexChunkId = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(at + 4));
                uint runCount = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(at + 8));
                at += 12;
                Need(bytes, at, 8 * (long)runCount);
                var runs = new GffRun[runCount];
                for (int k = 0; k < runCount; k++)
                {
                    runs[k] = new GffRun(
                        BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(at)),
                        BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(at + 4)));
                    at += 8;
                }
                // The count is kept without the flag; Encode sets the flag again.
                types.Add(new SegmentedGffType(tag, raw & CountMask, leading, indexChunkId, runs));
            }
        }

        // Bytes between the end of the type list and the free list are kept as the trailing gap.
        if (at > freeListOffset)
        {
            throw new InvalidDataException("GFF type list overlaps the free list.");
        }
        // Keeping both gaps and the free list lets Encode reproduce the original length whenever
        // the types are unchanged.
        return new GffDirectory(typeListOffset, freeListOffset,
            bytes.Slice(8, (int)typeListOffset - 8).ToArray(),
            types,
            bytes.Slice(at, (int)freeListOffset - at).ToArray(),
            bytes.Slice((int)freeListOffset).ToArray());
    }

    /// <summary>
    /// The directory's bytes, in the form the file holds.
    /// </summary>
    public byte[] Encode()
    {
        // BinaryWriter writes little-endian, in the same field order that Decode reads.
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(TypeListOffset);
        writer.Write(FreeListOffset);
        writer.Write(_leadingGap);
        // Checked, so more than 65535 types throws rather than writing a truncated count.
        writer.Write(checked((ushort)Types.Count));
        foreach (GffType type in Types)
        {
            writer.Write(type.Tag.Value);
            switch (type)
            {
                case OrdinaryGffType ordinary:
                    writer.Write((uint)ordinary.Entries.Count);
                    foreach (GffEntry entry in ordinary.Entries)
                    {
                        writer.Write(entry.Id);
                        writer.Write(entry.Offset);
                        writer.Write(entry.Length);
                    }
                    break;
                case SegmentedGffType segmented:
                    writer.Write(segmented.Count | SegmentedFlag);
                    writer.Write(segmented.Leading);
                    writer.Write(segmented.IndexChunkId);
                    writer.Write((uint)segmented.Runs.Count);
                    foreach (GffRun run in segmented.Runs)
                    {
                        writer.Write(run.FirstId);
                        writer.Write(run.Count);
                    }
                    break;
            }
        }
        writer.Write(_trailingGap);
        writer.Write(_freeList);
        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>
    /// A new archive's directory of ordinary types, named as given, with a
    /// zeroed two-byte free list.
    /// </summary>
    public static GffDirectory Create(IReadOnlyList<GffType> types)
    {
        // Two bytes for the count, then per type 8 bytes plus 12 per entry. Two types with 3 and 1
        // entries take 2+44+20=66 bytes, so the free list starts at 74.
        int typeBytes = 2 + types.Sum(t => t is OrdinaryGffType o
            ? 8 + (12 * o.Entries.Count)
            : throw new ArgumentException("New archives hold ordinary types only.", nameof(types)));
        int freeListOffset = 8 + typeBytes;
        // The type list comes straight after the two offsets, so both gaps are empty.
        return new GffDirectory(8, (uint)freeListOffset, [], types, [], new byte[2]);
    }

    /// <summary>
    /// The sum is taken in long, so a large length cannot wrap past the check.
    /// </summary>
    private static void Need(ReadOnlySpan<byte> bytes, int at, long length)
    {
        if (at + length > bytes.Length)
        {
            throw new InvalidDataException("GFF directory truncated.");
        }
    }
}
