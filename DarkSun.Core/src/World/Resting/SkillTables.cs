/*
 * Holds two 256-byte tables sliced from an executable image. The first is read as signed bytes.
 * The second is read and written as little-endian words. Reads outside either table give zero, and
 * writes outside are dropped.
 */
using System.Buffers.Binary;

namespace DarkSun.Core.World.Resting;

/// <summary>The rest skill's two tables, read from DSUN.EXE at 282272 and 282464.</summary>
public sealed class SkillTables
{
    const int TablesAt = 282272;
    const int TablesLength = 256;
    const int ListsAt = 282464;
    const int ListsLength = 256;

    public const int ListA = 0;
    public const int ListB = 0x10;
    public const int ScratchId = 0x1A;
    public const int ScratchSlot = 0x1E;

    readonly byte[] _tables;
    readonly byte[] _lists;

    public SkillTables(byte[] tables, byte[] lists)
    {
        _tables = tables;
        _lists = lists;
    }

    public static SkillTables FromExecutable(byte[] exe)
    {
        ArgumentNullException.ThrowIfNull(exe);
        byte[] Slice(int at, int length)
        {
            if (at >= exe.Length)
                throw new InvalidDataException("The executable is too short for the skill tables.");
            // A table that starts inside the image but runs past its end is cut short rather than
            // rejected. Lookups beyond the shortened slice then return zero.
            return exe.AsSpan(at, Math.Min(length, exe.Length - at)).ToArray();
        }
        return new SkillTables(Slice(TablesAt, TablesLength), Slice(ListsAt, ListsLength));
    }

    public int Signed(int offset) => offset >= 0 && offset < _tables.Length ? (sbyte)_tables[offset] : 0;

    /// <summary>
    /// Both bytes must lie inside the list. In a 256-byte list the highest readable offset is 254,
    /// which pairs bytes 254 and 255.
    /// </summary>
    public short Word(int offset) =>
        offset >= 0 && (uint)(offset + 1) < _lists.Length ? (short)(_lists[offset] | (_lists[offset + 1] << 8)) : (short)0;

    public void SetWord(int offset, int value)
    {
        if (offset < 0 || (uint)(offset + 1) >= _lists.Length) return;
        _lists[offset] = (byte)value;
        _lists[offset + 1] = (byte)(value >> 8);
    }
}
