using System;
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace DarkSun.Core.Scripting;

/// <summary>
/// A script's memory, exposed once as addressable cells.
/// </summary>
public sealed class ScriptMemory
{
    /// <summary>
    /// The size of the scratch string.
    /// </summary>
    public const int StringBufferSize = 300;

    /// <summary>
    /// Held in a one-element array so Storage can view its four bytes as a span. An accumulator
    /// cell can then be fetched or stored at byte, word or long width like any table.
    /// </summary>
    private readonly int[] _accumulator = new int[1];

    /// <summary>
    /// Creates the memory over the two storages a program shares.
    /// </summary>
    public ScriptMemory(IScriptNames names, ScriptVariables variables)
    {
        Names = names;
        Variables = variables ?? throw new ArgumentNullException(nameof(variables));
        StringBuffer = new byte[StringBufferSize];
    }

    /// <summary>
    /// The engine's script variables.
    /// </summary>
    public ScriptVariables Variables { get; }

    /// <summary>
    /// The engine's script names.
    /// </summary>
    public IScriptNames Names { get; }

    /// <summary>
    /// The scratch string cells outside the tables address.
    /// </summary>
    public byte[] StringBuffer { get; }

    /// <summary>
    /// The object system's inline string fields.
    /// </summary>
    public Func<int, byte[]>? InlineText { get; set; }

    /// <summary>
    /// The object system's inline string fields, writable.
    /// </summary>
    public Func<int, Memory<byte>>? InlineMemory { get; set; }

    /// <summary>
    /// The accumulator's 32-bit signed value; the widths a fetch asks for
    /// mask it.
    /// </summary>
    public int Accumulator
    {
        get => _accumulator[0];
        set => _accumulator[0] = value;
    }

    /// <summary>
    /// Whether a store has touched a local's storage, and the next chunk's
    /// beginning must clear it first.
    /// </summary>
    public bool LocalsChanged { get; set; }

    /// <summary>
    /// Fetches a cell's value at a width.
    /// </summary>
    public int Read(ScriptCell cell, CellWidth width)
    {
        if (cell.Kind == CellKind.Name)
        {
            // Only the width's low bits survive. NameWidth throws on a long fetch from a two-byte
            // slot, so only slots 41..42 can be read at long width.
            return Names.Read(cell.Index) & Mask(NameWidth(cell.Index, width));
        }

        var bytes = Bytes(cell, width);
        // Byte and word fetches zero-extend and only long is signed: a word holding 0xFFFF reads
        // 65535, not -1.
        return width switch
        {
            CellWidth.Byte => bytes[0],
            CellWidth.Word => BinaryPrimitives.ReadUInt16LittleEndian(bytes),
            _ => BinaryPrimitives.ReadInt32LittleEndian(bytes),
        };
    }

    /// <summary>
    /// Stores a value in a cell at a width.
    /// </summary>
    public void Write(ScriptCell cell, CellWidth width, int value)
    {
        if (cell.Kind == CellKind.Name)
        {
            var mask = Mask(NameWidth(cell.Index, width));
            // Bits outside the width keep their old value: a byte write of 0xAB to a slot holding
            // 0x1234 leaves 0x12AB.
            var written = (Names.Read(cell.Index) & ~mask) | (value & mask);
            // Two-byte slots keep a signed 16-bit value, so 0x8000 is stored as -32768.
            Names.Write(cell.Index, ScriptNameSlot.IsLong(cell.Index) ? written : (short)written);
            return;
        }

        var bytes = Bytes(cell, width);
        switch (width)
        {
            case CellWidth.Byte:
                bytes[0] = (byte)value;
                break;
            case CellWidth.Word:
                BinaryPrimitives.WriteUInt16LittleEndian(bytes, (ushort)value);
                break;
            default:
                BinaryPrimitives.WriteInt32LittleEndian(bytes, value);
                break;
        }
    }

    /// <summary>
    /// The bytes a string cell holds, up to the terminating zero.
    /// </summary>
    public ReadOnlySpan<byte> Text(ScriptCell cell)
    {
        if (cell.Kind == CellKind.Name)
        {
            var bytes = NameBytes(cell.Index);
            var zero = bytes.AsSpan().IndexOf((byte)0);
            // A name with no zero in its two or four bytes comes back whole.
            return zero < 0 ? bytes : bytes.AsSpan(0, zero);
        }

        if (cell.Kind == CellKind.ObjectText)
        {
            // Inline text is returned as the delegate gives it, not cut at a zero.
            var moved = InlineText ?? throw new ScriptUnsupportedException(
                "The object system's inline text is not available.");
            return moved(cell.Index);
        }

        var storage = Storage(cell.Kind);
        // The index is scaled by element size: GlobalWord 5 starts at byte 10, LocalString 3 at
        // byte 126.
        var offset = Offset(cell);
        if (offset < 0 || offset >= storage.Length)
        {
            throw Outside(cell.Index);
        }

        var tail = storage.Slice(offset);
        var end = tail.IndexOf((byte)0);
        // With no zero the text runs on to the end of the whole table, past its own 42-byte
        // string.
        return end < 0 ? tail : tail.Slice(0, end);
    }

    /// <summary>
    /// Copies one string cell unto another, the terminating zero included.
    /// </summary>
    public void CopyText(ScriptCell destination, ScriptCell source)
    {
        // The text is copied out of the source before the destination is written.
        var text = Text(source).ToArray();
        // The extra trailing byte stays zero and becomes the terminator.
        var bytes = new byte[text.Length + 1];
        text.CopyTo(bytes, 0);
        Store(destination, bytes);
    }

    /// <summary>
    /// Stores bytes into a string cell, terminating zero included.
    /// </summary>
    public void CopyBytes(ScriptCell destination, ReadOnlySpan<byte> bytes) => Store(destination, bytes);

    private void Store(ScriptCell destination, ReadOnlySpan<byte> bytes)
    {
        if (destination.Kind == CellKind.Name)
        {
            var field = NameBytes(destination.Index);
            // A shorter run overwrites only the leading bytes; the rest keep the slot's old value.
            if (bytes.Length > field.Length)
            {
                throw Outside(destination.Index);
            }

            bytes.CopyTo(field);
            // Names holds integers, so the bytes are read back as the slot's long or short value
            // before being written.
            var value = field.Length == 4
                ? BinaryPrimitives.ReadInt32LittleEndian(field)
                : BinaryPrimitives.ReadInt16LittleEndian(field);
            Names.Write(destination.Index, value);
            return;
        }

        var storage = destination.Kind == CellKind.ObjectText ? InlineSpan(destination.Index) : Storage(destination.Kind);
        // An inline field starts at its own address, so its bytes begin at offset zero.
        var offset = destination.Kind == CellKind.ObjectText ? 0 : Offset(destination);
        // The whole run, terminator included, must fit or nothing is written.
        if (offset < 0 || offset + bytes.Length > storage.Length)
        {
            throw Outside(destination.Index);
        }

        bytes.CopyTo(storage.Slice(offset));
    }

    /// <summary>
    /// An object system inline field, the cell aliases it writes through.
    /// </summary>
    private Span<byte> InlineSpan(int address)
    {
        var span = InlineMemory ?? throw new ScriptUnsupportedException(
            "The object system's inline fields are not available.");
        return span(address).Span;
    }

    /// <summary>
    /// A name's stored value, in the bytes of its slot's width.
    /// </summary>
    private byte[] NameBytes(int slot)
    {
        // 32..46 is the same range the message gives as 0x20..0x2E.
        if (slot is < ScriptNameSlot.First or > ScriptNameSlot.Last)
        {
            throw new ScriptFatalException($"Script name slot {slot} is outside 0x20..0x2E.");
        }

        var value = Names.Read(slot);
        return ScriptNameSlot.IsLong(slot) ? BitConverter.GetBytes(value) : BitConverter.GetBytes((short)value);
    }

    /// <summary>
    /// Stores a value through a store cell's (kind, index) alias.
    /// </summary>
    /// <remarks>
    /// The value is the accumulator's 32 bits; each store truncates at
    /// its own width.
    /// </remarks>
    public void Store(int kind, int index, int value)
    {
        var variables = Variables;
        // Only the low byte of kind counts, so 0x105 acts as 0x05. A kind matching no case stores
        // nothing.
        switch ((VariableKind)(byte)kind)
        {
            case VariableKind.LocalLong:
                Write(new ScriptCell(CellKind.LocalLong, index), CellWidth.Long, value);
                // Marks the locals so ClearLocals knows it has work to do.
                LocalsChanged = true;
                break;
            case VariableKind.LocalWord:
                Write(new ScriptCell(CellKind.LocalWord, index), CellWidth.Word, value);
                LocalsChanged = true;
                break;
            case VariableKind.GlobalLong:
                Write(new ScriptCell(CellKind.GlobalLong, index), CellWidth.Long, value);
                break;
            case VariableKind.GlobalWord:
                Write(new ScriptCell(CellKind.GlobalWord, index), CellWidth.Word, value);
                break;
            case VariableKind.GlobalFlag:
                // Any nonzero value sets the flag; zero clears it.
                SetFlag(variables.GlobalFlags, index, value != 0);
                break;
            case VariableKind.LocalFlag:
                SetFlag(variables.LocalFlags, index, value != 0);
                LocalsChanged = true;
                break;
        }
    }

    /// <summary>
    /// Clears the local storages, if a store has written one.
    /// </summary>
    public void ClearLocals()
    {
        // There is nothing to clear unless a local store has set LocalsChanged.
        if (!LocalsChanged)
        {
            return;
        }

        var variables = Variables;
        Array.Clear(variables.LocalFlags);
        Array.Clear(variables.LocalWords);
        Array.Clear(variables.LocalLongs);
        Array.Clear(variables.LocalStrings);
    }

    /// <summary>
    /// Writes one script flag by its number.
    /// </summary>
    private static void SetFlag(byte[] flags, int n, bool on)
    {
        // Flag n sits in byte n/8 at bit n%8: flag 11 is byte 1, mask 0x08.
        var byteIndex = n >> 3;
        if (byteIndex >= flags.Length)
        {
            throw Outside(n);
        }

        var bit = 1 << (n & 7);
        flags[byteIndex] = on ? (byte)(flags[byteIndex] | bit) : (byte)(flags[byteIndex] & ~bit);
    }

    /// <summary>
    /// The bytes a width's reference to a memory cell spans.
    /// </summary>
    private Span<byte> Bytes(ScriptCell cell, CellWidth width)
    {
        var storage = cell.Kind == CellKind.ObjectText ? InlineSpan(cell.Index) : Storage(cell.Kind);
        var offset = cell.Kind == CellKind.ObjectText ? 0 : Offset(cell);
        // The width's value serves as its byte count, so a long needs four bytes left in the
        // table.
        if (offset < 0 || offset + (int)width > storage.Length)
        {
            throw Outside(cell.Index);
        }

        return storage.Slice(offset, (int)width);
    }

    /// <summary>
    /// The byte a store cell's index reads from.
    /// </summary>
    private static int Offset(ScriptCell cell) => cell.Kind switch
    {
        CellKind.GlobalWord or CellKind.LocalWord => cell.Index * 2,
        CellKind.GlobalLong or CellKind.LocalLong => cell.Index * 4,
        CellKind.GlobalString or CellKind.LocalString => cell.Index * 42,
        _ => cell.Index,
    };

    /// <summary>
    /// The table a kind of cell reads from; other kinds read the scratch string.
    /// </summary>
    private Span<byte> Storage(CellKind kind)
    {
        var variables = Variables;
        // Word and long tables are viewed as raw bytes, which is why Offset scales indices to byte
        // positions.
        return kind switch
        {
            CellKind.Accumulator => MemoryMarshal.AsBytes(_accumulator.AsSpan()),
            CellKind.GlobalFlagByte => variables.GlobalFlags,
            CellKind.LocalFlagByte => variables.LocalFlags,
            CellKind.GlobalWord => MemoryMarshal.AsBytes(variables.GlobalWords.AsSpan()),
            CellKind.LocalWord => MemoryMarshal.AsBytes(variables.LocalWords.AsSpan()),
            CellKind.GlobalLong => MemoryMarshal.AsBytes(variables.GlobalLongs.AsSpan()),
            CellKind.LocalLong => MemoryMarshal.AsBytes(variables.LocalLongs.AsSpan()),
            CellKind.GlobalString => variables.GlobalStrings,
            CellKind.LocalString => variables.LocalStrings,
            _ => StringBuffer,
        };
    }

    /// <summary>
    /// The width a name is read at, refused when wider than its slot holds.
    /// </summary>
    private static CellWidth NameWidth(int slot, CellWidth width)
        => (int)width > (ScriptNameSlot.IsLong(slot) ? 4 : 2) ? throw Outside(slot) : width;

    /// <summary>
    /// The mask a width's read keeps.
    /// </summary>
    private static int Mask(CellWidth width) => width switch
    {
        CellWidth.Byte => 0xFF,
        CellWidth.Word => 0xFFFF,
        _ => -1,
    };

    /// <summary>
    /// A write past a cell's storage.
    /// </summary>
    private static ScriptFatalException Outside(int i)
        => new($"Script cell {i} written past its storage.");
}
