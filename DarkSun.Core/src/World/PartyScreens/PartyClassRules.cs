using DarkSun.Core.Characters;
using DarkSun.Core.Frontend;

namespace DarkSun.Core.World.PartyScreens;

/// <summary>
/// Whether a party member may take a new class, which <see cref="PartyClassAdder"/>
/// then adds.
/// </summary>
public sealed class PartyClassRules
{
    private const int Level = 0x18;
    private const int Alignment = 0x1a;
    private const int ClassList = 0x21;
    private const int PrimeScoreOffset = 0x22;
    private const int ThirdClass = 0x23;
    private const int ClassCodes = 0xca;
    private const int ClassCodeStride = 2;
    private const int PrimeScores = 0x180;
    private const int PrimeScoreStride = 3;
    private const int ClassMasks = 0x24;
    private const int CurrentClassScore = 15;
    private const int NewClassScore = 17;
    private const int MinimumLevel = 2;
    private const int CodesFile = 14548;
    private const int MasksFile = 16561;

    private readonly CharacterRules _rules;
    private readonly CreationTables _tables;

    public PartyClassRules(CharacterRules rules, CreationTables tables)
    {
        _rules = rules;
        _tables = tables;
    }

    /// <summary>Whether <paramref name="slot"/> may receive <paramref name="newClass"/>.</summary>
    /// <remarks>
    /// The level, the prime scores, the open third place, the mask, the classes
    /// already held and the alignment rules are checked in that order.
    /// </remarks>
    public bool CanTake(int slot, int newClass)
    {
        var record = _rules.Character(slot);
        // Only a character whose level byte is exactly 1 may take a class.
        if (record[Level] != 1)
        {
            return false;
        }

        var combat = _rules.Combat(slot);
        var current = (sbyte)record[ClassList];
        // The current class needs a prime score of at least 15, and the new class needs at least
        // 17.
        if ((sbyte)combat[PrimeScoreOffset + PrimeScore(ClassCode(current))] < CurrentClassScore)
        {
            return false;
        }

        if ((sbyte)combat[PrimeScoreOffset + PrimeScore(ClassCode(newClass))] < NewClassScore)
        {
            return false;
        }

        // The third class place must be empty, and the first mask byte, read signed, must be at
        // least 2.
        if (record[ThirdClass] != 0 || (sbyte)record[ClassMasks] < MinimumLevel)
        {
            return false;
        }

        // The new class's mask may share no bit with the classes already held.
        int occupied = 0;
        for (int i = 0; i < 3; i++)
        {
            occupied |= ClassMask((sbyte)record[ClassList + i]);
        }

        if ((short)(occupied & ClassMask(newClass)) > 0)
        {
            return false;
        }

        var alignment = record[Alignment];

        // Classes 13..16 follow only alignments 1, 4 and 7 ...
        if (newClass is >= 13 and <= 16 && alignment is not (1 or 4 or 7))
        {
            return false;
        }

        // ... and classes 5..8 only alignment 5.
        return newClass is < 5 or > 8 || alignment == 5;
    }

    /// <summary>The class's code from the code list.</summary>
    private int ClassCode(int cls)
    {
        // Each class's code byte sits two bytes apart from 0xCA; for example, class 3 reads byte
        // 0xD0.
        return _tables.Byte(CodesFile, ClassCodes + (cls * ClassCodeStride));
    }

    /// <summary>The prime-scores list entry.</summary>
    private int PrimeScore(int code)
    {
        // Entries are three bytes apart, and a 16-bit word is read at each, cast signed.
        return (short)_tables.Word(CodesFile, PrimeScores + (code * PrimeScoreStride));
    }

    /// <summary>The single-bit class masks, read signed.</summary>
    private int ClassMask(int cls)
    {
        // Each class's mask is one signed byte at 0x24 plus the class.
        return _tables.SByte(MasksFile, ClassMasks + cls);
    }
}
