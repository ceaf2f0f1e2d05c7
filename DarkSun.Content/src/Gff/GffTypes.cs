using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;

namespace DarkSun.Content.Gff;

/// <summary>
/// The four character tag, read as a little endian uint on all machines.
/// </summary>
public readonly record struct GffTag(uint Value)
{
    public static readonly GffTag Index = Parse("GFFI");

    public static GffTag Parse(string name)
    {
        if (name.Length != 4) throw new ArgumentException("A GFF tag has four characters.", nameof(name));
        // Latin1 gives one byte per character, so the first character becomes the lowest byte, the
        // same order Read uses.
        return new GffTag(BinaryPrimitives.ReadUInt32LittleEndian(Encoding.Latin1.GetBytes(name)));
    }

    /// <summary>
    /// Reads only the first four bytes; a shorter span throws.
    /// </summary>
    public static GffTag Read(ReadOnlySpan<byte> bytes) => new(BinaryPrimitives.ReadUInt32LittleEndian(bytes));

    /// <summary>
    /// Needs four bytes of room and writes them in Read's order.
    /// </summary>
    public void Write(Span<byte> bytes) => BinaryPrimitives.WriteUInt32LittleEndian(bytes, Value);

    public override string ToString()
    {
        Span<byte> bytes = stackalloc byte[4];
        Write(bytes);
        // Latin1 maps every byte to one character, so Parse(ToString()) gives back the same tag.
        return Encoding.Latin1.GetString(bytes);
    }
}

/// <summary>
/// One row of the chunk table: which chunk, under which type, at which offset in the file.
/// </summary>
public readonly record struct GffChunk(GffTag Type, int Id, uint Offset, uint Length);

/// <summary>
/// One chunk of an ordinary directory type: its id plus where its bytes live.
/// </summary>
public readonly record struct GffEntry(int Id, uint Offset, uint Length);

/// <summary>
/// A range of chunk ids served by one index chunk.
/// </summary>
public readonly record struct GffRun(int FirstId, uint Count);

/// <summary>
/// A type group at the chunk table level.
/// </summary>
public abstract record GffType(GffTag Tag);

/// <summary>
/// A type whose chunk ids each point at an entry in the type's own directory.
/// </summary>
public sealed record OrdinaryGffType(
    GffTag Tag,
    IReadOnlyList<GffEntry> Entries) : GffType(Tag);

/// <summary>
/// A type served through index chunks.
/// </summary>
public sealed record SegmentedGffType(
    GffTag Tag,
    uint Count,
    uint Leading,
    int IndexChunkId,
    IReadOnlyList<GffRun> Runs) : GffType(Tag);
