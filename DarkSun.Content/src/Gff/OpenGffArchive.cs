/*
 * Keeps an open GFF archive's directory in memory and edits it in place. The directory lives in a
 * byte buffer that has spare room past its used length, and it holds a type directory of tagged
 * records with sorted chunk records, plus a sorted free list of unused file ranges. Open reads the
 * 28-byte header and the directory. The Find methods return byte positions or indexes, and the
 * Insert, Remove, Take and Release methods then shift bytes while keeping Header.DirectoryLength,
 * Capacity, the free-list offset cell and the record counts in step. Releases and removals set
 * Dirty themselves; inserts and TakeRange do not, and MarkChanged sets it. Flush writes the header
 * and directory back at Header.DirectoryOffset.
 */
using System.Buffers.Binary;

namespace DarkSun.Content.Gff;

/// <summary>
/// Result of FindFreeRange: Offset is where data can go, and Index is the free entry it came from
/// when FromFreeList is true; when FromFreeList is false, Offset is the directory's own offset.
/// </summary>
public readonly record struct FreeFit(uint Offset, bool FromFreeList, int Index);

/// <summary>
/// Directory layout as read here: the u32 at 0 is the type directory's position and the u32 at 4 is
/// the free list's position; the free list is a u16 count then 8-byte (offset, size) entries sorted
/// by offset; the type directory is an i16 count then records of u32 tag, u32 count and 12-byte
/// (id, offset, size) chunk records sorted by id.
/// </summary>
public sealed class OpenGffArchive
{
    /// <summary>
    /// Spare bytes Reload leaves past the used directory for later inserts.
    /// </summary>
    public const int SpareAfterReload = 768;
    public const ushort Writable = 0x0002;
    /// <summary>
    /// When set in Header.Flags, Reload returns 10 without flushing or replacing the buffer.
    /// </summary>
    public const uint CallerBuffer = 0x04;
    public const uint WriteThrough = 0x08;

    private const int FreeEntrySize = 8;
    /// <summary>
    /// Position of the free-list offset cell; the same value 4 is also used as the count's offset
    /// inside a type record.
    /// </summary>
    private const int FreeListOffsetCell = 4;
    internal const int ChunkRecordSize = 12;
    internal const int TypeRecordSize = 8;
    /// <summary>
    /// A segmented type record has this 12-byte header after its 8 bytes, with its run count at the
    /// header's +8, followed by 8-byte runs.
    /// </summary>
    private const int SegmentedHeaderSize = 12;
    private const int RunSize = 8;
    private readonly Stream _file;

    /// <summary>
    /// Reads are little-endian at absolute positions in DirectoryBuffer and throw if fewer bytes
    /// remain than the value needs.
    /// </summary>
    private uint ReadU32(int at) => BinaryPrimitives.ReadUInt32LittleEndian(DirectoryBuffer.AsSpan(at));
    private int ReadI32(int at) => BinaryPrimitives.ReadInt32LittleEndian(DirectoryBuffer.AsSpan(at));
    private ushort ReadU16(int at) => BinaryPrimitives.ReadUInt16LittleEndian(DirectoryBuffer.AsSpan(at));
    private short ReadI16(int at) => BinaryPrimitives.ReadInt16LittleEndian(DirectoryBuffer.AsSpan(at));

    private void WriteU32(int at, uint value) => BinaryPrimitives.WriteUInt32LittleEndian(DirectoryBuffer.AsSpan(at), value);
    private void WriteU16(int at, ushort value) => BinaryPrimitives.WriteUInt16LittleEndian(DirectoryBuffer.AsSpan(at), value);

    /// <summary>
    /// The buffer must hold DirectoryLength used bytes plus capacity spare bytes; inserts consume
    /// that spare room.
    /// </summary>
    public OpenGffArchive(
        Stream file,
        GffHeader header,
        byte[] directory,
        int capacity,
        ushort flags = Writable)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(directory);
        if (header.DirectoryLength > directory.Length || capacity < 0
            || header.DirectoryLength + capacity > directory.Length)
            throw new ArgumentException(
                "The directory buffer is shorter than the directory and its spare room.",
                nameof(directory));

        _file = file;
        Header = header;
        DirectoryBuffer = directory;
        Capacity = capacity;
        Flags = flags;
    }

    public GffHeader Header { get; private set; }
    public byte[] DirectoryBuffer { get; private set; }
    /// <summary>
    /// Only the used part, without the spare bytes.
    /// </summary>
    public ReadOnlySpan<byte> DirectoryBytes => DirectoryBuffer.AsSpan(0, (int)Header.DirectoryLength);
    /// <summary>
    /// Spare bytes past DirectoryLength: inserts subtract their size and removals add it back.
    /// </summary>
    public int Capacity { get; private set; }
    public bool Dirty { get; private set; }
    public ushort Flags { get; set; }
    public OpenGffArchive? Previous { get; set; }

    /// <summary>
    /// The checked cast throws OverflowException if the cell exceeds int.MaxValue.
    /// </summary>
    public int FreeListOffset => checked((int)ReadU32(FreeListOffsetCell));
    public int FreeCount => ReadU16(FreeListOffset);

    /// <summary>
    /// Allocates DirectoryLength + capacity bytes, so capacity 0 leaves no room for any insert
    /// until Reload.
    /// </summary>
    public static OpenGffArchive Open(
        Stream file,
        int capacity = 0,
        ushort flags = Writable)
    {
        ArgumentNullException.ThrowIfNull(file);

        var headerBytes = new byte[28];
        file.Seek(0, SeekOrigin.Begin);
        file.ReadExactly(headerBytes);
        var header = GffHeader.Read(headerBytes);
        // Lengths above int.MaxValue are rejected because the read span is int-sized; the long sum
        // cannot wrap as a uint sum could.
        if (header.DirectoryLength > int.MaxValue ||
            (long)header.DirectoryOffset + header.DirectoryLength > file.Length)
            throw new InvalidDataException("The archive directory lies outside the file.");
        var directory = new byte[header.DirectoryLength + capacity];
        file.Seek(header.DirectoryOffset, SeekOrigin.Begin);
        file.ReadExactly(directory.AsSpan(0, (int)header.DirectoryLength));

        return new OpenGffArchive(file, header, directory, capacity, flags);
    }

    /// <summary>
    /// Entry index starts at list + 2 + index * 8: offset first, size second.
    /// </summary>
    public (uint Offset, uint Size) FreeRange(int index) =>
        (FreeField(index, 0), FreeField(index, 4));

    /// <summary>
    /// Returns 0 once the range is recorded and -1 when it cannot be: under 8 spare bytes or 65535
    /// entries already.
    /// </summary>
    public int ReleaseRange(uint offset, uint size)
    {
        uint tail = offset + size;
        // A range ending where the directory starts is absorbed by moving the directory back, e.g.
        // directory at 4096 and release (4000, 96) gives a directory at 4000, which Flush then
        // writes there; no free entry is added.
        if (tail == Header.DirectoryOffset)
        {
            Header = Header with { DirectoryOffset = Header.DirectoryOffset - size };
            return MarkDirty();
        }

        // This room check precedes the merges, so with under 8 spare bytes even a release that
        // would only merge fails.
        if (Capacity < FreeEntrySize) return -1;
        int list = FreeListOffset;
        int count = FreeCount;
        if (count == ushort.MaxValue) return -1;

        // Only one neighbour merges: a range bridging two entries extends the lower one and leaves
        // the upper entry separate.
        int insert = InsertionIndex(count, offset);
        if (insert != 0)
        {
            var (previousOffset, previousSize) = FreeRange(insert - 1);
            // E.g. entries (100, 20) and (200, 50): releasing (120, 30) gives insert 1, and entry
            // 0 ends at 120, so it becomes (100, 50).
            if (previousOffset + previousSize == offset)
            {
                SetFreeField(insert - 1, 4, previousSize + size);
                return MarkDirty();
            }
        }

        if (insert < count)
        {
            var (nextOffset, nextSize) = FreeRange(insert);
            if (offset + size == nextOffset)
            {
                // The next entry grows backwards: its offset drops by size and its size rises by
                // size.
                SetFreeField(insert, 0, nextOffset - size);
                SetFreeField(insert, 4, nextSize + size);
                return MarkDirty();
            }
        }

        InsertFree(list, count, insert, offset, size);
        return MarkDirty();
    }

    /// <summary>
    /// Best fit: an exact size returns at once, otherwise the smallest sufficient entry wins, the
    /// first one on ties. E.g. sizes 40, 16, 24 and a request of 20 pick index 2.
    /// </summary>
    public FreeFit FindFreeRange(uint size)
    {
        // A header without the archive magic yields offset 0 and no entry.
        if (Header.Magic != GffHeader.ArchiveMagic) return new FreeFit(0, false, 0);

        bool fitFound = false;
        int fitIndex = 0;
        uint fitSize = uint.MaxValue;
        int count = FreeCount;
        for (int i = 0; i < count; i++)
        {
            var (offset, candidate) = FreeRange(i);
            if (candidate == size) return new FreeFit(offset, true, i);
            if (candidate >= size && (!fitFound || candidate < fitSize))
            {
                fitFound = true;
                fitIndex = i;
                fitSize = candidate;
            }
        }

        // With no entry large enough, data goes at the directory's offset, and TakeRange then
        // moves the directory forward past it.
        return fitFound
            ? new FreeFit(FreeRange(fitIndex).Offset, true, fitIndex)
            : new FreeFit(Header.DirectoryOffset, false, 0);
    }

    /// <summary>
    /// Returns -1 on an empty list, otherwise 0 after removing entry index and returning its 8
    /// bytes to Capacity.
    /// </summary>
    public int RemoveFreeRange(int index)
    {
        int list = FreeListOffset;
        int count = FreeCount;
        if (count == 0) return -1;
        int last = count - 1;
        // Only the low 16 bits of last and index are compared.
        if ((short)last != (short)index)
        {
            // Bytes from the end of the removed entry to the end of the directory; they move down
            // 8 bytes, including anything after the free list. For the last entry nothing moves,
            // and shortening DirectoryLength drops the final 8 bytes, so this relies on the free
            // list ending the directory.
            uint remaining = Header.DirectoryLength - (uint)(list + (ushort)((index + 1) << 3) + 2);
            if (remaining != 0)
            {
                int destination = list + (ushort)(index << 3) + 2;
                int source = destination + FreeEntrySize;
                if (remaining > int.MaxValue ||
                    source + remaining > DirectoryBuffer.Length)
                    throw new InvalidDataException(
                        "The free list entry lies outside the directory buffer.");
                Array.Copy(DirectoryBuffer, source, DirectoryBuffer, destination, (int)remaining);
            }
        }

        WriteU16(list, (ushort)last);
        Header = Header with { DirectoryLength = Header.DirectoryLength - FreeEntrySize };
        Capacity += FreeEntrySize;
        Dirty = true;
        return 0;
    }

    /// <summary>
    /// Does nothing to the file when not Dirty. On an I/O, unsupported or access error it returns
    /// false and leaves Dirty set, so a later Flush writes again.
    /// </summary>
    public bool Flush()
    {
        if (Dirty)
        {
            try
            {
                Span<byte> header = stackalloc byte[28];
                Header.Write(header);
                _file.Seek(0, SeekOrigin.Begin);
                _file.Write(header);
                _file.Seek(Header.DirectoryOffset, SeekOrigin.Begin);
                _file.Write(DirectoryBuffer, 0, (int)Header.DirectoryLength);
                _file.Flush();
            }
            catch (Exception error) when (
                error is IOException ||
                error is NotSupportedException ||
                error is UnauthorizedAccessException)
            {
                return false;
            }
        }

        Dirty = false;
        return true;
    }

    /// <summary>
    /// Returns 0 on success, 10 for CallerBuffer, 21 when Flush fails and 14 when the read fails;
    /// on failure the old buffer and Capacity stay.
    /// </summary>
    internal int Reload()
    {
        if ((Header.Flags & CallerBuffer) != 0) return 10;
        if (!Flush()) return 21;

        // The spare room becomes SpareAfterReload whatever Capacity was before.
        var directory = new byte[(int)Header.DirectoryLength + SpareAfterReload];
        try
        {
            _file.Seek(Header.DirectoryOffset, SeekOrigin.Begin);
            _file.ReadExactly(directory.AsSpan(0, (int)Header.DirectoryLength));
        }
        catch (Exception error) when (error is IOException || error is NotSupportedException)
        {
            return 14;
        }

        DirectoryBuffer = directory;
        Capacity = SpareAfterReload;
        return 0;
    }

    /// <summary>
    /// Walks the type records in order and returns the byte position of the one whose tag matches,
    /// or -1.
    /// </summary>
    internal int FindType(GffTag tag)
    {
        int directory = checked((int)ReadU32(0));
        short records = ReadI16(directory);
        directory += 2;
        for (int i = 0; i < records; i++)
        {
            if (ReadU32(directory) == tag.Value) return directory;
            uint count = ReadU32(directory + FreeListOffsetCell);
            // A plain record with count 3 spans 8 + 3 * 12 = 44 bytes; the count's high bit is
            // masked off. A segmented one spans 8 + 12 + runs * 8.
            directory += GffDirectory.IsSegmented(count)
                ? TypeRecordSize + SegmentedHeaderSize + checked((int)ReadU32(directory + TypeRecordSize + 8)) * RunSize
                : TypeRecordSize + (int)(count & 0x7FFFFFFFu) * ChunkRecordSize;
        }

        return -1;
    }

    internal bool IsSegmentedType(int typeAt) =>
        GffDirectory.IsSegmented(ReadU32(typeAt + FreeListOffsetCell));

    /// <summary>
    /// Binary search over 1-based positions with exclusive bounds low and high; ids must be
    /// ascending. E.g. ids 3, 7, 9 and id 9: middle 2 reads 7, low becomes 2, middle 3 reads 9 and
    /// returns its position.
    /// </summary>
    internal int FindChunk(int typeAt, int id)
    {
        uint high = (ReadU32(typeAt + FreeListOffsetCell) & 0x7FFFFFFFu) + 1u;
        uint low = 0;
        do
        {
            uint middle = (high - low + 1 >> 1) + low;
            int record = typeAt + 8 + ((int)middle - 1) * ChunkRecordSize;
            int candidate = ReadI32(record);
            if (candidate == id) return record;
            if (candidate > id) high = middle;
            else low = middle;
        }
        while (high - low > 1);
        return -1;
    }

    /// <summary>
    /// A chunk record is id, then file offset at +4 and size at +8.
    /// </summary>
    internal (uint Offset, uint Size) ChunkRecord(int at) => (ReadU32(at + 4), ReadU32(at + 8));

    /// <summary>
    /// Closes the gap by moving the rest of the directory down 12 bytes; the free list follows the
    /// type records, so its offset cell drops by 12 as well.
    /// </summary>
    internal void RemoveChunkRecord(int typeAt, int chunkAt)
    {
        var header = Header;
        int end = (int)header.DirectoryLength;
        int tail = chunkAt + ChunkRecordSize;
        if (tail > end) throw new InvalidDataException("The chunk record lies beyond the directory.");
        Array.Copy(DirectoryBuffer, tail, DirectoryBuffer, chunkAt, end - tail);
        Dirty = true;
        Header = header with { DirectoryLength = header.DirectoryLength - ChunkRecordSize };
        Capacity += ChunkRecordSize;
        WriteU32(FreeListOffsetCell, (uint)(FreeListOffset - ChunkRecordSize));
        WriteU32(typeAt + FreeListOffsetCell, ReadU32(typeAt + FreeListOffsetCell) - 1);
    }

    /// <summary>
    /// Returns the 0-based index where id belongs, or -1 if id already exists. E.g. ids 3, 7, 9 and
    /// id 5: run 2 reads 7 and steps back, run 1 reads 3 and the next id is 7, so 1 is returned.
    /// </summary>
    internal long FindInsertPosition(int typeAt, int id)
    {
        uint count = ReadU32(typeAt + FreeListOffsetCell);
        if (count == 0) return 0;
        // An id above the last one appends without searching.
        if (RecordId(typeAt, count - 1) < id) return count;
        uint high = count + 1;
        uint low = 0;
        uint run;
        do
        {
            run = (high - low + 1 >> 1) + low;
            int candidate = RecordId(typeAt, run - 1);
            if (candidate < id)
            {
                if (count <= run || RecordId(typeAt, run) > id) return run;
                low = run;
            }
            else if (candidate > id)
            {
                high = run;
                run--;
            }
            else
            {
                return -1;
            }
        }
        while (high - low > 1);
        return run;
    }

    private int RecordId(int typeAt, uint index) =>
        ReadI32(checked(typeAt + 8 + (int)index * ChunkRecordSize));

    /// <summary>
    /// Inserts a new type as the first record, holding one chunk, and shifts everything after the
    /// type count up 20 bytes.
    /// </summary>
    internal void InsertTypeRecord(GffTag tag, int id, uint offset, uint size)
    {
        int directory = checked((int)ReadU32(0));
        int count = directory + 2;
        var header = Header;
        // The bytes from the type count to the end, provided the type directory begins at 8, just
        // after the two offset cells.
        uint remaining = header.DirectoryLength - 10;
        if (remaining > int.MaxValue || count + remaining + TypeRecordSize + ChunkRecordSize > DirectoryBuffer.Length)
            throw new InvalidDataException("The directory has no room for a type record.");

        Array.Copy(DirectoryBuffer, count, DirectoryBuffer, count + TypeRecordSize + ChunkRecordSize, (int)remaining);
        Header = header with { DirectoryLength = header.DirectoryLength + TypeRecordSize + ChunkRecordSize };
        Capacity -= TypeRecordSize + ChunkRecordSize;
        WriteU32(FreeListOffsetCell, (uint)(FreeListOffset + TypeRecordSize + ChunkRecordSize));
        WriteU16(directory, (ushort)(ReadU16(directory) + 1));
        var type = DirectoryBuffer.AsSpan(count);
        tag.Write(type);
        BinaryPrimitives.WriteUInt32LittleEndian(type[4..], 1);
        WriteChunkRecord(type[8..], id, offset, size);
    }

    /// <summary>
    /// index comes from FindInsertPosition and must not be -1; the records from that slot onward
    /// move up 12 bytes, along with the free list, whose offset cell grows to match.
    /// </summary>
    internal void InsertChunkRecord(int typeAt, long index, int id, uint offset, uint size)
    {
        int start = checked(typeAt + 8 + (int)index * ChunkRecordSize);
        uint moved = Header.DirectoryLength - (uint)start;
        if (start > Header.DirectoryLength || moved > int.MaxValue || start + moved +
            ChunkRecordSize > DirectoryBuffer.Length)
            throw new InvalidDataException("The directory has no room for a chunk record.");

        Array.Copy(DirectoryBuffer, start, DirectoryBuffer, start + ChunkRecordSize, (int)moved);
        WriteU32(typeAt + 4, ReadU32(typeAt + 4) + 1);
        WriteChunkRecord(DirectoryBuffer.AsSpan(start), id, offset, size);
        Header = Header with { DirectoryLength = Header.DirectoryLength + ChunkRecordSize };
        Capacity -= ChunkRecordSize;
        WriteU32(FreeListOffsetCell, (uint)(FreeListOffset + ChunkRecordSize));
    }

    private static void WriteChunkRecord(Span<byte> record, int id, uint offset, uint size)
    {
        BinaryPrimitives.WriteInt32LittleEndian(record, id);
        BinaryPrimitives.WriteUInt32LittleEndian(record[4..], offset);
        BinaryPrimitives.WriteUInt32LittleEndian(record[8..], size);
    }

    /// <summary>
    /// Writes at an absolute file offset and returns false on an I/O, unsupported or access error;
    /// it does not set Dirty.
    /// </summary>
    internal bool WriteData(uint offset, ReadOnlySpan<byte> bytes)
    {
        try
        {
            _file.Seek(offset, SeekOrigin.Begin);
            _file.Write(bytes);
            return true;
        }
        catch (Exception error) when (
            error is IOException ||
            error is NotSupportedException ||
            error is UnauthorizedAccessException)
        {
            return false;
        }
    }

    internal void MarkChanged() => Dirty = true;

    /// <summary>
    /// When fit.Offset is the directory's offset, the directory moves forward by size. Otherwise
    /// the free entry shrinks from its front, or is removed when the size matches exactly.
    /// </summary>
    internal void TakeRange(FreeFit fit, uint size)
    {
        if (Header.DirectoryOffset == fit.Offset)
        {
            Header = Header with { DirectoryOffset = Header.DirectoryOffset + size };
            return;
        }

        // Entry index's offset is at entry + 2 and its size at entry + 6.
        int entry = FreeListOffset + (ushort)(fit.Index << 3);
        uint available = ReadU32(entry + 6);
        if (available == size)
        {
            RemoveFreeRange((ushort)fit.Index);
            return;
        }

        // E.g. entry (500, 64) taking 24 becomes (524, 40).
        WriteU32(entry + 6, available - size);
        WriteU32(entry + 2, ReadU32(entry + 2) + size);
    }

    /// <summary>
    /// Binary search for the slot that keeps entries sorted by offset: count when offset follows
    /// the last entry, 0 when the list is empty or offset precedes every entry.
    /// </summary>
    private int InsertionIndex(int count, uint offset)
    {
        if (count != 0 && FreeRange(count - 1).Offset < offset) return count;
        if (count != 0)
        {
            int high = count + 1;
            int low = 0;
            do
            {
                int middle = (high - low + 1 >> 1) + low;
                if (FreeRange(middle - 1).Offset >= offset)
                {
                    high = middle;
                }
                else if (middle < count)
                {
                    if (FreeRange(middle).Offset > offset) return middle;
                    low = middle;
                }
            }
            while (high - low > 1);
        }

        return 0;
    }

    /// <summary>
    /// Moves every byte from the new slot to the end of the used directory up 8 bytes and needs 8
    /// spare bytes past DirectoryLength.
    /// </summary>
    private void InsertFree(int list, int count, int index, uint offset, uint size)
    {
        int destination = list + 2 + index * FreeEntrySize;
        int used = (int)Header.DirectoryLength;
        int moved = used - destination;
        if (moved < 0 || used + FreeEntrySize > DirectoryBuffer.Length)
            throw new InvalidDataException("The free list lies outside the directory buffer.");
        Array.Copy(DirectoryBuffer, destination, DirectoryBuffer, destination + FreeEntrySize, moved);
        Header = Header with { DirectoryLength = Header.DirectoryLength + FreeEntrySize };
        Capacity -= FreeEntrySize;
        WriteU16(list, (ushort)(count + 1));
        SetFreeField(index, 0, offset);
        SetFreeField(index, 4, size);
    }

    private uint FreeField(int index, int field) =>
        ReadU32(FreeListOffset + 2 + index * FreeEntrySize + field);

    private void SetFreeField(int index, int field, uint value) =>
        WriteU32(FreeListOffset + 2 + index * FreeEntrySize + field, value);

    /// <summary>
    /// Returns 0 so ReleaseRange can report success in the same expression.
    /// </summary>
    private int MarkDirty()
    {
        Dirty = true;
        return 0;
    }
}
