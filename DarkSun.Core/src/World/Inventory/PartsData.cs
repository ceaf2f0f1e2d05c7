using System.Buffers.Binary;
using System.Text;

namespace DarkSun.Core.World.Inventory;

/// <summary>The PARTS[n] data the inventory loads at 3F65:01D2 (ITEM.C:3F65).</summary>
public sealed class PartsData
{
    /// <summary>The EXE's data segment (segment 4148's first load <c>MemberCall14_0(0, 318Bh)</c>).</summary>
    private const int DataSegment = 0x48960;

    /// <summary>The material table in the EXE, one near offset every four bytes.</summary>
    private const int MaterialTable = 0x40A80;
    private const int Materials = 6;
    private readonly byte[] _exe;

    private PartsData(byte[] exe)
    {
        _exe = exe;
    }

    /// <summary>Builds the tables from the EXE image (segment 4148's first load
    /// <c>MemberCall14_0(0, 318Bh)</c>).</summary>
    public static PartsData FromExecutable(byte[] exe)
    {
        ArgumentNullException.ThrowIfNull(exe);
        return new PartsData(exe);
    }

    /// <summary>A string at a near offset of the data segment.</summary>
    public string Text(int offset)
    {
        // The offset is relative to the data segment, so offset 6295 reads at 0x48960 + 6295. With
        // no zero byte after it, end is -1 and GetString throws.
        int start = DataSegment + offset;
        int end = Array.IndexOf(_exe, (byte)0, start);
        return Encoding.Latin1.GetString(_exe, start, end - start);
    }

    public ushort Word(int offset)
    {
        // A little-endian 16-bit value; an offset within a byte of the image's end throws.
        return BinaryPrimitives.ReadUInt16LittleEndian(_exe.AsSpan(DataSegment + offset));
    }

    /// <summary>The material of a class, or <c>null</c>.</summary>
    public string? Material(int materialClass)
    {
        // The unsigned test also rejects negatives. Entries are 4 bytes apart and only the low
        // word is read, so class 2 reads at 0x40A88.
        return (uint)materialClass >= Materials
            ? null
            : Text(BinaryPrimitives.ReadUInt16LittleEndian(_exe.AsSpan(MaterialTable + materialClass * 4)));
    }

    /// <summary>The strings of a table of near offsets, one every four bytes.</summary>
    public System.Collections.Generic.IReadOnlyList<string> Texts(int offset, int count)
    {
        string[] list = new string[count];
        for (int i = 0; i < count; i++)
            list[i] = Text(Word(offset + i * 4));
        return list;
    }
}
