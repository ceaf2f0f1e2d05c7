/*
 * Converts the engine's script variables to and from the eight save-bank blocks numbered 29
 * through 36. Read checks each block against the size its array needs, copies flag and string
 * bytes directly, and decodes word and long blocks as little-endian 16-bit and 32-bit values.
 * Write builds the same eight blocks from a ScriptVariables, cloning the byte arrays and encoding
 * the word and long arrays.
 */
using System.Buffers.Binary;
using DarkSun.Core.Scripting;

namespace DarkSun.Persistence;

/// <summary>The eight engine script-variable blocks of a save bank.</summary>
public static class SavedScriptVariables
{
    public const int GlobalFlags = 29, GlobalWords = 30, GlobalLongs = 31, GlobalStrings = 32;
    public const int LocalFlags = 33, LocalWords = 34, LocalLongs = 35, LocalStrings = 36;

    public static ScriptVariables Read(SaveBank bank)
    {
        ArgumentNullException.ThrowIfNull(bank);
        var v = new ScriptVariables();
        // Blocks are read in a fixed order; the first one that is missing or too short throws
        // before any later block is looked at.
        Block(bank, GlobalFlags, v.GlobalFlags.Length).CopyTo(v.GlobalFlags);
        // A word block needs two bytes per entry, so a 10-entry array needs 20 bytes; any extra
        // bytes in the block are ignored.
        Words(Block(bank, GlobalWords, v.GlobalWords.Length * 2), v.GlobalWords);
        Longs(Block(bank, GlobalLongs, v.GlobalLongs.Length * 4), v.GlobalLongs);
        Block(bank, GlobalStrings, v.GlobalStrings.Length).CopyTo(v.GlobalStrings);
        Block(bank, LocalFlags, v.LocalFlags.Length).CopyTo(v.LocalFlags);
        Words(Block(bank, LocalWords, v.LocalWords.Length * 2), v.LocalWords);
        Longs(Block(bank, LocalLongs, v.LocalLongs.Length * 4), v.LocalLongs);
        Block(bank, LocalStrings, v.LocalStrings.Length).CopyTo(v.LocalStrings);
        return v;
    }

    public static IReadOnlyDictionary<int, byte[]> Write(ScriptVariables v)
    {
        ArgumentNullException.ThrowIfNull(v);
        // Byte arrays are cloned so that the returned blocks do not share storage with v.
        return new Dictionary<int, byte[]>
        {
            [GlobalFlags] = (byte[])v.GlobalFlags.Clone(), [GlobalWords] = Words(v.GlobalWords),
            [GlobalLongs] = Longs(v.GlobalLongs), [GlobalStrings] = (byte[])v.GlobalStrings.Clone(),
            [LocalFlags] = (byte[])v.LocalFlags.Clone(), [LocalWords] = Words(v.LocalWords),
            [LocalLongs] = Longs(v.LocalLongs), [LocalStrings] = (byte[])v.LocalStrings.Clone(),
        };
    }

    private static ReadOnlySpan<byte> Block(SaveBank bank, int number, int size)
    {
        // A longer block is accepted and only its first size bytes are used, so every slice taken
        // by Words and Longs stays in range.
        if (!bank.Blocks.TryGetValue(number, out byte[]? bytes) || bytes.Length < size)
            throw new InvalidDataException($"The save's script variable block {number} is missing or shorter than {size} bytes.");
        return bytes.AsSpan(0, size);
    }

    private static void Words(ReadOnlySpan<byte> bytes, short[] words)
    {
        // Entry i is read from bytes 2i and 2i+1; for example, entry 3 comes from bytes 6 and 7.
        for (int i = 0; i < words.Length; i++) words[i] = BinaryPrimitives.ReadInt16LittleEndian(bytes[(i * 2)..]);
    }

    private static void Longs(ReadOnlySpan<byte> bytes, int[] longs)
    {
        // Entry i is read from the four bytes starting at 4i.
        for (int i = 0; i < longs.Length; i++) longs[i] = BinaryPrimitives.ReadInt32LittleEndian(bytes[(i * 4)..]);
    }

    private static byte[] Words(short[] words)
    {
        var bytes = new byte[words.Length * 2];
        for (int i = 0; i < words.Length; i++) BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(i * 2), words[i]);
        return bytes;
    }

    private static byte[] Longs(int[] longs)
    {
        var bytes = new byte[longs.Length * 4];
        for (int i = 0; i < longs.Length; i++) BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(i * 4), longs[i]);
        return bytes;
    }
}
