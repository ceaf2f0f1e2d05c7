namespace DarkSun.Core.Characters;

/// <summary>One (class, level) entry from the character's class array plus the highest level reached in that class.</summary>
/// <param name="Class">The character class.</param>
/// <param name="Level">The current level in that class; zero for an unused slot.</param>
/// <param name="HighestLevel">The highest level reached in that class.</param>
public readonly record struct ClassLevel(CharacterClass Class, byte Level, byte HighestLevel);
