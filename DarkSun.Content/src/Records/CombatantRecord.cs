/*
 * Converts between a fixed 58-byte little-endian combatant record and a Combatant. It keeps the
 * bytes the Combatant does not model so that ToBytes can write them back: eight unknown bytes at
 * 14–21, the Behaviour byte at 30 and the raw 18-byte name field at 40. Read decodes the name as
 * Latin-1 up to the first zero byte, and ToBytes reuses the stored field through NameBytes when
 * the name is unchanged.
 */
using System.Buffers.Binary;
using System.Text;
using DarkSun.Core.Characters;

namespace DarkSun.Content.Records;

/// <summary>A 58-byte combatant record. Behaviour lives at 0x1e; it and the unknown
/// fields are preserved verbatim.</summary>
public sealed record CombatantRecord(Combatant Combatant, byte[] Unknown0E, byte Behaviour,
    byte[] NameField)
{
    /// <summary>
    /// HitPoints through Pack are signed 16-bit values at 0–13. The fields from 22 on are single
    /// bytes, except Icon, which is 16-bit at 24–25. Abilities sit at 34–39 and the name at 40–57.
    /// </summary>
    public const int Size = 58;
    public const int NameLength = 18;
    private const int IdAt = 6;
    private const int ReadyItemAt = 8;
    private const int WeaponAt = 10;
    private const int PackAt = 12;
    private const int Unknown0EAt = 14;
    private const int Unknown0ELength = 8;
    private const int SpecialAttackAt = 22;
    private const int SpecialDefenseAt = 23;
    private const int IconAt = 24;
    private const int ArmorClassAt = 26;
    private const int PriorityAt = 32;

    public static CombatantRecord Read(ReadOnlySpan<byte> b)
    {
        // Exactly 58 bytes are required, and any other length throws InvalidDataException.
        if (b.Length != Size) throw new InvalidDataException(
            $"A combat record has {Size} bytes, not {b.Length}.");
        // The name field ends the record, and if it holds no zero byte, all 18 bytes form the
        // name.
        ReadOnlySpan<byte> field = b.Slice(40, NameLength);
        int n = field.IndexOf((byte)0);
        return new(new()
        {
            HitPoints = BinaryPrimitives.ReadInt16LittleEndian(b[0..]),
            PsionicPoints = BinaryPrimitives.ReadInt16LittleEndian(b[2..]),
            CharacterIndex = BinaryPrimitives.ReadInt16LittleEndian(b[4..]),
            Id = BinaryPrimitives.ReadInt16LittleEndian(b[IdAt..]),
            ReadyItem = BinaryPrimitives.ReadInt16LittleEndian(b[ReadyItemAt..]),
            Weapon = BinaryPrimitives.ReadInt16LittleEndian(b[WeaponAt..]),
            Pack = BinaryPrimitives.ReadInt16LittleEndian(b[PackAt..]),
            SpecialAttack = b[SpecialAttackAt],
            SpecialDefense = b[SpecialDefenseAt],
            Icon = BinaryPrimitives.ReadInt16LittleEndian(b[IconAt..]),
            ArmorClass = (sbyte)b[ArmorClassAt],
            Movement = b[27],
            Status = b[28],
            Allegiance = b[29],
            Thac0 = (sbyte)b[31],
            Priority = b[PriorityAt],
            Flags = b[33],
            Abilities = AbilityBytes.Read(b[34..]),
            Name = Encoding.Latin1.GetString(n < 0 ? field : field[..n]),
        }, b.Slice(Unknown0EAt, Unknown0ELength).ToArray(), b[30], field.ToArray());
    }

    public byte[] ToBytes()
    {
        Combatant combatant = Combatant;
        // A zeroed array in which every byte from 0 to 57 is then written, including Behaviour at
        // 30 and the stored unknown bytes.
        byte[] b = new byte[Size];
        BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(0), combatant.HitPoints);
        BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(2), combatant.PsionicPoints);
        BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(4), combatant.CharacterIndex);
        BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(6), combatant.Id);
        BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(ReadyItemAt), combatant.ReadyItem);
        BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(WeaponAt), combatant.Weapon);
        BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(PackAt), combatant.Pack);
        Unknown0E.CopyTo(b.AsSpan(Unknown0EAt));
        b[SpecialAttackAt] = combatant.SpecialAttack;
        b[SpecialDefenseAt] = combatant.SpecialDefense;
        BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(IconAt), combatant.Icon);
        b[ArmorClassAt] = (byte)combatant.ArmorClass;
        b[27] = combatant.Movement;
        b[28] = combatant.Status;
        b[29] = combatant.Allegiance;
        b[30] = Behaviour;
        b[31] = (byte)combatant.Thac0;
        b[PriorityAt] = combatant.Priority;
        b[33] = combatant.Flags;
        AbilityBytes.Write(combatant.Abilities, b.AsSpan(34));
        NameBytes(combatant.Name, NameField).CopyTo(b.AsSpan(40));
        return b;
    }

    /// <summary>
    /// If the stored bytes before the first zero equal the name's Latin-1 bytes, the stored field
    /// is returned whole, so bytes after the terminator survive: a stored "ABC", 0, then leftovers
    /// comes back unchanged for the name "ABC". Otherwise the name may have at most 17 bytes so
    /// that a zero follows it in a fresh zero-padded 18-byte field, and an 18-character new name
    /// throws.
    /// </summary>
    private static byte[] NameBytes(string name, byte[] stored)
    {
        byte[] bytes = Encoding.Latin1.GetBytes(name);
        int n = Array.IndexOf(stored, (byte)0);
        if (stored.AsSpan(0, n < 0 ? stored.Length : n).SequenceEqual(bytes))
            return stored;
        if (bytes.Length >= NameLength)
            throw new InvalidOperationException($"A name has at most {NameLength - 1} characters.");
        byte[] name18 = new byte[NameLength];
        bytes.CopyTo(name18, 0);
        return name18;
    }
}
