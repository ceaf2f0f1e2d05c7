using System.Buffers.Binary;
using DarkSun.Core.Characters;
using DarkSun.Core.World.Powers;

namespace DarkSun.Core.World.PartyScreens;

/// <summary>
/// Adds a class to a party member's character record.
/// </summary>
public sealed class PartyClassAdder
{
    // The character record's offsets: the experience pair starts the record.
    private const int Experience = 0x0;
    private const int SecondExperience = 0x4;
    private const int BaseHitPoints = 0x8;
    private const int ClassList = 0x21;
    private const int ClassMasks = 0x24;
    private const int HighestLevels = 0x3f;
    private const int Slots = 3;

    private const int PsionicClass = 0xc;
    private const int PreserverClass = 0xb;

    private readonly CharacterRules _rules;
    private readonly SpellMemory _memory;
    private readonly StartingEquipmentPass _equipment;

    public PartyClassAdder(CharacterRules rules, SpellMemory memory,
        StartingEquipmentPass equipment)
    {
        _rules = rules;
        _memory = memory;
        _equipment = equipment;
    }

    /// <summary>Adds <paramref name="newClass"/> to <paramref name="slot"/>.</summary>
    public void AddClass(int slot, int newClass)
    {
        var record = _rules.Character(slot);

        // The entries move up a place and the new class takes the first, its
        // level and mask at 1 and its experience at zero.
        for (int i = Slots - 1; i > 0; i--)
        {
            record[ClassList + i] = record[ClassList + i - 1];
            record[ClassMasks + i] = record[ClassMasks + i - 1];
            record[HighestLevels + i] = record[HighestLevels + i - 1];
        }

        record[ClassList] = (byte)newClass;
        record[HighestLevels] = 0x01;
        record[ClassMasks] = 0x01;

        // Both experience counters restart at zero.
        BinaryPrimitives.WriteInt32LittleEndian(record.Slice(SecondExperience, 4), 0);
        BinaryPrimitives.WriteInt32LittleEndian(record.Slice(Experience, 4), 0);

        // The derived values from here on are recomputed only after the class list, masks and
        // levels have been rewritten.
        BinaryPrimitives.WriteInt16LittleEndian(record.Slice(BaseHitPoints, 2), _rules.HitPointsAtLevels(slot));

        _rules.SetBlows(slot);
        var combat = _rules.Combat(slot);
        combat[0x1f] = (byte)_rules.ToHitBase(slot);
        _rules.SetSavingThrows(slot);
        _rules.SetLegalClasses(slot);

        // A psionicist gets three spheres.
        if (newClass == PsionicClass)
        {
            for (int i = 0; i < Slots; i++)
            {
                // Spheres take 7 bytes per slot, with three pairs set to (1, 0); for example, slot
                // 1 writes bytes 7 through 12.
                int offset = (slot * 7) + (i * 2);
                _memory.Spheres[offset] = 1;
                _memory.Spheres[offset + 1] = 0;
            }
        }

        bool preserver = newClass == PreserverClass;
        // Classes 1..8 and 13..16 get class spell lists. The preserver class is passed with its
        // own flag.
        bool classSpell = newClass is >= 13 and <= 16 or >= 1 and <= 8;
        if (preserver || classSpell)
        {
            _memory.SetUpSpellLists(slot, 1, newClass, preserver, classSpell);
        }

        // The same slot is passed as both arguments.
        _equipment.Run(slot, slot);
    }
}
