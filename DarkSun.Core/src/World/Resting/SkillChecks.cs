using System.Buffers.Binary;
using DarkSun.Core.Objects;
using DarkSun.Core.Scripting;
using DarkSun.Core.World;
using DarkSun.Core.World.Combat;

namespace DarkSun.Core.World.Resting;

/// <summary>
/// FUN_2422_0fcd (skill check) and FUN_2422_0bb1 (chance), implemented
/// in terms of a script tables directory since every value comes out of the
/// tables the original loaded.
/// </summary>
public sealed class SkillChecks
{
    /// <summary>FUN_2422_0fcd: actor 32766 selects the party member with the lowest chance, then calls FUN_2422_0bb1.</summary>
    public const int PartySelector = 32766;
    /// <summary>The bonus adjustments FUN_2422_0bb1 applies.</summary>
    const int Unlucky = -1000, Lucky = 1000;
    const int EquipmentTerminator = 13;

    public SkillChecks(GameWorld world) => _world = world;
    GameWorld _world;

    public SkillTables? Tables { get; set; }
    SkillTables T => Tables ?? throw new ScriptUnsupportedException("The skill tables are not loaded.");

    /// <summary>
    /// FUN_2422_0fcd: passed actor 32766, names the party member with the
    /// lowest chance for this skill and checks that one, returning 1 on a
    /// successful roll.
    /// </summary>
    public int Check(int actor, int skill, int bonus)
    {
        // The actor is cut to 16 bits, and a negative actor fails without a roll.
        actor = (short)actor;
        if (actor < 0) return 0;
        if (actor != PartySelector)
            return Roll(actor, skill, bonus);
        // Chances are compared unsigned, so a negative chance wraps large (-5 becomes 65531) and
        // that member is never the lowest. With no party members, actor 0 is checked.
        ushort lowest = ushort.MaxValue;
        int chosen = 0;
        for (int member = _world.NextPartyMember(9999); member != 9999; member = _world.NextPartyMember(member))
        {
            // Chance adjusts the bonus by reference, so each member starts from the caller's
            // bonus. The final Roll recomputes from the original bonus.
            int memberBonus = bonus;
            ushort chance = (ushort)(Chance(member, skill, ref memberBonus) + (ushort)memberBonus);
            if (lowest > chance) { lowest = chance; chosen = member; }
        }
        return Roll(chosen, skill, bonus);
    }

    /// <summary>FUN_2422_0fcd&apos;s per-actor tail: d100 under the adjusted chance.</summary>
    public int Roll(int actor, int skill, int bonus)
    {
        short chance = (short)(Chance(actor, skill, ref bonus) + (short)bonus);
        // The roll succeeds when it falls below the chance. A ±1000 bonus puts the chance far
        // outside the 0 to 99 range of the roll.
        return _world.Random.Next() % 100 < chance ? 1 : 0;
    }

    /// <summary>FUN_2422_0bb1.</summary>
    public int Chance(int actor, int skill, ref int bonus)
    {
        var tables = T;
        int abilityScore = CombatStats.AbilityScore(_world.Objects, actor, 1);
        var conditions = _world.ConditionsOf(actor);
        sbyte level = (sbyte)CombatStats.ClassLevel(_world.Objects, actor, 0x11);
        ushort column = (ushort)skill;
        // A member without a class level gets 0, except for skill 2 while detecting traps.
        if (level <= 0 && (skill != 2 || !ActorConditions.Test(conditions, EffectKind.DetectTraps))) return 0;
        if (skill == 5 && HasEquipment(actor, 0, -1)) return 0;

        var records = _world.CombatRecords;
        var direct = records.CombatantOf(actor);
        // Only a combatant at status 1 has any chance.
        if (direct[28] != 1) return 0;

        var characterNumber = CombatRecords.Word(direct, 4);
        sbyte race = (sbyte)records.Character(characterNumber)[24];
        // The table starts with one row of per-skill bases, then eight-column rows per race from
        // offset 8, plus four per level. Race 2 with column 3 reads offsets 3 and 27, and level 5
        // adds 20.
        short chance = (short)(tables.Signed(column) + tables.Signed((ushort)(8 + (ushort)(race * 8 + column)))
                        + (level << 2));
        int statistic = tables.Signed(144 + column);
        // Thresholds at 144, 152 and 160 work per point. Below the first costs 5, above the second
        // gains 5, and above the third costs 3. An ability of 18 against a second threshold of 15
        // adds 15.
        if (statistic > abilityScore) chance = (short)(chance - ((statistic - abilityScore) * 5));
        int secondStatistic = tables.Signed(152 + column);
        if (secondStatistic < abilityScore) chance = (short)(chance + ((abilityScore - secondStatistic) * 5));
        int thirdStatistic = tables.Signed(160 + column);
        if (thirdStatistic < abilityScore) chance = (short)(chance - ((abilityScore - thirdStatistic) * 3));
        if (HasEquipment(actor, 16, -1))
            chance = (short)(chance - tables.Signed(168 + column));

        // The bonus is adjusted only after the chance is final, and it stays separate from the
        // returned value.
        AdjustBonus(actor, conditions, (short)skill, ref bonus);
        return chance;
    }

    /// <summary>FUN_2422_0bb1&apos;s adjustment tail after chance is read.</summary>
    public void AdjustBonus(int actor, ActorConditions conditions, short skill, ref int bonus)
    {
        // Any one of these conditions makes the check fail by 1000 and skips every later
        // adjustment.
        if (ActorConditions.Test(conditions, EffectKind.Berserk)
            || ActorConditions.Test(conditions, EffectKind.Confused)
            || ActorConditions.Test(conditions, EffectKind.Afraid)
            || ActorConditions.Test(conditions, EffectKind.Paralyzed)
            || skill == 0 && ActorConditions.Test(conditions, EffectKind.Slowed)
            || skill != 5 && ActorConditions.Test(conditions, EffectKind.Blind)
            || skill == 4 && (conditions[3] & 2) != 0
            || (conditions[2] & 16) != 0 && skill is 0 or 4
            || (conditions[6] & 2) != 0 && skill is 0 or 1 or 6
            || ActorConditions.Test(conditions, EffectKind.Feeblemind) && skill == 7)
        { bonus += Unlucky; return; }

        if ((conditions[2] & 1) != 0)
        {
            // Effect strength 5 gives a scale of 150. A bonus of 30 becomes 20 for skill 4 and 45
            // for skill 6, with integer division truncating.
            short stabilityScale = (short)(_world.CombatEffects.EffectStrength(actor, 16) * 10 + 100);
            if (skill == 4) bonus = bonus * 100 / stabilityScale;
            else if (skill == 6) bonus = stabilityScale * bonus / 100;
        }

        // These table words are rewritten on every call before the scan that reads offsets 26 and
        // 30.
        T.SetWord(26, 2005);
        T.SetWord(30, 6);
        if (HasEquipment(actor, 30, 26))
        {
            if (skill == 3) { bonus += Lucky; return; }
            if (skill == 5) { bonus += Unlucky; return; }
        }

        // The && binds tighter than ||, so each condition pairs with its own skill.
        if (ActorConditions.Test(conditions, EffectKind.DetectTraps) && skill == 2
            || ActorConditions.Test(conditions, EffectKind.Invisible) && skill == 4)
            bonus += Lucky;
    }

    /// <summary>
    /// The party's equipment scan: <c>slots</c> is the table offset of a
    /// list of slot words ended by 13 or more, and <c>ids</c> the offset of
    /// a list of item words ended by zero, or -1 for any item.
    /// </summary>
    internal bool HasEquipment(int actor, int slots, int ids)
    {
        var graphs = _world.Contents.Graphs;
        // Collected entries are 10 bytes each: a type word at +2 (1 counts) and a member word at
        // +4.
        Span<byte> identifiers = new byte[800];
        int count = graphs.Collect(actor, identifiers);

        var tables = T;
        var records = _world.CombatRecords;
        for (int i = 0; i < count; i++)
        {
            if (BinaryPrimitives.ReadUInt16LittleEndian(identifiers[(2 + i * 10)..]) != 1)
                continue;
            short member = BinaryPrimitives.ReadInt16LittleEndian(identifiers[(4 + i * 10)..]);
            var character = records.Item(member);
            // The slot list ends at the first word of 13 or more, and the item list at the first
            // word of zero or less. A negative ids accepts any item in a listed slot.
            for (int slot = slots; tables.Word(slot) < EquipmentTerminator; slot += 2)
                if ((sbyte)character[17] == tables.Word(slot))
                {
                    if (ids < 0) return true;
                    for (int id = ids; tables.Word(id) > 0; id += 2)
                        if (CombatRecords.Word(character, 0) == tables.Word(id) ) return true;
                }
        }
        return false;
    }

}
