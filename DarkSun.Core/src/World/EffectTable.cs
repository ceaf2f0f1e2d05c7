using System;
using System.Buffers.Binary;

namespace DarkSun.Core.World;

/// <summary>The loaded effect list: the records in their block, with their count,
/// backing the effect primitives.</summary>
/// <remarks>
/// <para>
/// The loaded block is 1,930 bytes: a ten-byte record per element for up to
/// 192 elements, followed by ten spare bytes. The count is kept apart from the
/// block.
/// </para>
/// <para>
/// The records are ordered by owner; the primitives search the block for an
/// owner by its lower bound, and shift the records above an insertion point down
/// the block.
/// </para>
/// </remarks>
public sealed class EffectTable
{
    /// <summary>The loaded records' capacity, 192.</summary>
    public const int Capacity = 192;

    /// <summary>Bytes per record.</summary>
    public const int RecordSize = 10;

    /// <summary>Bytes of records, the block's first 1,920: 192 at ten.</summary>
    public const int BlockSize = Capacity * RecordSize;

    /// <summary>Bytes of the loaded block: the records, then ten spare bytes.</summary>
    private const int StorageSize = BlockSize + 10;

    /// <summary>
    /// Always 1,930 bytes, so the slot at index 192 lands on the spare bytes.
    /// </summary>
    private readonly byte[] _bytes;

    /// <summary>An empty table.</summary>
    public EffectTable() : this(new byte[StorageSize], 0) { }

    /// <summary>A table holding the given element bytes and count.</summary>
    /// <param name="bytes">The block: 1,920 bytes of records, or 1,930 with the spare bytes.</param>
    /// <param name="count">The count, 192 at most.</param>
    public EffectTable(byte[] bytes, int count)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        if (bytes.Length is not (BlockSize or StorageSize))
            throw new ArgumentException(
                $"The effect list is {BlockSize} bytes of {Capacity} records.", nameof(bytes));
        if (count < 0 || count > Capacity)
            throw new ArgumentOutOfRangeException(nameof(count), count,
                $"The effect list holds at most {Capacity} records.");
        // A 1,930 block is kept as given, sharing the caller's array; a 1,920 block is copied with
        // ten zero bytes added.
        _bytes = bytes.Length == StorageSize ? bytes : [.. bytes, .. new byte[10]];
        Count = (short)count;
    }

    /// <summary>Overwrites this table's bytes and count with another's, as when a game
    /// is loaded.</summary>
    public void Load(EffectTable other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Both arrays are always 1,930 bytes, so the copy fits and carries the spare bytes.
        other._bytes.AsSpan().CopyTo(_bytes);
        Count = other.Count;
    }

    /// <summary>The block's bytes.</summary>
    public ReadOnlySpan<byte> Bytes => _bytes;

    /// <summary>How many records the block holds.</summary>
    public short Count { get; private set; }

    /// <summary>The record at <paramref name="index"/>'s owner, the first word.</summary>
    public short Owner(int index)
        => BinaryPrimitives.ReadInt16LittleEndian(Record(index));

    /// <summary>The record's source, the second word.</summary>
    public short Source(int index)
        => BinaryPrimitives.ReadInt16LittleEndian(Record(index)[2..]);

    /// <summary>The record's parameter, the third word.</summary>
    public short Parameter(int index)
        => BinaryPrimitives.ReadInt16LittleEndian(Record(index)[4..]);

    /// <summary>The record's kind, the seventh byte.</summary>
    public byte Kind(int index)
        => Record(index)[6];

    /// <summary>The record's serial, the eighth byte.</summary>
    public byte Serial(int index)
        => Record(index)[7];

    /// <summary>The record's countdown, the ninth byte.</summary>
    public byte Countdown(int index)
        => Record(index)[8];

    /// <summary>The record's tenth byte.</summary>
    public byte Auxiliary(int index)
        => Record(index)[9];

    /// <summary>The record at <paramref name="index"/> as its ten bytes.</summary>
    public ReadOnlySpan<byte> Record(int index)
        => At(index);

    /// <summary>The index of the first record of the owner, or the count when the
    /// owner has none, by a binary search over the block.</summary>
    public int LowerBound(short owner)
    {
        if (Count == 0)
            return Count;
        int lower = 0, upper = Count;
        int position;
        do
        {
            position = (lower + upper) / 2;
            // Records must be ordered by owner; the result is the first position whose owner is
            // not below the one sought, or the count.
            if (Owner(position) < owner)
            {
                // With adjacent bounds the midpoint equals lower, so lower steps past it to end
                // the loop.
                if (lower == position)
                    position = ++lower;
                else
                    lower = position;
            }
            else
            {
                upper = position;
            }
        } while (lower != upper);
        return position;
    }

    /// <summary>The index of the first record of the owner with the serial, or the
    /// count when the owner has none, by a search from the owner's lower bound.</summary>
    public int FindSerial(short owner, byte serial)
    {
        // Owner is read before the count check, so the last probe reads the slot at the count;
        // with 192 records that is the spare bytes, which At allows.
        for (int position = LowerBound(owner);
             Owner(position) == owner && position < Count;
             position += 1)
            if (Serial(position) == serial)
                return position;
        return Count;
    }

    /// <summary>The index of the first record of the owner wearing the kind, or the
    /// count when there is none, by a search from the owner's lower bound.</summary>
    public int FindKind(short owner, byte kind)
    {
        for (int position = LowerBound(owner);
             Owner(position) == owner && position < Count;
             position += 1)
            if (Kind(position) == kind)
                return position;
        return Count;
    }

    /// <summary>The lowest serial the owner holds no record of, by a probe of every
    /// serial from 0 up; falling off the scan returns 0.</summary>
    public byte FirstUnusedSerial(short owner)
    {
        // Each serial costs a search from the lower bound: up to 256 searches.
        for (int serial = 0; serial <= byte.MaxValue; serial += 1)
        {
            int position = FindSerial(owner, (byte)serial);
            if (Owner(position) != owner || position >= Count)
                return (byte)serial;
        }
        return 0;
    }

    /// <summary>Opens a gap at <paramref name="index"/> by shifting the records above
    /// it down a record.</summary>
    public void Open(int index)
    {
        // Array.Copy copes with the overlap; the gap keeps its old bytes until written. At or past
        // the count only the count rises.
        if (index < Count)
            Move(index + 1, index, Count - index);
        Count += 1;
    }

    /// <summary>Writes the record at <paramref name="index"/> from its words.</summary>
    public void Write(int index, short owner, short source, short parameter,
        byte kind, byte serial, byte countdown, byte auxiliary)
    {
        Span<byte> record = At(index);
        BinaryPrimitives.WriteInt16LittleEndian(record, owner);
        BinaryPrimitives.WriteInt16LittleEndian(record[2..], source);
        BinaryPrimitives.WriteInt16LittleEndian(record[4..], parameter);
        record[6] = kind;
        record[7] = serial;
        record[8] = countdown;
        record[9] = auxiliary;
    }

    /// <summary>Writes <paramref name="index"/>'s ten bytes from the record given.</summary>
    public void Store(int index, ReadOnlySpan<byte> record)
        => record[..RecordSize].CopyTo(At(index));

    /// <summary>Sets the record's owner, the first word.</summary>
    public void SetOwner(int index, short owner)
        => BinaryPrimitives.WriteInt16LittleEndian(At(index), owner);

    /// <summary>Sets the record's countdown, the ninth byte.</summary>
    public void SetCountdown(int index, byte countdown)
        => At(index)[8] = countdown;

    /// <summary>Closes the record at <paramref name="index"/> by shifting the records
    /// above it up a record.</summary>
    public void RemoveAt(int index)
    {
        // The shift includes the slot at the count; at or past the count only the count falls.
        if (index < Count)
            Move(index, index + 1, Count - index);
        Count -= 1;
    }

    private void Move(int to, int from, int records)
        => Array.Copy(_bytes, from * RecordSize, _bytes, to * RecordSize, records * RecordSize);

    /// <summary>The ten bytes of the record at <paramref name="index"/>; a position
    /// past the capacity is fatal to the script.</summary>
    private Span<byte> At(int index)
    {
        // The unsigned cast fails negatives too; index 192 passes and reaches the spare bytes.
        if ((uint)index > Capacity)
            throw new Scripting.ScriptFatalException(
                $"Effect position {index} lies outside the effect list.");
        return _bytes.AsSpan(index * RecordSize, RecordSize);
    }
}
