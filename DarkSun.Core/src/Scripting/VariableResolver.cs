using System;

namespace DarkSun.Core.Scripting;

/// <summary>The tagged-index decode of a variable operand.</summary>
public static class VariableResolver
{
    /// <summary>A tag with this bit reads a second index byte and is masked to its low six bits.</summary>
    public const int TwoByteIndex = 64;

    /// <summary>Decodes one operand. <paramref name="tag"/> is the operand's kind;
    /// the return value is the value a cell read yields, or the tag itself for strings and literals.</summary>
    /// <remarks>Out-of-range indices throw <see cref="ScriptFatalException"/>.</remarks>
    public static (int Value, ScriptCell? Cell) Resolve(
        IInstructionStream code, int tag, ScriptVariables variables, IScriptNames names)
    {
        ArgumentNullException.ThrowIfNull(code);
        ArgumentNullException.ThrowIfNull(variables);
        ArgumentNullException.ThrowIfNull(names);

        int index = code.ReadByte();
        // The first byte becomes the high byte: bytes 0x01 0x02 give index 258. The short cast
        // turns 0x8000 and above negative, and the bounds checks then reject them.
        if ((tag & TwoByteIndex) != 0)
        {
            index = (short)(index * 256 + code.ReadByte());
            // Keeps only the low six bits, which clears bit 7 as well as bit 6.
            tag &= 63;
        }

        switch ((VariableKind)tag)
        {
            case VariableKind.GlobalFlag:
                // The cell addresses the byte that holds the flag: flag 19 is bit 3 of byte 2.
                return (Flag(variables.GlobalFlags, index), new ScriptCell(CellKind.GlobalFlagByte, index / 8));
            case VariableKind.LocalFlag:
                return (Flag(variables.LocalFlags, index), new ScriptCell(CellKind.LocalFlagByte, index / 8));
            case VariableKind.GlobalWord:
                return (Item(variables.GlobalWords, index), new ScriptCell(CellKind.GlobalWord, index));
            case VariableKind.LocalWord:
                return (Item(variables.LocalWords, index), new ScriptCell(CellKind.LocalWord, index));
            case VariableKind.GlobalLong:
                return (Item(variables.GlobalLongs, index), new ScriptCell(CellKind.GlobalLong, index));
            case VariableKind.LocalLong:
                return (Item(variables.LocalLongs, index), new ScriptCell(CellKind.LocalLong, index));
            case VariableKind.Name:
                // Only name indices 0x20 through 0x2E are accepted.
                return index is >= 0x20 and <= 0x2E
                    ? (names.Read(index), new ScriptCell(CellKind.Name, index))
                    : throw new ScriptFatalException($"Script name index {index} outside 0x20..0x2E (the original sets 9999, then stops).");
            case VariableKind.GlobalString:
                // Strings yield the tag, not a value; the cell tells the caller which string to
                // use.
                return (tag, new ScriptCell(CellKind.GlobalString, index));
            case VariableKind.LocalString:
                return (tag, new ScriptCell(CellKind.LocalString, index));
            default:
                // An unknown tag yields itself with no cell, and its index bytes have still been
                // consumed.
                return (tag, null);
        }
    }

    /// <summary>Reads one flag from a bank packed eight to a byte.</summary>
    private static int Flag(byte[] flags, int bitIndex)
    {
        // The sign test must come first. In C#, -1 / 8 is 0, so flags -1 to -7 would otherwise
        // read byte 0 with a negative shift.
        return bitIndex >= 0 && (Item(flags, bitIndex / 8) & (1 << (bitIndex % 8))) > 0
            ? 1
            : bitIndex >= 0 ? 0 : throw Outside(bitIndex);
    }

    /// <summary>
    /// The uint cast rejects negative indices and indices past the end in one compare.
    /// </summary>
    private static int Item(byte[] array, int index) =>
        (uint)index < (uint)array.Length ? array[index] : throw Outside(index);

    private static int Item(short[] array, int index) =>
        (uint)index < (uint)array.Length ? array[index] : throw Outside(index);

    private static int Item(int[] array, int index) =>
        (uint)index < (uint)array.Length ? array[index] : throw Outside(index);

    private static ScriptFatalException Outside(int index) =>
        new($"Script variable index {index} outside its array.");
}
