namespace DarkSun.Core.Objects;

/// <summary>
/// Field offsets, field types, record strides and traversal descriptors of the five object kinds.
/// </summary>
public sealed class ObjectLayout
{
    /// <summary>Fields an object kind has.</summary>
    public const int FieldCount = 99;

    /// <summary>Object kinds the layout describes.</summary>
    public const int Kinds = 5;

    /// <summary>Offset of a field a kind lacks.</summary>
    public const int Unavailable = -1;

    /// <summary>Type base of an inline field, whose width is the type less this base.</summary>
    public const byte Inline = 128;

    /// <summary>Words of one kind's traversal descriptor.</summary>
    public const int EdgeWords = 17;

    /// <summary>Edge slots of a descriptor, the last word holding the highest edge.</summary>
    private const int EdgeSlots = 16;

    private readonly short[] _offsets;
    private readonly byte[] _types;
    private readonly int[] _strides;
    private readonly short[] _edges;

    /// <summary>Lowest type of a plain value field.</summary>
    public const byte FirstValueType = 16;

    /// <summary>Creates a layout from its tables.</summary>
    /// <param name="offsets">Offsets of every field of every kind.</param>
    /// <param name="types">Type of every field.</param>
    /// <param name="strides">Record size of every kind.</param>
    /// <param name="edges">Traversal descriptors, or none.</param>
    public ObjectLayout(short[] offsets, byte[] types, int[] strides, short[] edges = null)
    {
        ArgumentNullException.ThrowIfNull(offsets);
        ArgumentNullException.ThrowIfNull(types);
        ArgumentNullException.ThrowIfNull(strides);
        // Offsets are kind-major: field f of kind k sits at (k-1)*99+f. For example, kind 2 field
        // 5 is at index 104.
        if (offsets.Length != Kinds * FieldCount || types.Length != FieldCount || strides.Length != Kinds)
            throw new ArgumentException("An object layout has 5 x 99 offsets, 99 types and 5 strides.");
        if (edges != null && edges.Length != Kinds * EdgeWords)
            throw new ArgumentException("An object layout has 5 traversal descriptors of 17 words.", nameof(edges));
        _offsets = offsets;
        _types = types;
        _strides = strides;
        // Without descriptors every edge reads as zero.
        _edges = edges ?? new short[Kinds * EdgeWords];
    }

    /// <summary>Offset of a field in a record of a kind, <see cref="Unavailable"/> when out of range.</summary>
    public int Offset(ObjectKind kind, int field)
    {
        // Kinds are numbered from 1, so kind 0 and kinds above 5 have no fields.
        if ((byte)kind < 1 || (byte)kind > Kinds || field < 0 || field >= FieldCount) return Unavailable;
        return _offsets[((byte)kind - 1) * FieldCount + field];
    }

    /// <summary>Type of a field.</summary>
    public byte Type(int field)
    {
        if (field < 0 || field >= FieldCount)
            throw new ArgumentOutOfRangeException(nameof(field), field, "Object fields are numbered 0 to 98.");
        return _types[field];
    }

    /// <summary>Record size of a kind.</summary>
    public int Stride(ObjectKind kind) => _strides[(byte)kind - 1];

    /// <summary>Edge word <paramref name="index"/> of a kind's descriptor, zero when out of range.</summary>
    public int Edge(ObjectKind kind, int index)
    {
        if ((byte)kind < 1 || (byte)kind > Kinds || index < 0 || index >= EdgeSlots) return 0;
        // Word 16 is kept out of the edge slots; only HighestEdge reads it.
        return _edges[((byte)kind - 1) * EdgeWords + index];
    }

    /// <summary>Highest edge of a kind's descriptor, zero when out of range.</summary>
    public int HighestEdge(ObjectKind kind)
    {
        if ((byte)kind < 1 || (byte)kind > Kinds) return 0;
        return _edges[((byte)kind - 1) * EdgeWords + EdgeSlots];
    }

    /// <summary>Whether a field type refers to another object.</summary>
    public static bool IsReference(byte type) => type < EdgeSlots;

    /// <summary>Bytes a field of a type takes.</summary>
    public static int Width(byte type)
    {
        // An inline type's width is the type less 128. For example, type 134 takes 6 bytes and
        // type 128 takes none.
        if (type >= Inline) return type - Inline;
        // Types 0 to 15 are references, each two bytes wide.
        if (type < EdgeSlots) return 2;
        return type switch
        {
            18 or 19 or 21 or 22 => 2,
            20 => 4,
            _ => 1,
        };
    }
}
