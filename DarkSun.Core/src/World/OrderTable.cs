using System.Buffers.Binary;
using DarkSun.Core.Scripting;

namespace DarkSun.Core.World;

/// <summary>
/// The per-slot order table of 48 records. Each slot carries target, second
/// subject, kind, visibility mode, two script entry/chunk pairs, a flags byte
/// and the links of the planned-order list; a six-byte mirror is kept per slot.
/// </summary>
public sealed class OrderTable
{
    public const int Slots = 48;
    /// <summary>
    /// Record layout: 0 target, 2 second subject, 4 kind, 6 visibility mode, 8 and 10 entries, 12
    /// and 14 chunks, 16 flags, 17 previous link, 18 next link. The six-byte mirror holds target,
    /// second subject and kind.
    /// </summary>
    public const int RecordSize = 19;
    public const int HeaderSize = 6;
    public const byte Unlinked = 255;
    public const byte ProcessingMark = 128;
    private const int NoHead = -1;
    private readonly byte[] _records;
    private readonly byte[] _headers;

    public OrderTable()
        : this(NewRecords(), NoHead, new byte[Slots * HeaderSize])
    {
    }

    /// <summary>
    /// The arrays are used as given, not copied, so writes here show in the caller's arrays.
    /// </summary>
    public OrderTable(byte[] records, int head, byte[] headers)
    {
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(headers);
        if (records.Length != Slots * RecordSize || headers.Length != Slots * HeaderSize)
            throw new ArgumentException(
                $"The order table is {Slots} records of {RecordSize} bytes and {Slots} headers of {HeaderSize}.");
        _records = records;
        _headers = headers;
        Head = (short)head;
    }

    /// <summary>Loads the records and the list head from saved bytes.</summary>
    public void Load(ReadOnlySpan<byte> records, int head)
    {
        // The head is taken as given, and the mirrors are left alone.
        if (records.Length != Slots * RecordSize)
            throw new ArgumentException($"The order table is {Slots} records of {RecordSize} bytes.", nameof(records));
        records.CopyTo(_records);
        Head = (short)head;
    }

    /// <summary>Empties every record and unlinks it.</summary>
    public void Reset()
    {
        // The mirrors are not cleared here; Free clears a slot's mirror.
        Head = NoHead;
        Array.Clear(_records);
        for (int slot = 0; slot < Slots; slot++)
        {
            _records[slot * RecordSize + 17] = Unlinked;
            _records[slot * RecordSize + 18] = Unlinked;
        }
    }

    public ReadOnlySpan<byte> Records => _records;

    public ReadOnlySpan<byte> Headers => _headers;

    public short Head { get; private set; }

    /// <summary>A read-only view of one slot.</summary>
    public ReadOnlySpan<byte> Record(int slot) => Bytes(slot);

    public short Target(int slot) => Word(slot, 0);

    public short Kind(int slot) => Word(slot, 4);

    public short VisibilityMode(int slot) => Word(slot, 6);

    /// <summary>The script entry of one of the two subjects.</summary>
    public ushort Entry(int slot, bool visibility)
        => (ushort)Word(slot, 8 + (visibility ? 2 : 0));

    /// <summary>The chunk the script image was found in, or -1.</summary>
    public short Chunk(int slot, bool visibility) => Word(slot, 12 + (visibility ? 2 : 0));

    /// <summary>The usage flags; the top bit is a processing mark.</summary>
    public byte Flags(int slot) => Bytes(slot)[16];

    public void SetFlags(int slot, byte flags) => Bytes(slot)[16] = flags;

    /// <summary>The link to the previous record; 255 when unlinked; the head is unlinked.</summary>
    public byte Previous(int slot) => Bytes(slot)[17];

    public byte Next(int slot) => Bytes(slot)[18];

    public void SetVisibilityMode(int slot, short mode) => SetWord(slot, 6, mode);

    public void SetScript(int slot, bool visibility, short entry, short chunk)
    {
        SetWord(slot, 8 + (visibility ? 2 : 0), entry);
        SetWord(slot, 12 + (visibility ? 2 : 0), chunk);
    }

    public void SetOrder(int slot, short target, short second, short kind)
    {
        SetWord(slot, 0, target);
        SetWord(slot, 2, second);
        SetWord(slot, 4, kind);
    }

    public void SetKind(int slot, short kind) => SetWord(slot, 4, kind);

    /// <summary>Issues an order: the kind is set before the subjects it reads.</summary>
    public void Issue(int slot, short kind, short first, short second)
    {
        SetWord(slot, 4, kind);
        SetWord(slot, 0, first);
        SetWord(slot, 2, second);
    }

    /// <summary>Copies the six leading bytes of a slot into its saved mirror.</summary>
    public void Mirror(int slot)
    {
        Span<byte> record = Bytes(slot);
        record[..HeaderSize].CopyTo(_headers.AsSpan(HeaderOffset(slot), HeaderSize));
    }

    public short HeaderKind(int slot)
        => BinaryPrimitives.ReadInt16LittleEndian(_headers.AsSpan(HeaderOffset(slot) + 4));

    public void SetHeaderKind(int slot, short kind)
        => BinaryPrimitives.WriteInt16LittleEndian(_headers.AsSpan(HeaderOffset(slot) + 4), kind);

    /// <summary>Restores a slot from its saved mirror.</summary>
    public void Restore(int slot) => _headers.AsSpan(HeaderOffset(slot), HeaderSize).CopyTo(Bytes(slot));

    /// <summary>The low kind byte of a slot; 0 past the table.</summary>
    public byte KindByte(int slot) => slot < Slots ? (byte)Kind(slot) : (byte)0;

    /// <summary>
    /// Writes one script subject: the visibility branch also carries the kind and
    /// its marked flags byte.
    /// </summary>
    public void WriteScript(int slot, OrderScriptMode mode, ushort entry, short chunk,
        short extra, byte flags)
    {
        bool visibility = mode == OrderScriptMode.Visibility;
        SetWord(slot, 8 + (visibility ? 2 : 0), (short)entry);
        SetWord(slot, 12 + (visibility ? 2 : 0), chunk);
        if (visibility)
        {
            SetWord(slot, 6, extra);
            Span<byte> record = Bytes(slot);
            // The processing mark is kept and combined with flags, so flags replace the other
            // seven bits.
            record[16] = (byte)((record[16] & ProcessingMark) | flags);
        }
    }

    /// <summary>Puts a slot at the head of the list of planned orders.</summary>
    public void Prepend(int slot)
    {
        Span<byte> node = Bytes(slot);
        // The head also has Previous 255, so it needs the separate check. A non-head slot with
        // Previous 255 is taken as unlinked.
        if (node[17] != Unlinked || slot == Head)
            return;
        short oldHead = Head;
        Head = (short)slot;
        node[17] = Unlinked;
        // An empty list has Head -1, which is stored as the next link 255, the unlinked value.
        node[18] = (byte)oldHead;
        if (oldHead != NoHead)
            Bytes(oldHead)[17] = (byte)slot;
    }

    public void Remove(int slot)
    {
        Span<byte> node = Bytes(slot);
        if (node[17] != Unlinked)
        {
            // Links are read as signed; slots stay below 48, so they fit.
            Span<byte> previous = Bytes((sbyte)node[17]);
            previous[18] = node[18];
        }
        if (node[18] != Unlinked)
            Bytes((sbyte)node[18])[17] = node[17];
        // A next link of 255 read as signed is -1, so removing the only slot leaves the list
        // empty.
        if (Head == slot)
            Head = (sbyte)node[18];
        // Removing a slot also zeroes its record data, not just its links.
        node.Clear();
        node[18] = Unlinked;
        node[17] = Unlinked;
    }

    public void Free(int slot)
    {
        Remove(slot);
        Span<byte> record = Bytes(slot);
        record.Clear();
        // Unlike Remove, Free also clears the slot's mirror.
        _headers.AsSpan(HeaderOffset(slot), HeaderSize).Clear();
        record = Bytes(slot);
        record[18] = Unlinked;
        Bytes(slot)[17] = Unlinked;
    }

    /// <summary>Rewrites every order target equal to the given handle, coordinate orders excepted.</summary>
    public void RewriteTargets(short oldHandle, short newHandle)
    {
        for (int slot = 0; slot < Slots; slot++)
        {
            // Kind 15 is skipped because its target word holds an X coordinate, not a handle.
            if (Word(slot, 4) != 15 && Word(slot, 0) == oldHandle)
                SetWord(slot, 0, newHandle);
        }
    }

    /// <summary>Zeroes the kind of every slot from slot five on that is aimed at a handle.</summary>
    public void ClearOrdersAimedAt(short handle)
    {
        // Slots 0 to 4 keep their orders.
        for (int slot = 5; slot < Slots; slot++)
        {
            if (Word(slot, 4) != 15 && Word(slot, 0) == handle)
                SetWord(slot, 4, 0);
        }
    }

    private static byte[] NewRecords()
    {
        var records = new byte[Slots * RecordSize];
        for (int slot = 0; slot < Slots; slot++)
        {
            records[slot * RecordSize + 17] = Unlinked;
            records[slot * RecordSize + 18] = Unlinked;
        }
        return records;
    }

    private static int HeaderOffset(int slot) => slot * HeaderSize;

    private const short CoordinateKind = 15;

    private short Word(int slot, int offset) => BinaryPrimitives.ReadInt16LittleEndian(Bytes(slot)[offset..]);

    private void SetWord(int slot, int offset, short value)
        => BinaryPrimitives.WriteInt16LittleEndian(Bytes(slot)[offset..], value);

    private Span<byte> Bytes(int slot)
    {
        // The unsigned cast sends negative slots into the same throw.
        if ((uint)slot >= Slots)
            throw new ScriptFatalException($"Order slot {slot} lies outside the order table.");
        return _records.AsSpan(slot * RecordSize, RecordSize);
    }
}
