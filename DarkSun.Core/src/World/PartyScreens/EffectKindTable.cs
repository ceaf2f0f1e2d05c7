using System.Buffers.Binary;
using System.IO;
using DarkSun.Core.World.Inventory;

namespace DarkSun.Core.World.PartyScreens;

/// <summary>
/// The spell effects window's effect-kind table, at executable 0x44CD0, read straight from the
/// executable image.
/// </summary>
public static class EffectKindTable
{
    private const int TableAt = 0x44CD0;
    private const int RecordSize = 6;
    private const int IconAt = 4;

    /// <summary>Reads the table from the executable image, its words as text offsets.</summary>
    /// <param name="exe">The executable image.</param>
    public static EffectKindEntry[] FromExecutable(byte[] exe)
    {
        ArgumentNullException.ThrowIfNull(exe);
        // There are 74 records of 6 bytes, so the table ends at 0x44CD0 + 444 = 0x44E8C and the
        // image must reach that far.
        int end = TableAt + (74 * RecordSize);
        if (exe.Length < end)
        {
            throw new InvalidDataException(
                "The executable is too short for the effect kind table.");
        }

        PartsData data = PartsData.FromExecutable(exe);
        var entries = new EffectKindEntry[74];
        for (int index = 0; index < entries.Length; index++)
        {
            // Record i starts at 0x44CD0 + 6 * i, so index 2 starts at 0x44CDC. Bytes 2 and 3 are
            // never read.
            ReadOnlySpan<byte> record = exe.AsSpan(TableAt + (index * RecordSize), RecordSize);
            ushort text = BinaryPrimitives.ReadUInt16LittleEndian(record);
            // A text word of 0 gives a null name instead of a lookup. The icon word at byte 4 is
            // kept as read.
            entries[index] = new EffectKindEntry(
                text == 0 ? null : data.Text(text),
                BinaryPrimitives.ReadUInt16LittleEndian(record[IconAt..]));
        }

        return entries;
    }
}
