/*
 * Converts between a fixed 21-byte little-endian item block and an ItemStack, plus two values kept
 * outside the stack: the signed 16-bit TransientIcon at offset 12 and the Enchantment byte at
 * offset 20. Read and ToBytes use the same offset for every byte from 0 to 20, so a block that is
 * read and written back gives the same bytes.
 */
using System.Buffers.Binary;
using DarkSun.Core.Items;

namespace DarkSun.Content.Records;

/// <summary>The 21-byte item block in an RDFF payload.</summary>
public sealed record ItemRecord(ItemStack Item, short TransientIcon, byte Enchantment)
{
    /// <summary>
    /// Returns the same byte as Enchantment, which is offset 20 of the block.
    /// </summary>
    public byte Unknown14 => Enchantment;
    public const int Size = 21;

    public static ItemRecord Read(ReadOnlySpan<byte> b)
    {
        // Only a span of exactly 21 bytes is accepted. A shorter or longer span throws instead of
        // being truncated or padded.
        if (b.Length != Size) throw new InvalidDataException($"An item record has {Size} bytes, not {b.Length}.");
        return new(new ItemStack
        {
            Id = BinaryPrimitives.ReadInt16LittleEndian(b),
            Quantity = BinaryPrimitives.ReadUInt16LittleEndian(b[2..]),
            Next = BinaryPrimitives.ReadInt16LittleEndian(b[4..]),
            Value = BinaryPrimitives.ReadUInt16LittleEndian(b[6..]),
            Pack = BinaryPrimitives.ReadInt16LittleEndian(b[8..]),
            ItemIndex = BinaryPrimitives.ReadInt16LittleEndian(b[10..]),
            Charges = BinaryPrimitives.ReadUInt16LittleEndian(b[14..]),
            Special = b[16],
            Slot = b[17],
            NameIndex = b[18],
            Bonus = unchecked((sbyte)b[19]),
        }, BinaryPrimitives.ReadInt16LittleEndian(b[12..]), b[20]);
    }

    public byte[] ToBytes()
    {
        var i = Item;
        var b = new byte[Size];
        BinaryPrimitives.WriteInt16LittleEndian(b, i.Id);
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(2), i.Quantity);
        BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(4), i.Next);
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(6), i.Value);
        BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(8), i.Pack);
        BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(10), i.ItemIndex);
        BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(12), TransientIcon);
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(14), i.Charges);
        b[16] = i.Special;
        b[17] = i.Slot;
        b[18] = i.NameIndex;
        // Bonus is signed, so a Bonus of -1 is written as 0xFF, the same byte that Read turns back
        // into -1.
        b[19] = unchecked((byte)i.Bonus);
        b[20] = Enchantment;
        return b;
    }
}
