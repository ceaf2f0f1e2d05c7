namespace DarkSun.Core.Characters;

/// <summary>One element of the character's attack array: a number of attacks of dice*sides+bonus damage.</summary>
/// <param name="Count">The number of attacks.</param>
/// <param name="Dice">The dice count of the damage roll.</param>
/// <param name="Sides">The die size of the damage roll.</param>
/// <param name="Bonus">The flat bonus added to the damage roll.</param>
public readonly record struct Attack(byte Count, byte Dice, byte Sides, sbyte Bonus);
