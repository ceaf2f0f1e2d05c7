/*
 * Splits a byte span into a chain of records and writes such a list back. Each record is a 10-byte
 * little-endian header (action, block, type, index, source, length) followed by that many payload
 * bytes. The chain ends at a record whose action is -1. Parse keeps the end record's length field
 * as EndLength with an empty payload, and Encode writes that field back, so a parsed chain
 * re-encodes with the same header values.
 */
using System.Buffers.Binary;

namespace DarkSun.Content.Records;

/// <summary>One 10-byte RDFF chain record plus the bytes of an object payload.</summary>
public sealed record RdffRecord(
    sbyte Action,
    sbyte Block,
    short Type,
    short Index,
    short Source,
    byte[] Payload,
    short EndLength = 0)
{
    public const int HeaderSize = 10;
    public const sbyte EndAction = -1;
    public const short ItemType = 1;
    public const short CombatantType = 2;
    public const short CharacterType = 4;
}

/// <summary>
/// Reads and writes an uninterrupted RDFF chain.
/// </summary>
public static class RdffChain
{
    public static IReadOnlyList<RdffRecord> Parse(ReadOnlySpan<byte> bytes)
    {
        var records = new List<RdffRecord>();
        var o = 0;
        while (true)
        {
            // Each pass needs a whole header. Running out of bytes before a record with action -1
            // means the chain has no end record.
            if (o + RdffRecord.HeaderSize > bytes.Length) throw new InvalidDataException("RDFF chain ends without an end record.");
            var h = bytes[o..];
            var length = BinaryPrimitives.ReadInt16LittleEndian(h[8..]);
            if (unchecked((sbyte)h[0]) == RdffRecord.EndAction)
            {
                records.Add(new(RdffRecord.EndAction, unchecked((sbyte)h[1]), BinaryPrimitives.ReadInt16LittleEndian(h[2..]),
                                BinaryPrimitives.ReadInt16LittleEndian(h[4..]), BinaryPrimitives.ReadInt16LittleEndian(h[6..]),
                                [], length));
                // The end record has no payload, so its length field is kept as EndLength but no
                // bytes are skipped for it.
                o += RdffRecord.HeaderSize;
                break;
            }
            if (length < 0 || o + RdffRecord.HeaderSize + length > bytes.Length)
                throw new InvalidDataException($"RDFF record at {o} has an invalid length {length}.");
            records.Add(new(unchecked((sbyte)h[0]), unchecked((sbyte)h[1]), BinaryPrimitives.ReadInt16LittleEndian(h[2..]),
                            BinaryPrimitives.ReadInt16LittleEndian(h[4..]), BinaryPrimitives.ReadInt16LittleEndian(h[6..]),
                            bytes.Slice(o + RdffRecord.HeaderSize, length).ToArray()));
            o += RdffRecord.HeaderSize + length;
        }
        // The end record must take the last bytes of the span, and any bytes after it cause a
        // throw.
        if (o != bytes.Length) throw new InvalidDataException($"{bytes.Length - o} bytes follow the RDFF end record.");
        return records;
    }

    public static byte[] Encode(IEnumerable<RdffRecord> records)
    {
        using var m = new MemoryStream();
        Span<byte> h = stackalloc byte[RdffRecord.HeaderSize];
        foreach (var r in records)
        {
            h[0] = unchecked((byte)r.Action);
            h[1] = unchecked((byte)r.Block);
            BinaryPrimitives.WriteInt16LittleEndian(h[2..], r.Type);
            BinaryPrimitives.WriteInt16LittleEndian(h[4..], r.Index);
            BinaryPrimitives.WriteInt16LittleEndian(h[6..], r.Source);
            // Records other than the end record store their payload length. The checked cast
            // throws OverflowException for a payload longer than 32767 bytes. For example, a
            // 21-byte item payload writes 21 here and takes 31 bytes in all.
            BinaryPrimitives.WriteInt16LittleEndian(h[8..], r.Action == RdffRecord.EndAction ? r.EndLength : checked((short)r.Payload.Length));
            m.Write(h);
            m.Write(r.Payload);
        }
        return m.ToArray();
    }
}
