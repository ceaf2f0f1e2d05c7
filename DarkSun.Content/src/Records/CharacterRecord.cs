/*
 * Converts between a fixed 71-byte little-endian character record and a Character, plus the raw
 * bytes at 16–17 and 20–23 that the Character has no property for. Read slices each field at its
 * offset constant, with ReadClasses and ReadAttacks gathering the three per-slot tables. ToBytes
 * writes every one of the 71 bytes back, either from a Character field or from a stored array.
 * AbilityBytes holds the six-byte ability block that CombatantRecord also uses.
 */
using System.Buffers.Binary;
using DarkSun.Core.Characters;

namespace DarkSun.Content.Records;

/// <summary>A 71-byte character record. The external id and unknown bytes are stored
/// verbatim.</summary>
public sealed record CharacterRecord(Character Character, byte[] ExternalIdBytes,
    byte[] Unknown14)
{
    /// <summary>
    /// The offsets tile the record with no gaps. Per-slot tables are split into parallel three-byte
    /// columns, e.g. class ids at 33–35 and their levels at 36–38.
    /// </summary>
    public const int Size = 71;
    private const int ExperienceAt = 0;
    private const int HighestExperienceAt = 4;
    private const int BaseHitPointsAt = 8;
    private const int HighestHitPointsAt = 10;
    private const int BasePsionicPointsAt = 12;
    /// <summary>
    /// Id occupies 14–15, and the two ExternalIdBytes follow at 16, which Read and ToBytes address
    /// by a literal offset.
    /// </summary>
    private const int IdAt = 14;
    private const int LegalClassesAt = 18;
    private const int RaceAt = 24;
    private const int GenderAt = 25;
    private const int AlignmentAt = 26;
    private const int AbilitiesAt = 27;
    private const int ClassIdsAt = 33;
    private const int ClassLevelsAt = 36;
    private const int ArmorClassAt = 39;
    private const int MovementAt = 40;
    private const int MagicResistanceAt = 41;
    private const int BlowsAt = 42;
    private const int AttackCountsAt = 43;
    private const int AttackDiceAt = 46;
    private const int AttackSidesAt = 49;
    private const int AttackBonusesAt = 52;
    private const int SavingThrowsAt = 55;
    private const int SavingThrowCount = 5;
    private const int AllegianceAt = 60;
    private const int SizeAt = 61;
    private const int SpellGroupAt = 62;
    private const int HighestLevelsAt = 63;
    private const int SoundEffectAt = 66;
    private const int AttackSoundAt = 68;
    private const int PsionicGroupAt = 70;
    private const int ClassSlots = 3;
    private const int ExternalIdLength = 2;
    /// <summary>
    /// Unknown14 takes bytes 20–23, between LegalClasses (18–19) and Race (24).
    /// </summary>
    private const int Unknown14At = 20;
    private const int Unknown14Length = 4;

    /// <summary>
    /// Any length but exactly 71 throws InvalidDataException before slicing, so a 70-byte span is
    /// refused. Numbers are little-endian, so Experience bytes 10 27 00 00 (hex) give 0x2710 =
    /// 10000.
    /// </summary>
    public static CharacterRecord Read(ReadOnlySpan<byte> b)
    {
        if (b.Length != Size) throw new InvalidDataException(
            $"A character record has {Size} bytes, not {b.Length}.");
        // BaseArmorClass is read through sbyte, so byte 0xFE becomes -2, and the (byte) cast in
        // ToBytes turns -2 back into 0xFE.
        return new(new()
        {
            Experience = BinaryPrimitives.ReadUInt32LittleEndian(b[ExperienceAt..]),
            HighestExperience = BinaryPrimitives.ReadUInt32LittleEndian(b[HighestExperienceAt..]),
            BaseHitPoints = BinaryPrimitives.ReadUInt16LittleEndian(b[BaseHitPointsAt..]),
            HighestHitPoints = BinaryPrimitives.ReadUInt16LittleEndian(b[HighestHitPointsAt..]),
            BasePsionicPoints = BinaryPrimitives.ReadUInt16LittleEndian(b[BasePsionicPointsAt..]),
            Id = BinaryPrimitives.ReadUInt16LittleEndian(b[IdAt..]),
            LegalClasses = BinaryPrimitives.ReadUInt16LittleEndian(b[LegalClassesAt..]),
            Race = (Race)b[RaceAt],
            Gender = (Gender)b[GenderAt],
            Alignment = b[AlignmentAt],
            Abilities = AbilityBytes.Read(b[AbilitiesAt..]),
            Classes = ReadClasses(b),
            BaseArmorClass = (sbyte)b[ArmorClassAt],
            BaseMovement = b[MovementAt],
            MagicResistance = b[MagicResistanceAt],
            Blows = b[BlowsAt],
            Attacks = ReadAttacks(b),
            SavingThrows = b.Slice(SavingThrowsAt, SavingThrowCount).ToArray(),
            Allegiance = b[AllegianceAt],
            Size = b[SizeAt],
            SpellGroup = b[SpellGroupAt],
            SoundEffect = BinaryPrimitives.ReadUInt16LittleEndian(b[SoundEffectAt..]),
            AttackSound = BinaryPrimitives.ReadUInt16LittleEndian(b[AttackSoundAt..]),
            PsionicGroup = b[PsionicGroupAt],
        }, b.Slice(16, ExternalIdLength).ToArray(),
            b.Slice(Unknown14At, Unknown14Length).ToArray());
    }

    /// <summary>
    /// Slot i takes its class id from 33+i, its level from 36+i and its highest level from 63+i, so
    /// slot 1 reads bytes 34, 37 and 64. The id byte passes through sbyte before the enum cast,
    /// mirroring the (byte) cast on write.
    /// </summary>
    private static ClassLevel[] ReadClasses(ReadOnlySpan<byte> b)
    {
        ClassLevel[] classes = new ClassLevel[ClassSlots];
        for (int i = 0; i < ClassSlots; i++)
            classes[i] = new((CharacterClass)(sbyte)b[ClassIdsAt + i],
                b[ClassLevelsAt + i], b[HighestLevelsAt + i]);
        return classes;
    }

    /// <summary>
    /// Slot i takes count, dice, sides and a signed bonus from 43+i, 46+i, 49+i and 52+i.
    /// </summary>
    private static Attack[] ReadAttacks(ReadOnlySpan<byte> b)
    {
        Attack[] attacks = new Attack[ClassSlots];
        for (int i = 0; i < ClassSlots; i++)
            attacks[i] = new(b[AttackCountsAt + i], b[AttackDiceAt + i], b[AttackSidesAt + i],
                (sbyte)b[AttackBonusesAt + i]);
        return attacks;
    }

    /// <summary>
    /// Fills a fresh zeroed array at every offset Read uses, including the stored external id and
    /// Unknown14 bytes, so data the Character does not model survives a read and write.
    /// </summary>
    public byte[] ToBytes()
    {
        Character character = Character;
        // The loop and the saving-throw copy assume fixed counts, so lists of any other length
        // throw InvalidOperationException before any byte is written.
        if (character.Classes.Count != ClassSlots || character.Attacks.Count != ClassSlots
            || character.SavingThrows.Count != SavingThrowCount)
            throw new InvalidOperationException(
                "A character record has three classes, three attacks and five saves.");
        byte[] b = new byte[Size];
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(ExperienceAt), character.Experience);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(4), character.HighestExperience);
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(8), character.BaseHitPoints);
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(HighestHitPointsAt),
            character.HighestHitPoints);
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(BasePsionicPointsAt),
            character.BasePsionicPoints);
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(IdAt), character.Id);
        ExternalIdBytes.CopyTo(b.AsSpan(16));
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(LegalClassesAt), character.LegalClasses);
        Unknown14.CopyTo(b.AsSpan(Unknown14At));
        b[RaceAt] = (byte)character.Race;
        b[GenderAt] = (byte)character.Gender;
        b[AlignmentAt] = character.Alignment;
        AbilityBytes.Write(character.Abilities, b.AsSpan(AbilitiesAt));
        // One pass writes both per-slot tables, each column entry offset by the slot index.
        for (int i = 0; i < ClassSlots; i++)
        {
            b[ClassIdsAt + i] = (byte)character.Classes[i].Class;
            b[ClassLevelsAt + i] = character.Classes[i].Level;
            b[HighestLevelsAt + i] = character.Classes[i].HighestLevel;
            b[AttackCountsAt + i] = character.Attacks[i].Count;
            b[AttackDiceAt + i] = character.Attacks[i].Dice;
            b[AttackSidesAt + i] = character.Attacks[i].Sides;
            b[AttackBonusesAt + i] = (byte)character.Attacks[i].Bonus;
        }
        b[ArmorClassAt] = (byte)character.BaseArmorClass;
        b[MovementAt] = character.BaseMovement;
        b[MagicResistanceAt] = character.MagicResistance;
        b[BlowsAt] = character.Blows;
        character.SavingThrows.ToArray().CopyTo(b, SavingThrowsAt);
        b[AllegianceAt] = character.Allegiance;
        b[SizeAt] = character.Size;
        b[SpellGroupAt] = character.SpellGroup;
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(SoundEffectAt), character.SoundEffect);
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(AttackSoundAt), character.AttackSound);
        b[PsionicGroupAt] = character.PsionicGroup;
        return b;
    }
}

/// <summary>Shared ability encoding for combatants and character records.</summary>
internal static class AbilityBytes
{
    /// <summary>
    /// Read passes bytes 0–5 positionally, and Write stores Strength, Dexterity, Constitution,
    /// Intelligence, Wisdom and Charisma at 0–5. Callers pass a span already positioned at the
    /// block: offset 27 in a character record and offset 34 in a combatant record.
    /// </summary>
    public static Abilities Read(ReadOnlySpan<byte> b) =>
        new(b[0], b[1], b[2], b[3], b[4], b[5]);

    public static void Write(Abilities a, Span<byte> b)
    {
        b[0] = a.Strength; b[1] = a.Dexterity; b[2] = a.Constitution;
        b[3] = a.Intelligence; b[4] = a.Wisdom; b[5] = a.Charisma;
    }
}
