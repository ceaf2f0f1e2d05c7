namespace DarkSun.Core.Characters;

/// <summary>The six basic ability scores, each a raw 0-100 value.</summary>
/// <param name="Strength">Physical might; raw 0-100 value.</param>
/// <param name="Dexterity">Reflexes and agility; raw 0-100 value.</param>
/// <param name="Constitution">Health and endurance; raw 0-100 value.</param>
/// <param name="Intelligence">Reasoning and learning; raw 0-100 value.</param>
/// <param name="Wisdom">Judgment; raw 0-100 value.</param>
/// <param name="Charisma">Leadership and force of personality; raw 0-100 value.</param>
public readonly record struct Abilities(
    byte Strength,
    byte Dexterity,
    byte Constitution,
    byte Intelligence,
    byte Wisdom,
    byte Charisma);
