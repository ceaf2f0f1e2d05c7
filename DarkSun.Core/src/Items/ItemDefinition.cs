namespace DarkSun.Core.Items;

/// One record of `Reference Items.dat` (spec §13.3). Shortfall records are valid and keep
/// zero stats, which is Xanathar and the non-weapon symbols currently in every pack.
public sealed record ItemDefinition
{
    public ushort EquipClass { get; init; }

    public ushort DamageType { get; init; }

    public ushort Weight { get; init; }

    public byte Material { get; init; }

    public byte Slot { get; init; }

    public byte Range { get; init; }

    public byte Attacks { get; init; }

    public byte DieSides { get; init; }

    public byte DiceCount { get; init; }

    /// <summary>
    /// Signed, so a single byte can hold a negative bonus.
    /// </summary>
    public sbyte Bonus { get; init; }

    public byte Flags { get; init; }

    /// Bit 2 forbids Mage and bit 3 forbids Cleric, counted from zero the way the script
    /// counts.
    public ushort LegalClasses { get; init; }

    /// The armour class an item sets before the shield adjustment.
    public sbyte BaseArmorClass { get; init; }
}
