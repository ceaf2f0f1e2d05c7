namespace DarkSun.Core.Game;

using DarkSun.Core.Characters;

/// <summary>Active party member: combatant (runtime) + character (roster) + world position.</summary>
public sealed record PartyMember(int CharacterIndex, Combatant Combatant, Character Character, Position Position);

/// <summary>Unsigned world position.</summary>
public readonly record struct Position(ushort X, ushort Y);
