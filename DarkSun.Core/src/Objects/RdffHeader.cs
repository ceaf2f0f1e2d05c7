using System.Buffers.Binary;

namespace DarkSun.Core.Objects;

/// <summary>
/// The 10-byte header that leads every record in a populate file, from
/// cc:CRDFFResource::Instantiate: operation, parent record, object kind,
/// index in the source pool, target field, payload size.
/// </summary>
public readonly ref struct RdffHeader(Span<byte> bytes)
{
    /// <summary>
    /// The record header's size; Instantiate advances the read cursor by this
    /// much at each record's head.
    /// </summary>
    public const int Size = 10;
    /// <summary>
    /// The span views the caller's buffer, so the setters write straight into the resource bytes.
    /// </summary>
    private readonly Span<byte> _bytes = bytes;

    /// <summary>End of the operation stream.</summary>
    public const byte EndOperation = 0xFF;

    /// <summary>Operation 1 allocates a root object; 2, 3 and 4 are the spawn and reference forms.</summary>
    public byte Operation
    {
        get => _bytes[0];
        set => _bytes[0] = value;
    }

    /// <summary>The record whose object the operation links and reads its member from.</summary>
    public sbyte Parent { get => (sbyte)_bytes[1]; set => _bytes[1] = (byte)value; }

    /// <summary>The object kind's byte.</summary>
    public byte KindByte => _bytes[2];

    /// <summary>The raw kind word: the kind byte and the byte after it.</summary>
    public ushort Kind
    {
        // The word also takes byte 3, so a comparison with 4 holds only when byte 3 is zero.
        get => BinaryPrimitives.ReadUInt16LittleEndian(_bytes[2..]);
        set => BinaryPrimitives.WriteUInt16LittleEndian(_bytes[2..], value);
    }

    /// <summary>Index into the kind's record pool.</summary>
    public short Index
    {
        // Bytes 4 and 5 hold the index, 6 and 7 the target field, and 8 and 9 the payload size,
        // all little-endian.
        get => BinaryPrimitives.ReadInt16LittleEndian(_bytes[4..]);
        set => BinaryPrimitives.WriteInt16LittleEndian(_bytes[4..], value);
    }

    /// <summary>Field id the parent's object stores this one in.</summary>
    public short Property
    {
        get => BinaryPrimitives.ReadInt16LittleEndian(_bytes[6..]);
        set => BinaryPrimitives.WriteInt16LittleEndian(_bytes[6..], value);
    }

    /// <summary>Payload byte count.</summary>
    public ushort PayloadSize
    {
        get => BinaryPrimitives.ReadUInt16LittleEndian(_bytes[8..]);
        set => BinaryPrimitives.WriteUInt16LittleEndian(_bytes[8..], value);
    }
}
