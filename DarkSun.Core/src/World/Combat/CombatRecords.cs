using System;
using System.Buffers.Binary;
using DarkSun.Core.Objects;
using DarkSun.Core.Scripting;

namespace DarkSun.Core.World.Combat;

/// <summary>
/// Typed views of the records the combat closure reads and writes.
/// </summary>
/// <remarks>
/// <para>
/// Every offset here is the legacy layout of the record, not the store's: <c>ObjectStore</c> owns the buffers, so this class only slices them.
/// </para>
/// </remarks>
public sealed class CombatRecords(ObjectStore objects)
{
    /// <summary>
    /// The store whose pools and strides the records are sliced from.
    /// </summary>
    public ObjectStore Objects { get; } = objects;
    /// <summary>No template or record: numbers from 9999 up name none.</summary>
    public const int End = 9999;
    /// <summary>
    /// Combatant record offsets. ExternalId and TemplateId both name the word at 6.
    /// </summary>
    public const int HitPoints = 0;
    public const int PsionicPoints = 2;
    public const int CharacterIndex = 4;
    public const int ExternalId = 6;
    public const int TemplateId = 6;
    public const int Movement = 27;
    public const int Status = 28;
    public const int Allegiance = 29;
    public const byte PartyAllegiance = 1;
    public const byte HostileAllegiance = 2;
    public const int Behaviour = 30;
    public const int ToHit = 31;
    public const int Flags = 33;
    public const int Abilities = 34;
    public const int NameOffset = 40;
    public const int NameLength = 16;
    public const int NameFieldLength = 18;
    public const int Facing = 56;
    /// <summary>
    /// The disease counter (word) and the heal rate (byte) have no offset in the code; the plainest
    /// choice is the first unnamed bytes of the record, 14 and 16, which nothing else reads.
    /// </summary>
    public const int Condition = 14;
    public const int HealRate = 16;
    /// <summary>
    /// Character record offsets from here on. They reuse numbers from the combatant list, such as 4
    /// and 33, so each constant belongs only to its own record kind.
    /// </summary>
    public const int ExperienceValue = 4;
    public const int BaseHitPoints = 8;
    public const int BasePsionicPoints = 12;
    public const int CharacterExternalId = 16;
    /// <summary>
    /// The forage value the disease counter falls toward. No offset for it is in the code; word 20,
    /// the first unnamed bytes of the character record, is the plainest choice.
    /// </summary>
    public const int Forage = 20;
    public const int ClassFlags = 18;
    public const int Race = 24;
    public const int BaseStrength = 27;
    public const int CharacterAllegiance = 60;
    public const int ClassIds = 33;
    public const int ClassLevels = 36;
    public const int BaseArmorClass = 39;
    /// <summary>
    /// Each attack field from 43 on holds one byte per attack slot and is read as base plus slot.
    /// Slots 0 to 2 of AttackCounts are bytes 43 to 45.
    /// </summary>
    public const int Blows = 42;
    public const int AttackCounts = 43;
    public const int AttackDice = 46;
    public const int AttackSides = 49;
    public const int AttackBonuses = 52;
    public const int AttackSound = 68;

    /// <summary>
    /// Item record offsets.
    /// </summary>
    public const int ItemId = 0;
    public const int ItemCount = 2;
    public const int ItemValue = 6;
    public const int ItemIcon = 12;
    public const int ItemType = 10;
    public const int ItemCooldown = 14;
    public const int ItemSpecial = 15;
    public const int ItemSlot = 17;
    public const int ItemName = 18;
    public const int ItemEnchant = 20;
    public const int ItemPriorityByte = 16;

    /// <summary>
    /// Item template record offsets.
    /// </summary>
    public const int TypeFlags = 0;
    public const int TypeWord2 = 2;
    public const int TypeWeight = 4;
    public const int TypeHitPoints = 6;
    public const int TypeClass = 8;
    public const int TypeRange = 10;
    public const int TypeRate = 11;
    public const int TypeSides = 12;
    public const int TypeDice = 13;
    public const int TypeDamageBonus = 14;
    public const int TypeFlags2 = 15;
    public const int TypeArmor = 18;

    public ObjectKind Kind(int handle)
    {
        return Objects.Entry(handle).Kind;
    }

    public Span<byte> Combatant(int index)
    {
        return Record(ObjectKind.Combatant, index);
    }

    public Span<byte> Character(int index)
    {
        return Record(ObjectKind.Character, index);
    }

    public Span<byte> Item(int index)
    {
        return Record(ObjectKind.Item, index);
    }

    public Span<byte> Template(int index)
    {
        return Record(ObjectKind.ItemTemplate, index);
    }

    public Span<byte> Name(int index)
    {
        return Record(ObjectKind.Name, index);
    }

    /// <summary>
    /// Reads the combatant behind an actor slot.
    /// </summary>
    public Span<byte> CombatantOf(int handle)
    {
        return Combatant(Objects.Entry(handle).Index);
    }

    public int CharacterOfCombatant(int combatIndex)
    {
        // A signed little-endian word that indexes the Character pool.
        return BinaryPrimitives.ReadInt16LittleEndian(Combatant(combatIndex)[CharacterIndex..]);
    }

    public Span<byte> CharacterOf(int handle)
    {
        return Character(CharacterOfCombatant(Objects.Entry(handle).Index));
    }

    public static short Word(ReadOnlySpan<byte> record, int offset)
    {
        return BinaryPrimitives.ReadInt16LittleEndian(record[offset..]);
    }

    /// <summary>
    /// The value is truncated to 16 bits, so 0x10005 is stored as 5.
    /// </summary>
    public static void SetWord(Span<byte> record, int offset, int value)
    {
        BinaryPrimitives.WriteInt16LittleEndian(record[offset..], (short)value);
    }

    private Span<byte> Record(ObjectKind kind, int index)
    {
        // A pool that is not loaded throws rather than returning an empty span.
        var pool = Objects.Pool(kind) ?? throw new ScriptUnsupportedException($"The {kind} pool is not loaded.");
        var stride = Objects.Layout.Stride(kind);
        // The slice is bounded to one stride, so an index past the pool throws instead of reading
        // into the next record.
        return pool.AsSpan(index * stride, stride);
    }
}
