/*
 * Reads and updates fixed-offset fields of the 71-byte character records and 58-byte combatant
 * records held in the world's object pools, using signed-byte and word lookups into the creation
 * tables. ClassGroupLevels is the shared step: it fills level pairs per class group that the
 * constitution bonus, blows, to-hit and saving-throw methods then read. Hit-point rolling writes
 * the maximum first and then recomputes the base value through HitPointsAtLevels, which itself
 * uses ClassCount and ConstitutionBonus. Every accessor throws ScriptUnsupportedException when the
 * needed pool is not loaded.
 */
using System.Buffers.Binary;
using DarkSun.Core.Frontend;
using DarkSun.Core.Objects;
using DarkSun.Core.Scripting;
using DarkSun.Core.World;
using DarkSun.Core.World.Combat;

namespace DarkSun.Core.Characters;

/// <summary>Shared character-record arithmetic used by creation, level-up, and loading.</summary>
public sealed class CharacterRules(GameWorld world, CreationTables tables)
{
    /// <summary>Character-pool stride.</summary>
    public const int CharacterSize = 71;

    /// <summary>Combatant-pool stride.</summary>
    public const int CombatSize = 58;

    /// <summary>
    /// These are byte offsets into the records or indexes into the tables, but several also serve
    /// as plain numbers. MaximumHitPoints is used as a multiplier of 10, MaximumPoints as a divisor
    /// and skill index of 12, and CurrentPoints as group index 2.
    /// </summary>
    private const int BaseHitPoints = 8, MaximumHitPoints = 10, LegalClasses = 18;
    private const int Constitution = 29, HighestLevels = 63, Saves = 55;
    private const int ConstitutionScore = 36, IntelligenceScore = 37, WisdomScore = 38;
    private const int MaximumPoints = 12, CurrentPoints = 2, GroupRow = 4;
    private const int ClassGroupTable = 16561, ScoreTable = 14548, LegalClassTable = 17238;

    /// <summary>
    /// The slot picks a fixed-size slice, so slot 2 covers bytes 142..212. A slot past the pool end
    /// throws from AsSpan.
    /// </summary>
    public Span<byte> Character(int slot) =>
        (world.Objects.Pool(ObjectKind.Character) ?? throw Missing("Character"))
            .AsSpan(slot * CharacterSize, CharacterSize);

    public Span<byte> Combat(int slot) =>
        (world.Objects.Pool(ObjectKind.Combatant) ?? throw Missing("Combatant"))
            .AsSpan(slot * CombatSize, CombatSize);

    private static ScriptUnsupportedException Missing(string pool)
        => new("The " + pool + " pool is not loaded.");

    /// <summary>x161F:094D; x161F:0A8C with <paramref name="countAll"/>, and x161F:05B3 with false.</summary>
    public int ClassGroupLevels(int slot, Span<sbyte> output, bool countAll)
    {
        // The output holds one pair per group: the uncapped value at group*2 and the value capped
        // by the table at group*2+1. Callers pass eight entries, so groups 0..3 fit.
        output.Clear();
        var record = Character(slot);
        var maximum = 0;
        for (var index = 0; index < GroupRow - 1; index++)
        {
            var next = (sbyte)record[33 + index];
            // Class ids at bytes 33..35 equal to 0 are skipped. When byte 24 is 1 and countAll is
            // false, a later class is also skipped if its value at 36+index is at least the first
            // class's.
            if (next == 0 || record[24] == 1 && index > 0 && !countAll
                && (sbyte)record[ConstitutionScore] <= (sbyte)record[ConstitutionScore + index])
                continue;

            var group = tables.SByte(ClassGroupTable, next + 16);
            var ability = (sbyte)record[ConstitutionScore + index];
            // Only a higher value replaces a group's pair. For example, value 7 with a table cap
            // of 5 stores (7, 5) and can return 5.
            if (ability > output[group * 2])
            {
                output[group * 2] = ability;
                output[group * 2 + 1] = ability;
                if (ability > tables.SByte(ClassGroupTable, group * 4 + 1))
                    output[group * 2 + 1] = tables.SByte(ClassGroupTable, group * 4 + 1);
                if (output[group * 2 + 1] > maximum)
                    maximum = output[group * 2 + 1];
            }
        }
        return maximum;
    }

    /// <summary>
    /// The three bytes are summed as signed values, so bytes above 127 count as negative.
    /// </summary>
    public static int Sum3(ReadOnlySpan<byte> bytes) => (sbyte)bytes[0] + (sbyte)bytes[1] + (sbyte)bytes[2];
    public int ClassCount(int slot) => ClassCount(Character(slot));

    /// <summary>x161F:080D.</summary>
    public static int ClassCount(ReadOnlySpan<byte> record)
    {
        if (record[24] == 1)
            return 1;
        var count = 0;
        for (var index = 0; index < 3; index++)
            if (record[33 + index] != 0)
                count++;
        // The result is never 0, so callers can divide by it.
        return count == 0 ? 1 : count;
    }

    /// <summary>x161F:080D, from ToHit's NEXT stores at x161F:0A45 and x161F:0A66.</summary>
    public int ConstitutionBonus(int slot)
    {
        Span<sbyte> groups = stackalloc sbyte[8];
        var thief = ClassGroupLevels(slot, groups, true);
        // The result is the maximum capped level minus group 3's uncapped level.
        thief -= groups[3];
        var bonus = tables.SByte(ClassGroupTable, 82 + (sbyte)Combat(slot)[ConstitutionScore]);
        // The product uses the table bonus before it is clamped to 2, while the remaining levels
        // use the clamped one. For example, max 6, group 3 at 4 and bonus 3 give 3*4 + 2*2 = 16.
        var value = bonus * groups[3];
        if (bonus > 2)
            bonus = 2;
        return (short)(value + thief * bonus);
    }

    /// <summary>x161F:080D.</summary>
    public short HitPointsAtLevels(int slot)
    {
        var record = Character(slot);
        var ability = Sum3(record.Slice(ConstitutionScore, 3));
        // The level sum at bytes 63..65 must be nonzero, or the integer division throws.
        var level = Sum3(record.Slice(HighestLevels, 3));
        var value = (short)((short)(BinaryPrimitives.ReadInt16LittleEndian(record[MaximumHitPoints..])
            * ability) / level / ClassCount(slot));
        value += (short)ConstitutionBonus(slot);
        return (short)Math.Max(value, level);
    }

    /// <summary>x161F:094D, with its int stored into the corresponding short fields.</summary>
    public void RollLevelHitPoints(int slot, int classId, int level)
    {
        var record = Character(slot);
        // When byte 24 is 1 and byte 37 or 38 already reaches the level, neither hit-point field
        // changes.
        if (record[24] == 1 && ((sbyte)record[IntelligenceScore] >= level || (sbyte)record[WisdomScore] >= level))
            return;
        var group = tables.SByte(ClassGroupTable, classId + 16);
        // The maximum at offset 10 grows only while the level sum at 63..65 does not exceed the
        // sum at 36..38.
        if (Sum3(record.Slice(HighestLevels, 3)) <= Sum3(record.Slice(ConstitutionScore, 3)))
        {
            int gained;
            // Past the group's cap from table column 1, a fixed gain from column 2 is used.
            // Otherwise the roll uses column 0, has a floor from index 56 plus byte 29, and the
            // floor is applied before the doubling for byte 24 equal to 5.
            if (tables.SByte(ClassGroupTable, group * 4 + 1) < level)
                gained = tables.SByte(ClassGroupTable, group * 4 + 2);
            else
            {
                gained = world.CombatState.Roll(1, tables.SByte(ClassGroupTable, group * 4));
                var minimum = tables.SByte(ClassGroupTable, 56 + (sbyte)record[Constitution]);
                if (minimum > gained)
                    gained = minimum;
                if (record[24] == 5)
                    gained *= 2;
            }
            var total = BinaryPrimitives.ReadInt16LittleEndian(record[MaximumHitPoints..]);
            BinaryPrimitives.WriteInt16LittleEndian(record[MaximumHitPoints..], (short)(total + gained));
        }
        // The new maximum is written above before HitPointsAtLevels reads it, so the base at
        // offset 8 reflects this level's gain.
        var oldPotential = BinaryPrimitives.ReadInt16LittleEndian(record[BaseHitPoints..]);
        var potential = HitPointsAtLevels(slot);
        BinaryPrimitives.WriteInt16LittleEndian(record[BaseHitPoints..], potential);
        // Only an increase is added to the combatant's int16 at offset 0. A lower result changes
        // the base but leaves the combatant value as it was.
        if (potential > oldPotential)
        {
            var combat = Combat(slot);
            BinaryPrimitives.WriteInt16LittleEndian(combat, (short)(
                BinaryPrimitives.ReadInt16LittleEndian(combat) + potential - oldPotential));
        }
    }

    /// <summary>x161F:080E.</summary>
    public void SetBlows(int slot)
    {
        Span<sbyte> groups = stackalloc sbyte[8];
        ClassGroupLevels(slot, groups, false);
        // The capped level of group 1 sets the count: 0 gives 2, 1..6 gives 3, 7..12 gives 4, and
        // above 12 gives 5. For example, 8 gives 4.
        var blows = 2;
        if (groups[CurrentPoints] > 0)
        {
            blows++;
            if (groups[CurrentPoints] > 6)
            {
                blows++;
                if (groups[CurrentPoints] > MaximumPoints)
                    blows++;
            }
        }
        var record = Character(slot);
        record[42] = (byte)blows;
        // Byte 42 keeps the computed value. When byte 24 is 8, byte 43 gets 8 instead and byte 45
        // is set to 2.
        if (record[24] == 8)
        {
            blows = 8;
            record[45] = 2;
        }
        record[43] = (byte)blows;
    }

    /// <summary>x161F:05B3's terminal THAC0.</summary>
    public int ToHitBase(int slot)
    {
        Span<sbyte> groups = stackalloc sbyte[8];
        ClassGroupLevels(slot, groups, false);
        var toHit = 0;
        for (var group = 0; group < GroupRow; group++)
        {
            // Each group gives (uncapped level - 1) times table column 3, divided by 12. For
            // example, level 7 with a factor of 10 gives 60/12 = 5, so the result is 15. Because
            // the maximum starts at 0, the result never exceeds 20.
            var value = (short)((groups[group * 2] - 1) * tables.SByte(ClassGroupTable, 3 + group * 4))
                / MaximumPoints;
            if (value > toHit)
                toHit = value;
        }
        return 20 - toHit;
    }

    /// <summary>x161F:029E's potential value.</summary>
    public short MaximumHitPointsOf(int slot)
        => (short)((short)(BinaryPrimitives.ReadInt16LittleEndian(Character(slot)[BaseHitPoints..])
            - ConstitutionBonus(slot)) * ClassCount(slot));

    /// <summary>x161F:05B3's saving-throw table.</summary>
    public void SetSavingThrows(int slot)
    {
        Span<sbyte> groups = stackalloc sbyte[8];
        ClassGroupLevels(slot, groups, true);
        var record = Character(slot);
        // All five saves start at 99, and a group can only lower them. A save no group applies to
        // stays 99.
        for (var save = 0; save < 5; save++)
            record[Saves + save] = 99;
        for (var group = 0; group < GroupRow; group++)
        {
            if (groups[group * 2] <= 0)
                continue;
            for (var save = 0; save < 5; save++)
            {
                var offset = group * 15 + save * 3;
                // Each group and save uses three table bytes at group*15 + save*3: a rate at 109,
                // a cap at 110 and a base at 108. For example, rate 50 at level 5 gives 200/100 =
                // 2, and a base of 16 gives 14.
                var value = (short)(tables.SByte(ClassGroupTable, 109 + offset) * (groups[group * 2] - 1)) / 100;
                var maximum = tables.SByte(ClassGroupTable, 110 + offset);
                if (value > maximum)
                    value = maximum;
                // For group 1, when byte 24 is 2 or 6, an extra reduction of the combatant's byte
                // 36 times 2, divided by 7, is added.
                if ((group == 1 || group == 4) && (record[24] == 2 || record[24] == 6))
                    value += (short)((sbyte)Combat(slot)[ConstitutionScore] * 2) / 7;
                value = tables.SByte(ClassGroupTable, 108 + offset) - value;
                if ((sbyte)record[Saves + save] > value)
                    record[Saves + save] = (byte)value;
            }
        }
    }

    /// <summary>x1910:B10E.</summary>
    public void SetLegalClasses(int slot)
    {
        var record = Character(slot);
        // With 100 as the bar, every nonzero value passes. When byte 24 is 1, later entries must
        // be below the first entry's value at 36.
        var minimumMask = 100;
        var legal = 0;
        if (record[24] == 1)
            minimumMask = (sbyte)record[ConstitutionScore];
        for (var index = 0; index < 3; index++)
        {
            var mask = (sbyte)record[ConstitutionScore + index];
            // Entry 0 always contributes. The word masks for each included class id are ORed, and
            // the result is stored as an int16 at offset 18.
            if (index == 0 || (mask > 0 && mask < minimumMask))
                legal |= tables.Word(LegalClassTable, 1816 + (sbyte)record[33 + index] * 2);
        }
        BinaryPrimitives.WriteInt16LittleEndian(record[LegalClasses..], (short)legal);
    }

    /// <summary>The PSI branch of x1655:081B; point growth itself rides in <c>OrigHP</c> at x161F:094D.</summary>
    public void RaisePsionicPoints(int slot, ReadOnlySpan<byte> activeCombat)
    {
        var combat = Combat(slot);
        var record = Character(slot);
        var potential = 0;
        // Each score at combatant bytes 36..38 of 15 or more adds a table bonus from its own
        // ScoreTable row.
        if ((sbyte)combat[ConstitutionScore] >= 15)
            potential += tables.SByte(ScoreTable, 284 + (sbyte)combat[ConstitutionScore]);
        if ((sbyte)combat[IntelligenceScore] >= 15)
            potential += tables.SByte(ScoreTable, 292 + (sbyte)combat[IntelligenceScore]);
        if ((sbyte)combat[WisdomScore] >= 15)
            potential += tables.SByte(ScoreTable, 300 + (sbyte)activeCombat[WisdomScore]);

        var skill = CombatStats.SkillLevel(world.Objects, slot, MaximumPoints);
        // With a positive skill level, each level above 1 adds 10 plus a wisdom-based table
        // amount. Otherwise the bonus is four times the highest level.
        if (skill > 0)
        {
            potential += (skill - 1) * MaximumHitPoints;
            if ((sbyte)combat[WisdomScore] >= 15)
                potential += (short)(tables.SByte(ScoreTable, 308 + (sbyte)combat[WisdomScore]) * (skill - 1));
        }
        else
        {
            potential += CombatStats.HighestLevel(world.Objects, slot) * 4;
        }

        potential = (short)potential;
        var current = BinaryPrimitives.ReadInt16LittleEndian(record[MaximumPoints..]);
        // Points only rise. For example, a stored maximum of 20 and a new potential of 26 add 6 to
        // the combatant's current points at offset 2 and store 26. An equal or lower potential
        // changes nothing.
        if (current < potential)
        {
            var oldPotential = BinaryPrimitives.ReadInt16LittleEndian(combat[CurrentPoints..]);
            BinaryPrimitives.WriteInt16LittleEndian(combat[CurrentPoints..], (short)(
                oldPotential + potential - current));
            BinaryPrimitives.WriteInt16LittleEndian(record[MaximumPoints..], (short)potential);
        }
    }
}
