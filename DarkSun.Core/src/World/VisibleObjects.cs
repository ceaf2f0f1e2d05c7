using System.Buffers.Binary;
using DarkSun.Core.Scripting;

namespace DarkSun.Core.World;

/// <summary>
/// The object records of the current screen, kept ordered by
/// <see cref="VisibleRecord.Y" />, then <see cref="VisibleRecord.X" />, then
/// <see cref="VisibleRecord.Z" />.
/// </summary>
public sealed class VisibleObjects {
    /// <summary>
    /// The number of bytes a visible object record occupies.
    /// </summary>
    public const int RecordSize = 8;

    /// <summary>
    /// The number of records there is room for.
    /// </summary>
    public const int Capacity = 1250;

    /// <summary>
    /// The <c>flags</c> bit that marks a record as being in use.
    /// </summary>
    public const byte InUse = 0x08;

    /// <summary>
    /// A record holds X at 0 and Y at 2, both unsigned, Z as a signed byte at 4, flags at 5, and
    /// the owner, signed, at 6.
    /// </summary>
    private const int FlagsOffset = 5;
    private const int OwnerOffset = 6;

    private readonly byte[] _records;

    /// <summary>
    /// Initializes an empty set with no records in it.
    /// </summary>
    public VisibleObjects() : this(new byte[Capacity * RecordSize]) {
    }

    /// <summary>
    /// Initializes a set over the records' whole allocation.
    /// </summary>
    /// <param name="records">The records, <see cref="Capacity" /> of them. Referenced by this instance.</param>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="records" /> is <see langword="null" />.
    /// </exception>
    /// <exception cref="ArgumentException">
    /// <paramref name="records" /> is not <c>Capacity * RecordSize</c> bytes.
    /// </exception>
    public VisibleObjects(byte[] records) {
        ArgumentNullException.ThrowIfNull(records);

        // That is 10,000 bytes: 1250 records of 8.
        if (records.Length != Capacity * RecordSize) {
            throw new ArgumentException(
                $"The visible objects are {Capacity} records of {RecordSize} bytes.",
                nameof(records));
        }

        // Count is the length of the leading run flagged InUse. A record after the first gap is
        // not counted even if it is flagged.
        _records = records;

        // The leading records marked in use are counted.
        while (Count < Capacity && (records[Count * RecordSize + FlagsOffset] & InUse) != 0) {
            Count++;
        }
    }

    /// <summary>
    /// Replaces the records with a saved order.
    /// </summary>
    public void Load(ReadOnlySpan<byte> saved) {
        // Cleared first, so a shorter save leaves zeros after it and the recount stops there. A
        // longer one is cut to 10,000 bytes.
        _records.AsSpan().Clear();
        saved[..Math.Min(saved.Length, _records.Length)].CopyTo(_records);
        RecountFromRecords();
    }

    /// <summary>
    /// Reads the current screen's placements, which are stored already in order.
    /// </summary>
    public void ReadPlacements(ReadOnlySpan<byte> placements) {
        _records.AsSpan().Clear();
        placements[..Math.Min(placements.Length, _records.Length)].CopyTo(_records);
        RecountFromRecords();
    }

    /// <summary>
    /// Finds the records inside a viewport's bracket.
    /// </summary>
    /// <param name="left">The viewport's left edge.</param>
    /// <param name="top">The viewport's top edge.</param>
    /// <param name="right">The viewport's right edge.</param>
    /// <param name="bottom">The viewport's bottom edge.</param>
    /// <returns>The range of records to read, and the bracket's horizontal extent.</returns>
    /// <remarks>
    /// The bracket extends the viewport by 65 horizontally and 64 vertically, and is
    /// stored as <see cref="Window" />.
    /// </remarks>
    public (int Start, int End, int Left, int Right) InView(
        int left,
        int top,
        int right,
        int bottom) {
        // For a view of 0 to 319 by 0 to 199, the bracket is -65 to 384 across and -64 to 263
        // down. The sums wrap to 16 bits.
        short minimumX = (short)(left - 65);
        short minimumY = (short)(top - 64);
        short maximumX = (short)(right + 65);
        short maximumY = (short)(bottom + 64);

        Window = (minimumX, minimumY, maximumX, maximumY);
        ScanStart = 0;

        int start = 0;

        // Records are sorted by Y, so a forward scan finds the first with Y above minimumY. Y
        // equal to minimumY is left out.
        while (start < Count && (short)Get(start).Y <= minimumY) {
            start++;
        }

        ScanStart = (short)start;

        int end = start;

        // A record stays in while Y - 64 is at most maximumY, so Y reaches bottom + 128, which is
        // 327 for a bottom of 199.
        while (end < Count && (short)(Get(end).Y - 64) <= maximumY) {
            end++;
        }

        return (start, end, minimumX, maximumX);
    }

    /// <summary>
    /// Gets or sets the index the last scan started from.
    /// </summary>
    public short ScanStart { get; set; }

    /// <summary>
    /// Replaces the recorded window, outside any scan.
    /// </summary>
    internal void LoadWindow(short minX, short minY, short maxX, short maxY)
        => Window = (minX, minY, maxX, maxY);

    /// <summary>
    /// Gets the bracket the last scan stored.
    /// </summary>
    public (short MinimumX, short MinimumY, short MaximumX, short MaximumY) Window { get; private set; }

    /// <summary>
    /// Gets the records as they are, in order, for saving.
    /// </summary>
    public ReadOnlySpan<byte> Records => _records;

    /// <summary>
    /// Gets how many records are in use.
    /// </summary>
    public int Count { get; set; }

    /// <summary>
    /// Gets or sets the index the per-sprite scan cursor rests at.
    /// </summary>
    public short ScanCursor { get; set; }

    /// <summary>
    /// Removes the record at an index, closing the gap.
    /// </summary>
    /// <param name="index">The index to remove.</param>
    /// <param name="actors">The actors, whose visible indices past the gap are decremented.</param>
    public void RemoveAt(int index, ActorTable actors) {
        if (Count == 0) {
            return;
        }

        // Count drops first, but Remove gets the old count. Removing the last record only lowers
        // Count, since nothing is behind it.
        int count = Count--;
        Remove(index, count, actors);
    }

    /// <summary>
    /// Adds a record where it sorts, shifting the ones behind it down a position.
    /// </summary>
    public int Add(VisibleRecord record, ActorTable actors) {
        // The new record's slot is the old Count, and Insert searches only the records before it.
        int used = Count++;
        return Insert(record, used, actors);
    }

    /// <summary>
    /// Clears a record's flags.
    /// </summary>
    public void ClearFlags(int index) {
        // This clears InUse too, but Count is left as it is.
        Record(index)[FlagsOffset] = 0;
    }

    /// <summary>
    /// Gets a record's owner.
    /// </summary>
    /// <param name="index">The record's index.</param>
    /// <returns>The owner.</returns>
    public short Owner(int index) {
        return BinaryPrimitives.ReadInt16LittleEndian(Record(index)[OwnerOffset..]);
    }

    /// <summary>
    /// Sets a record's owner.
    /// </summary>
    /// <param name="index">The record's index.</param>
    /// <param name="owner">The owner to set.</param>
    public void SetOwner(int index, short owner) {
        BinaryPrimitives.WriteInt16LittleEndian(Record(index)[OwnerOffset..], owner);
    }

    /// <summary>
    /// Gets a record.
    /// </summary>
    /// <param name="index">The record's index.</param>
    /// <returns>The record.</returns>
    public VisibleRecord Get(int index) {
        Span<byte> record = Record(index);

        return new VisibleRecord(
            BinaryPrimitives.ReadUInt16LittleEndian(record),
            BinaryPrimitives.ReadUInt16LittleEndian(record[2..]),
            (sbyte)record[4],
            record[FlagsOffset],
            BinaryPrimitives.ReadInt16LittleEndian(record[OwnerOffset..]));
    }

    /// <summary>
    /// Sets a record.
    /// </summary>
    /// <param name="index">The record's index.</param>
    /// <param name="value">The record to write.</param>
    public void Set(int index, VisibleRecord value) {
        Span<byte> record = Record(index);
        BinaryPrimitives.WriteUInt16LittleEndian(record, value.X);
        BinaryPrimitives.WriteUInt16LittleEndian(record[2..], value.Y);
        record[4] = (byte)value.Z;
        record[FlagsOffset] = value.Flags;
        BinaryPrimitives.WriteInt16LittleEndian(record[OwnerOffset..], value.Owner);
    }

    /// <summary>
    /// Moves a record to its proper place after its coordinates have changed.
    /// </summary>
    /// <param name="oldIndex">The record's current index.</param>
    /// <param name="record">The record with its new coordinates.</param>
    /// <param name="count">The number of records that are in use.</param>
    /// <param name="actors">The actors whose visible indices it adjusts.</param>
    /// <returns>The record's new index.</returns>
    public int Place(int oldIndex, VisibleRecord record, int count, ActorTable actors) {
        // Search also sees the record's old copy at oldIndex. For a record at 2 that sorts before
        // 5, records 3 and 4 move down to 2 and 3, and the record lands at 4.
        int newIndex = Search(record, count);

        if ((ushort)newIndex > (ushort)oldIndex) {
            // Out towards the end: everything between them moves up one and the
            // record lands in the position just before the one it sorts at.
            Remove(oldIndex, newIndex, actors);
            Set(newIndex - 1, record);
            return newIndex - 1;
        }

        // Moving back, Insert searches only the records before oldIndex and shifts those from the
        // new index up one over the old slot. For a record at 5 that sorts at 2, records 2 to 4
        // move to 3 to 5.
        return Insert(record, oldIndex, actors);
    }

    private int Insert(VisibleRecord record, int used, ActorTable actors) {
        int newIndex = Search(record, used);

        if (used - newIndex != 0) {
            // Records from newIndex up to used move up one, and ShiftVisibleIndices keeps the
            // actors pointing at them.
            _records.AsSpan(newIndex * RecordSize, (used - newIndex) * RecordSize)
                .CopyTo(_records.AsSpan((newIndex + 1) * RecordSize));
            actors.ShiftVisibleIndices(newIndex, used, 1);
        }

        Set(newIndex, record);
        return newIndex;
    }

    private void Remove(int index, int used, ActorTable actors) {
        // An index at or past the last used record leaves no gap to close.
        if (used == 0 || used - 1 <= (ushort)index) {
            return;
        }

        // The freed record is not zeroed.
        int remaining = used - index - 1;

        if (remaining == 0) {
            return;
        }

        _records.AsSpan((index + 1) * RecordSize, remaining * RecordSize)
            .CopyTo(_records.AsSpan(index * RecordSize));
        // Actors pointing past the gap are shifted down one.
        actors.ShiftVisibleIndices(index, used, -1);
    }

    /// <summary>
    /// The index at which a record sorts among the first <paramref name="count" /> of
    /// them.
    /// </summary>
    /// <param name="key">The record to place.</param>
    /// <param name="count">How many records are in use.</param>
    /// <returns>The matching index, or the one it would be inserted at.</returns>
    private int Search(VisibleRecord key, int count) {
        // An empty set inserts at 0.
        if (count == 0) {
            return 0;
        }

        int low;
        int high = count - 1;
        low = 0;
        int middle = high >> 1;

        while (true) {
            VisibleRecord candidate = Get(middle);
            // X and Y compare unsigned and Z signed, in the same Y, X, Z order the set is kept in.
            int comparison = key.Y.CompareTo(candidate.Y);

            if (comparison == 0) {
                comparison = key.X.CompareTo(candidate.X);
            }

            if (comparison == 0) {
                comparison = key.Z.CompareTo(candidate.Z);
            }

            if (comparison == 0) {
                // An equal record returns its own index, so a new one goes before it.
                return middle;
            }

            if (comparison < 0) {
                if (middle == low) {
                    // Low and high close on [0, count). A key below low's record sorts at low, and
                    // one above high's sorts just after it.
                    return middle;
                }

                high = middle = middle - 1;
            } else {
                if (middle == high) {
                    return middle + 1;
                }

                low = middle = middle + 1;
                middle = high;
            }

            middle = ((middle - low) >> 1) + low;
        }
    }

    private Span<byte> Record(int index) {
        // The bound is Capacity, not Count, so slots past the used ones can be read and written.
        if ((uint)index >= Capacity) {
            throw new ScriptFatalException($"Visible object {index} lies outside the allocation.");
        }

        return _records.AsSpan(index * RecordSize, RecordSize);
    }

    private void RecountFromRecords() {
        Count = 0;

        while (Count < Capacity && (_records[Count * RecordSize + FlagsOffset] & InUse) != 0) {
            Count++;
        }
    }

    /// <summary>
    /// The class of a record's image, comparable against the placement class.
    /// </summary>
    public int Class(int index)
        => Record(index)[FlagsOffset] & 0x07;
}
