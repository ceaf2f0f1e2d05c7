/*
 * Keeps forty-eight path records in one byte array and reads or writes each record's fields at
 * fixed byte offsets. Bytes 0 to 15 hold steps, 16 the cursor and 17 the direction, and
 * little-endian 16-bit words at 18, 22 and 26 hold the destination, the start and the walked
 * length. Every accessor goes through one bounds-checked slice, so a bad slot fails before any
 * byte is touched.
 */
using System.Buffers.Binary;

namespace DarkSun.Core.World;

/// <summary>The path table: forty-eight routes of twenty-eight bytes.</summary>
public sealed class PathTable
{
    public const int Slots = 48;
    public const int RecordSize = 28;
    public const int StepCapacity = 16;
    public const byte NoDirection = 255;

    private readonly byte[] _records;
    public PathTable() : this(new byte[Slots * RecordSize]) { }

    /// <summary>
    /// The array is kept, not copied, so writes through the table show in the caller's array and
    /// the reverse.
    /// </summary>
    public PathTable(byte[] records)
    {
        ArgumentNullException.ThrowIfNull(records);
        if (records.Length != Slots * RecordSize)
            throw new ArgumentException($"The path table is {Slots} records of {RecordSize} bytes.", nameof(records));
        _records = records;
    }

    public void Load(ReadOnlySpan<byte> records)
    {
        if (records.Length != Slots * RecordSize)
            throw new ArgumentException($"The path table is {Slots} records of {RecordSize} bytes.", nameof(records));
        // Copies into the existing array instead of replacing it, so a caller-supplied backing
        // array stays shared.
        records.CopyTo(_records);
    }

    public ReadOnlySpan<byte> Records => _records;
    public ReadOnlySpan<byte> Record(int slot) => Bytes(slot);
    public byte Direction(int slot) => Bytes(slot)[17];
    public void SetDirection(int slot, byte direction) => Bytes(slot)[17] = direction;
    public byte Cursor(int slot) => Bytes(slot)[StepCapacity];
    public void SetCursor(int slot, byte cursor) => Bytes(slot)[StepCapacity] = cursor;
    public byte Step(int slot, int index) => Bytes(slot)[index];
    public void SetStep(int slot, int index, byte step) => Bytes(slot)[index] = step;
    public (short X, short Y) Destination(int slot) => (Word(slot, 18), Word(slot, 20));
    public void SetDestination(int slot, short x, short y) { SetWord(slot, 18, x); SetWord(slot, 20, y); }
    public (short X, short Y) Start(int slot) => (Word(slot, 22), Word(slot, 24));
    public void SetStart(int slot, short x, short y) { SetWord(slot, 22, x); SetWord(slot, 24, y); }
    public short Walked(int slot) => Word(slot, 26);
    public void SetWalked(int slot, short length) => SetWord(slot, 26, length);

    private short Word(int slot, int offset) => BinaryPrimitives.ReadInt16LittleEndian(Bytes(slot)[offset..]);
    private void SetWord(int slot, int offset, short value) => BinaryPrimitives.WriteInt16LittleEndian(Bytes(slot)[offset..], value);

    private Span<byte> Bytes(int slot)
    {
        // The unsigned cast folds negative slots into the same test: -1 becomes 4294967295, which
        // fails.
        if ((uint)slot >= Slots)
            throw new DarkSun.Core.Scripting.ScriptFatalException($"Path slot {slot} lies outside the path table.");
        // Slot 2, for example, spans bytes 56 through 83.
        return _records.AsSpan(slot * RecordSize, RecordSize);
    }
}
