/*
 * Reads and writes the fixed archive header: a magic tag, then six little-endian uint32 fields at
 * offsets 4 through 24. Read builds the record from the span's start, and Write puts each field
 * back at the same offset. Neither checks the span's length; GffArchive.Parse checks the file
 * against Size before reading, and ToBytes writes into a copy of that same file.
 */
using System.Buffers.Binary;

namespace DarkSun.Content.Gff;

/// <summary>
/// The GFF archive header, twenty-eight bytes at the start of the file.
/// </summary>
public readonly record struct GffHeader(
    GffTag Magic,
    uint Version,
    uint DataStart,
    uint DirectoryOffset,
    uint DirectoryLength,
    uint Flags,
    uint Extra)
{
    /// <summary>
    /// An archive's magic.
    /// </summary>
    public static readonly GffTag ArchiveMagic = GffTag.Parse("GFFI");

    public const int Size = 4 + 4 + 4 + 4 + 4 + 4 + 4;

    /// <summary>
    /// The span must hold at least Size bytes, or a slice or ReadUInt32LittleEndian throws.
    /// </summary>
    public static GffHeader Read(ReadOnlySpan<byte> bytes) =>
        new(GffTag.Read(bytes),
            BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(4)),
            BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(8)),
            BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(12)),
            BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(16)),
            BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(20)),
            BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(24)));

    /// <summary>
    /// Only the first Size bytes are overwritten, and bytes after them stay as they were.
    /// </summary>
    public void Write(Span<byte> bytes)
    {
        Magic.Write(bytes);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.Slice(4), Version);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.Slice(8), DataStart);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.Slice(12), DirectoryOffset);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.Slice(16), DirectoryLength);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.Slice(20), Flags);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.Slice(24), Extra);
    }
}
