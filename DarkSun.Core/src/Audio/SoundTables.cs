/*
 * Holds the sound table as objects and fills it from an executable image. SoundTableLoader walks
 * 182 six-byte entries at a fixed address. From each entry's segment and offset it loads a 16-byte
 * SoundDescriptor, and it also copies 31 three-byte music rows. SoundDescriptor keeps its raw
 * bytes and exposes its fields as views on them, so one setter can change what another getter
 * returns. SoundData bundles the table with the per-slot substitute bytes and the raw music rows.
 */
namespace DarkSun.Core.Audio;

// The 16-byte device descriptor, src/Sound.c:41.
public sealed class SoundDescriptor
{
    public const int Size = 16;
    /// <summary>
    /// Every property reads and writes this array, so the descriptor's state is exactly these 16
    /// bytes.
    /// </summary>
    private readonly byte[] _bytes = new byte[Size];

    /// <summary>
    /// Several views overlap. Channel and Key are Block's low and high bytes, Resource spans
    /// DefaultVolume and DefaultPan, SampleVolume is Length's high byte, and SamplePan is Elapsed's
    /// low byte. For example, setting Channel to 3 while Block is 0x1234 makes Block 0x1203.
    /// </summary>
    public byte Channel { get => _bytes[2]; set => _bytes[2] = value; }
    public ushort Block { get => Word(2); set => SetWord(2, value); }
    public byte Key { get => _bytes[3]; set => _bytes[3] = value; }
    public byte Velocity { get => _bytes[4]; set => _bytes[4] = value; }
    public byte Bank { get => _bytes[5]; set => _bytes[5] = value; }
    public byte Patch { get => _bytes[6]; set => _bytes[6] = value; }
    // Shares its byte with Patch.
    public byte Priority { get => _bytes[6]; set => _bytes[6] = value; }

    public byte DefaultVolume { get => _bytes[7]; set => _bytes[7] = value; }
    public byte DefaultPan { get => _bytes[8]; set => _bytes[8] = value; }
    /// <summary>
    /// Length and Elapsed are signed through the short cast, so a word of 0xFFFF reads as -1.
    /// </summary>
    public short Length { get => (short)Word(9); set => SetWord(9, (ushort)value); }
    public short Elapsed { get => (short)Word(11); set => SetWord(11, (ushort)value); }
    public ushort Resource { get => Word(7); set => SetWord(7, value); }
    public byte SampleVolume { get => _bytes[10]; set => _bytes[10] = value; }
    public byte SamplePan { get => _bytes[11]; set => _bytes[11] = value; }
    public byte HasSequence { get => _bytes[13]; set => _bytes[13] = value; }
    public byte SequenceIndex { get => _bytes[14]; set => _bytes[14] = value; }

    public ReadOnlySpan<byte> Bytes => _bytes;

    // Copy at most Size bytes so a longer row never disturbs the next; the
    // rest stays zero.
    public void Load(ReadOnlySpan<byte> bytes)
    {
        // The clear comes first so a short input leaves the remaining bytes zero. For example, 10
        // input bytes leave bytes 10 to 15 at 0.
        Array.Clear(_bytes);
        bytes[..Math.Min(bytes.Length, Size)].CopyTo(_bytes);
    }

    /// <summary>
    /// Words are little-endian: bytes 0x34, 0x12 read as 0x1234.
    /// </summary>
    private ushort Word(int offset) => (ushort)(_bytes[offset] | _bytes[offset + 1] << 8);
    private void SetWord(int offset, ushort value)
    {
        _bytes[offset] = (byte)value;
        _bytes[offset + 1] = (byte)(value >> 8);
    }
}

// The 6-byte table.
public sealed class SoundSlot
{
    /// <summary>
    /// The engine treats 0 as free and 1 as busy. Kind selects the path in SoundEngine.Start.
    /// </summary>
    public byte State { get; set; }
    public byte Kind { get; set; }
    public SoundDescriptor Descriptor { get; set; } = new();
}

public sealed class SoundTable
{
    public const int Capacity = 182;

    private readonly SoundSlot[] _slots = new SoundSlot[Capacity];

    public SoundTable()
    {
        // Every slot exists from construction, so the indexer never returns null.
        for (int i = 0; i < Capacity; i++) _slots[i] = new SoundSlot();
    }

    /// <summary>
    /// Ids outside 0..181 throw.
    /// </summary>
    public SoundSlot this[int id] => _slots[id];
}

// What the data stage holds besides the 182 slots.
public sealed class SoundData(SoundTable table, byte[] substitutes, byte[] musicRows)
{
    public SoundTable Table { get; } = table;

    // One slot→sound substitute per slot.
    public byte[] Substitutes { get; } = substitutes;

    // The 31 dispatcher rows as raw (byte0, flags, limit).
    public byte[] MusicRows { get; } = musicRows;

    // The rows from their flag byte on.
    public byte[] TrackLimits =>
        MusicRows.Length == 0 ? [] : MusicRows[1..];

    /// <summary>
    /// Reads byte 0 of the slot's row. For example, slot 5 reads index 15. A negative slot becomes
    /// a large unsigned value and returns 0, as does any slot past the rows.
    /// </summary>
    public int SequenceResource(int slot) =>
        (uint)(slot * 3 + 0) >= MusicRows.Length ? 0 : MusicRows[slot * 3 + 0];
}

// Reads the sound table and the music rows out of the original executable.
public static class SoundTableLoader
{
    /// <summary>
    /// Address gives the table at 15000 * 16 + 21504 + 2210 = 263714, and the music rows at 17238 *
    /// 16 + 21504 + 5748 = 303060.
    /// </summary>
    private const int SegmentBase = 21504;
    private const int TableSegment = 15000;
    private const int TableOffset = 2210;
    private const int DataSegment = 17238;
    private const int MusicRowsOffset = 5748;
    private const int MusicRowCount = 31;
    private const int EntrySize = 6;

    public static SoundData FromExecutable(byte[] exe)
    {
        ArgumentNullException.ThrowIfNull(exe);
        SoundTable table = new();
        byte[] substitutes = new byte[SoundTable.Capacity];
        int tableStart = Address(TableSegment, TableOffset);
        // The whole table must fit inside the image, or loading fails before any slot is filled.
        if (tableStart + SoundTable.Capacity * EntrySize > exe.Length)
            throw new InvalidDataException("The executable is too short for the sound table.");
        for (int i = 0; i < SoundTable.Capacity; i++)
        {
            int entry = tableStart + i * EntrySize;
            SoundSlot slot = table[i];
            slot.State = exe[entry];
            slot.Kind = exe[entry + 1];
            int offset = exe[entry + 2] | exe[entry + 3] << 8;
            int segment = exe[entry + 4] | exe[entry + 5] << 8;
            // An entry whose segment and offset are both zero keeps an all-zero descriptor and a
            // zero substitute.
            if (segment == 0 && offset == 0) continue;
            int descriptor = Address(segment, offset);
            if (descriptor >= exe.Length) continue;
            // A descriptor that starts inside the image but runs past its end is loaded short, and
            // its missing bytes stay zero.
            slot.Descriptor.Load(exe.AsSpan(descriptor, Math.Min(SoundDescriptor.Size, exe.Length - descriptor)));
            // The substitute for each slot is the descriptor's byte 4, the same byte Velocity
            // reads.
            substitutes[i] = slot.Descriptor.Bytes[4];
        }
        int rows = Address(DataSegment, MusicRowsOffset);
        // The 93 row bytes are copied out, so the returned data no longer depends on the image.
        if (rows + MusicRowCount * 3 > exe.Length)
            throw new InvalidDataException("The executable is too short for the music rows.");
        return new SoundData(table, substitutes, exe.AsSpan(rows, MusicRowCount * 3).ToArray());
    }

    /// <summary>
    /// Only the offset is masked to 16 bits. The segment is scaled by 16 with no wrap.
    /// </summary>
    private static int Address(int segment, int offset) =>
        segment * 16 + SegmentBase + (offset & 0xFFFF);
}
