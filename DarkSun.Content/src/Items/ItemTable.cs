/*
 * Splits the item table and the name pool into fixed-size records. Both readers reject input that
 * is not a whole number of records, and empty input yields an empty list.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DarkSun.Content.Gff;
using DarkSun.Core.Items;

namespace DarkSun.Content.Items;

/// <summary><c>IT1R</c> is a run of 20-byte item rows. <c>NAME</c>'s single resource
/// is a run of 25-byte, null-padded Latin-1 names, indexed the same way.</summary>
public static class ItemTable
{
    public const int TableId = 1;
    public const int NameId = 1;
    public const int NameLength = 25;
    public static readonly GffTag TableType = GffTag.Parse("IT1R");
    public static readonly GffTag NameType = GffTag.Parse("NAME");

    public static IReadOnlyList<ItemTableRow> ReadRows(ReadOnlySpan<byte> table)
    {
        if (table.Length % ItemTableRow.Size != 0)
        {
            throw new InvalidDataException(
                $"The item table is not a whole number of {ItemTableRow.Size}-byte rows.");
        }

        // Row i comes from bytes i*20 through i*20+19; decoding each field is left to
        // ItemTableRow.Read.
        var rows = new ItemTableRow[table.Length / ItemTableRow.Size];
        for (var index = 0; index < rows.Length; index++)
        {
            rows[index] = ItemTableRow.Read(
                table.Slice(index * ItemTableRow.Size, ItemTableRow.Size));
        }
        return rows;
    }

    public static IReadOnlyList<string> ReadNames(ReadOnlySpan<byte> names)
    {
        if (names.Length % NameLength != 0)
        {
            throw new InvalidDataException(
                $"The name pool is not a whole number of {NameLength}-byte names.");
        }

        var result = new string[names.Length / NameLength];
        for (var index = 0; index < result.Length; index++)
        {
            var slice = names.Slice(index * NameLength, NameLength);
            // A name ends at its first zero byte, or fills all 25 bytes when it has none. For
            // example, Sword followed by twenty zero bytes gives Sword. Latin-1 maps every byte to
            // exactly one character, so no slot fails to decode.
            var terminator = slice.IndexOf((byte)0);
            result[index] = Encoding.Latin1.GetString(terminator < 0 ? slice : slice[..terminator]);
        }
        return result;
    }
}
