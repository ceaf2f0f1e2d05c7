/*
 * Character class, gender and race enums, and a chunk store that reads, writes and deletes byte
 * blocks keyed by tag and id.
 */
namespace DarkSun.Core.Characters;

/// <summary>
/// Cleric, Druid and Ranger each take four consecutive values (1–4, 5–8, 13–16), while every other
/// class has one value.
/// </summary>
public enum CharacterClass : sbyte
{
    None = 0, Cleric1 = 1, Cleric2 = 2, Cleric3 = 3, Cleric4 = 4,
    Druid1 = 5, Druid2 = 6, Druid3 = 7, Druid4 = 8,
    Fighter = 9, Gladiator = 10, Preserver = 11, Psionicist = 12,
    Ranger1 = 13, Ranger2 = 14, Ranger3 = 15, Ranger4 = 16, Thief = 17,
    GenericMage = 18, GenericCleric = 19, GenericPsionic = 20,
}

public enum Gender : byte { None = 0, Male = 1, Female = 2 }

public enum Race : byte
{
    None = 0, Human = 1, Dwarf = 2, Elf = 3, HalfElf = 4,
    HalfGiant = 5, Halfling = 6, Mul = 7, ThriKreen = 8,
}

public interface ICharacterChunks
{
    byte[]? Read(uint tag, int id);
    void Delete(uint tag, int id);
    bool Write(uint tag, int id, ReadOnlySpan<byte> bytes);
}
