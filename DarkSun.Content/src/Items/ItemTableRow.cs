/*
 * Maps one 20-byte item row to an ItemDefinition and back. Read and ToBytes use the same offsets,
 * so a row that is read and then written keeps both its field bytes and its four unused bytes.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using DarkSun.Core.Items;

namespace DarkSun.Content.Items;

/// <summary>One 20-byte row of the item table: the item's definition and the four
/// bytes that the definition does not use, kept so that a row writes back unchanged.</summary>
public sealed record ItemTableRow(
    ItemDefinition Definition,
    byte Unused1,
    byte Unused6,
    byte Unused7,
    byte Unused19)
{
    public const int Size = 20;

    public static ItemTableRow Read(ReadOnlySpan<byte> bytes)
    {
        // Slices of any other length throw, whether short or long.
        if (bytes.Length != Size)
        {
            throw new InvalidDataException($"An item table row has {Size} bytes, not {bytes.Length}.");
        }

        // Byte 0 holds the equip class; 2-3 the damage type and 4-5 the weight, as little-endian
        // words; 8-15 are single-byte fields; 16-17 the legal classes; and 18 the base armor
        // class. Bonus and base armor class are read as signed, so 0xFE becomes -2.
        return new ItemTableRow(
            new ItemDefinition
            {
                EquipClass = bytes[0],
                DamageType = BinaryPrimitives.ReadUInt16LittleEndian(bytes[2..]),
                Weight = BinaryPrimitives.ReadUInt16LittleEndian(bytes[4..]),
                Material = bytes[8],
                Slot = bytes[9],
                Range = bytes[10],
                Attacks = bytes[11],
                DieSides = bytes[12],
                DiceCount = bytes[13],
                Bonus = (sbyte)bytes[14],
                Flags = bytes[15],
                LegalClasses = BinaryPrimitives.ReadUInt16LittleEndian(bytes[16..]),
                BaseArmorClass = (sbyte)bytes[18],
            },
            bytes[1],
            bytes[6],
            bytes[7],
            bytes[19]);
    }

    public byte[] ToBytes()
    {
        var definition = Definition;
        var bytes = new byte[Size];
        // Only EquipClass's low byte is written.
        bytes[0] = (byte)definition.EquipClass;
        bytes[1] = Unused1;
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(2), definition.DamageType);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(4), definition.Weight);
        bytes[6] = Unused6;
        bytes[7] = Unused7;
        bytes[8] = definition.Material;
        bytes[9] = definition.Slot;
        bytes[10] = definition.Range;
        bytes[11] = definition.Attacks;
        bytes[12] = definition.DieSides;
        bytes[13] = definition.DiceCount;
        // The signed Bonus goes back as its bit pattern, so -2 is written as 0xFE and reads back
        // as -2; BaseArmorClass below works the same way.
        bytes[14] = (byte)definition.Bonus;
        bytes[15] = definition.Flags;
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(16), definition.LegalClasses);
        bytes[18] = (byte)definition.BaseArmorClass;
        bytes[19] = Unused19;
        return bytes;
    }
}
