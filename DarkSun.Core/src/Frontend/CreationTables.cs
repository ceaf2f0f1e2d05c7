namespace DarkSun.Core.Frontend;

/// <summary>Reads character creation tables out of the original executable
/// image by segment and offset.</summary>
public sealed class CreationTables
{
    /// <summary>Segment of the creation table.</summary>
    public const int Creation = 14548;

    /// <summary>Segment of the race table.</summary>
    public const int Races = 14576;

    /// <summary>Segment of the group table.</summary>
    public const int Groups = 16561;

    private const int SegmentBase = 21504;

    private readonly byte[] _exe;

    private CreationTables(byte[] exe)
    {
        _exe = exe;
    }

    public static CreationTables FromExecutable(byte[] exe)
    {
        ArgumentNullException.ThrowIfNull(exe);
        // The array is kept by reference, so later changes to it show up in reads.
        return new CreationTables(exe);
    }

    public byte Byte(int segment, int offset) => _exe[Address(segment, offset)];

    public sbyte SByte(int segment, int offset) => (sbyte)_exe[Address(segment, offset)];

    /// <summary>A little-endian 16-bit word.</summary>
    public ushort Word(int segment, int offset) =>
        (ushort)(_exe[Address(segment, offset)] | _exe[Address(segment, offset) + 1] << 8);

    public ReadOnlySpan<byte> Bytes(int segment, int offset, int count) =>
        _exe.AsSpan(Address(segment, offset), count);

    /// <summary>
    /// The address is segment × 16 + 21504 + the low 16 bits of the offset. Races at offset 4 gives
    /// 233216 + 21504 + 4 = 254724. A negative offset wraps, so -1 becomes 0xFFFF.
    /// </summary>
    private static int Address(int segment, int offset) =>
        segment * 16 + SegmentBase + (offset & 0xFFFF);
}
