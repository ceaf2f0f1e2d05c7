using System;
using DarkSun.Core.Objects;
using DarkSun.Core.Scripting;

namespace DarkSun.Core.World.Combat;

/// <summary>
/// The arithmetic of an attack, everything the hit-and-damage closure computes before it rolls.
/// </summary>
/// <remarks>
/// Kept apart from the orchestration so the rules can be tested without an engine. The order the modifiers stack in is the legacy's and is not rewritten here.
/// </remarks>
/// <param name="world">
/// The record store and the condition bits.
/// </param>
public sealed class CombatRules(GameWorld world)
{
    private readonly GameWorld _world = world;

    private CombatRecords Records => _world.CombatRecords;

    private ReadOnlySpan<byte> Conditions(int handle)
    {
        return _world.ConditionsOf(handle).Bytes;
    }

    /// <summary>
    /// The armour class each hit is decided against, the port of <c>calculate_ac</c>.
    /// </summary>
    /// <remarks>
    /// Starts from the character's base armour class, or 10 when there is none; an item answers 5 and anything else -99. Worn armour in the body, bracelet and slot 9 positions lowers the armour figure, other worn armour lowers the bonus, and the conditions are folded in last.
    /// </remarks>
    public int ArmorClass(int target, int attacker, bool flank)
    {
        var objects = _world.Objects;
        int armor = 10, bonus = 0;
        var (kind, slot) = objects.Entry(target);
        AttackList worn = null;
        int count = 0;
        switch (kind)
        {
            case ObjectKind.Combatant:
                worn = new AttackList();
                count = worn.Collect(_world, target);
                // The base armour class is a signed byte, so a stored 0xFF reads as -1.
                armor = (sbyte)Records.Character(Records.CharacterOfCombatant(slot))[CombatRecords.BaseArmorClass];
                break;
            case ObjectKind.Item:
                return 5;
            default:
                return -99;
        }

        for (int i = 0, current; i < count; i++)
        {
            // Only items that are worn and whose slot property is 77 count toward armour.
            if (worn.Kind(i) != (int)ObjectKind.Item || worn.SlotProperty(i) != AttackList.ArmorProperty)
            {
                continue;
            }
            var item = Records.Item(worn.Index(i));
            current = CombatRecords.Word(item, CombatRecords.ItemType);
            // The unsigned compare skips negative type words as well as those of 9999 and above.
            if ((uint)current >= 9999)
            {
                continue;
            }
            var template = Records.Template(current);
            // Because && binds tighter than ||, an item is skipped when flag byte bit 0x80 is
            // clear, or when word 0 bit 4 is set and the attack is a flank.
            if ((template[CombatRecords.TypeFlags2] & 0x80) == 0 || (CombatRecords.Word(template, 0) & 4) != 0 && flank)
            {
                continue;
            }
            var slotByte = (sbyte)item[CombatRecords.ItemSlot];
            // An enchantment of 2 with a template armour of 3 gives -5.
            int value = -(sbyte)item[CombatRecords.ItemEnchant] - (sbyte)template[CombatRecords.TypeArmor];
            // Slots 0, 6 and 9 feed armor, which the condition caps can clamp back. Every other
            // slot feeds bonus, which no cap touches.
            if (slotByte is 0 or 6 or 9)
            {
                armor += value;
            }
            else
            {
                bonus += value;
            }
        }

        // Integer division here: a skill-10 level of 12 takes 2 off the bonus.
        if ((CombatRecords.Word(Records.Character(Records.CharacterOfCombatant(slot)), CombatRecords.ClassFlags) & 0x40) != 0)
        {
            bonus -= CombatStats.SkillLevel(objects, target, 10) / 5;
        }

        // Conditions come last because they clamp the armour already totalled, through the ref
        // parameter.
        bonus += ConditionDefence(target, attacker, flank, ref armor);
        return armor + bonus;
    }

    /// <summary>
    /// The defence one actor's conditions give another, the port of <c>conditional_def</c>.
    /// </summary>
    /// <remarks>
    /// <paramref name="target"/> defending against <paramref name="attacker"/>: conditions on the defender cap his armour or shift the returned penalty, and an attacker that cannot see the target improves it. Magical vestments replace armour and dexterity together only when they give the better figure.
    /// </remarks>
    public int ConditionDefence(int target, int attacker, bool flank, ref int armor)
    {
        var targetBits = Conditions(target);
        var attackerBits = Conditions(attacker);

        int penalty = 0, vestments = 0, vestmentsAndDex = 0;
        bool vestmentsWorked = false;

        // A flanked defender gets no dexterity defence.
        if (!flank)
        {
            penalty += CombatStats.DexterityDefence(_world.Objects, target);
        }
        if (ActorConditions.Test(targetBits, EffectKind.MagicalVestments))
        {
            int strength = _world.CombatEffects.EffectStrength(target, 0x3C);
            // A strength of 11 gives 5 - 2 = 3. Any strength of 5 or less gives 5.
            vestments = 5 - (strength > 5 ? (strength - 5) / 3 : 0);
            // At this point penalty holds only dexterity, which is the figure the vestments pair
            // with.
            vestmentsAndDex = penalty;
            vestmentsWorked = true;
        }
        if (ActorConditions.Test(targetBits, EffectKind.SpiritArmor))
        {
            // Spirit armour's cap of 4 takes precedence. Improved AC's cap of 6 is tried only when
            // spirit armour is absent.
            if (armor > 4)
            {
                armor = 4;
            }
        }
        else if (ActorConditions.Test(targetBits, EffectKind.ImprovedAC) && armor > 6)
        {
            armor = 6;
        }
        if (ActorConditions.Test(targetBits, EffectKind.Barkskin))
        {
            // A strength of 8 caps armour at 6 - 2 = 4.
            int strength = 6 - _world.CombatEffects.EffectStrength(target, 0x39) / 4;
            if (armor > strength)
            {
                armor = strength;
            }
        }
        if (!flank && (targetBits[5] & 0x40) != 0 && armor > 4)
        {
            armor = 4;
        }
        // The swap compares the vestments against armour and dexterity as already capped above.
        // The flesh armour cap and the later shifts apply after it.
        if (vestmentsWorked && armor + penalty > vestments + vestmentsAndDex)
        {
            armor = vestments;
            penalty = vestmentsAndDex;
        }
        if (ActorConditions.Test(targetBits, EffectKind.FleshArmor))
        {
            // A strength of 3 caps armour at 7.
            int strength = 10 - _world.CombatEffects.EffectStrength(target, 0x3B);
            if (armor > strength)
            {
                armor = strength;
            }
        }
        if (ActorConditions.Test(targetBits, EffectKind.Displacement))
        {
            penalty -= 2;
        }
        if ((targetBits[6] & 0x10) != 0 && IsRace(attacker, 14))
        {
            penalty -= 7;
        }
        if (ActorConditions.Test(targetBits, EffectKind.Blind))
        {
            penalty += 4;
        }
        if (ActorConditions.Test(targetBits, EffectKind.Slowed))
        {
            penalty += 4;
        }
        if (IsAlignment369(attacker) && (targetBits[4] & 0x40) != 0)
        {
            penalty -= 2;
        }
        if (CannotSeeTarget(target, attacker, targetBits, attackerBits))
        {
            penalty -= 4;
        }
        if (ActorConditions.Test(targetBits, EffectKind.Biofeedback))
        {
            penalty--;
        }
        // The caller adds this to the bonus. Any armour caps have already been written back
        // through armor.
        return penalty;
    }

    /// <summary>
    /// Whether the attacker fails to see the target, the port of <c>cannot_see_target</c>.
    /// </summary>
    /// <remarks>
    /// A blind attacker never sees. Otherwise, unless the target has trait 27 or the attacker's sight bit is set, a target of race 9's sense or an invisible target is unseen.
    /// </remarks>
    public bool CannotSeeTarget(int target, int attacker, ReadOnlySpan<byte> targetBits, ReadOnlySpan<byte> attackerBits)
    {
        if (ActorConditions.Test(attackerBits, EffectKind.Blind))
        {
            return true;
        }
        // && binds tighter than ||. Trait 0x1B on the target, or the attacker's sight bit, rules
        // out both the race-9 case and invisibility.
        if (!Trait(target, 0x1B) && (attackerBits[1] & 0x80) == 0 && (IsRace(attacker, 9) && (targetBits[3] & 1) != 0 || ActorConditions.Test(targetBits, EffectKind.Invisible)))
        {
            return true;
        }
        return false;
    }

    public bool IsRace(int handle, int race)
    {
        return Records.CharacterOf(handle)[CombatRecords.Race] == race;
    }

    public bool IsAlignment369(int handle)
    {
        // Character byte 26 is compared raw against 3, 6 and 9.
        return Records.CharacterOf(handle)[26] is 3 or 6 or 9;
    }

    /// <summary>
    /// Tests one of a monster's traits, the port of <c>is_trait</c>.
    /// </summary>
    /// <remarks>
    /// The traits come from the trait table entry the combatant record names at offset 22.
    /// </remarks>
    public bool Trait(int handle, int bit)
    {
        // Bits outside 0 to 31, including negative ones through the unsigned cast, answer false,
        // and so does any handle that is not a character.
        if ((uint)bit >= 32 || !ActorFootprint.Character(_world.Objects, handle).HasValue)
        {
            return false;
        }
        // The index is read unsigned, and one past the end of the table answers false rather than
        // throwing.
        var index = (ushort)CombatRecords.Word(Records.CombatantOf(handle), 22);
        // Bit 5, for example, tests 0x20 in that entry.
        return index < _traitMasks.Length && (_traitMasks[index] & 1u << bit) != 0;
    }

    /// <summary>
    /// To-hit adjustment from the two actors' conditions, the port of <c>mod_to_hit</c>.
    /// </summary>
    /// <remarks>
    /// A charm the attacker holds adds one when its source fights on the attacker's side and takes one otherwise; strength counts at melee range and dexterity beyond it.
    /// </remarks>
    public int ToHitModifier(int target, int attacker, int distance)
    {
        var targetBits = Conditions(target);
        var attackerBits = Conditions(attacker);
        int adjustment = 0;
        if (ActorConditions.Test(attackerBits, EffectKind.Blessed))
        {
            adjustment++;
        }
        if (ActorConditions.Test(attackerBits, EffectKind.Cursed))
        {
            adjustment--;
        }
        if (ActorConditions.Test(attackerBits, EffectKind.Slowed))
        {
            adjustment -= 4;
        }
        if ((attackerBits[6] & 0x02) != 0)
        {
            adjustment++;
        }
        if ((targetBits[6] & 0x80) != 0)
        {
            adjustment -= 2;
        }
        var table = _world.Effects?.Table;
        if (table != null)
        {
            // The charm adjustment applies only when the Charmed entry found belongs to the
            // attacker itself.
            int index = table.FindKind((short)attacker, (byte)EffectKind.Charmed);
            if (table.Owner(index) == attacker && index < table.Count)
            {
                adjustment += Records.Combatant(_world.Objects.Entry(attacker).Index)[CombatRecords.Allegiance] == Records.Combatant(_world.Objects.Entry(table.Source(index)).Index)[CombatRecords.Allegiance] ? 1 : -1;
            }
        }

        // A distance of 0 or 1 counts as melee and uses strength. Anything farther uses dexterity.
        adjustment += distance <= 1 ? CombatStats.StrengthHit(_world.Objects, attacker) : CombatStats.DexterityReaction(_world.Objects, attacker);
        return adjustment;
    }

    /// <summary>
    /// Trims an attack count by the defender's extra readiness or blows, the port of <c>check_defence</c>.
    /// </summary>
    public int DefenceAdjustment(int count, int handle)
    {
        var (kind, slot) = _world.Objects.Entry(handle);
        // Class flag 0x200, or a count of 0 or 1, means no trim.
        if ((CombatRecords.Word(Records.Character(Records.CharacterOfCombatant(slot)), CombatRecords.ClassFlags) & 0x200) != 0
            || count <= 1)
        {
            return 0;
        }
        // The reaction is negated and floored at 0. A reaction of -2 trims 2, and +1 trims
        // nothing.
        int adjustment = -CombatStats.DexterityReaction(_world.Objects, handle);
        return adjustment < 0 ? 0 : adjustment;
    }

    /// <summary>
    /// How many times a rogue's backstab multiplies, the port of <c>backstab_mult</c>.
    /// </summary>
    public int BackstabMultiplier(int attacker)
    {
        // Level 1 gives 2, 5 gives 3, 9 gives 4, and 13 or more is capped at 5. Level 0 also gives
        // 2, because C# division truncates toward zero.
        int multiplier = (CombatStats.SkillLevel(_world.Objects, attacker, 17) - 1) / 4 + 2;
        return multiplier < 5 ? multiplier : 5;
    }

    /// <summary>
    /// The four attack bytes of one of a character's attack slots, the port of <c>parse_attacks</c>.
    /// </summary>
    /// <remarks>
    /// Anything but a combatant has none. The first slot is replaced by body weaponry and widened by animal affinity.
    /// </remarks>
    public (int Blows, int Count, int Sides, int Bonus) WeaponDice(int actor, int slot)
    {
        if (_world.Objects.Entry(actor).Kind != ObjectKind.Combatant)
        {
            return (0, 0, 0, 0);
        }
        var character = Records.CharacterOf(actor);
        // All four attack bytes are signed.
        int blows = (sbyte)character[CombatRecords.AttackCounts + slot];
        int count = (sbyte)character[CombatRecords.AttackDice + slot], sides = (sbyte)character[CombatRecords.AttackSides + slot], bonus = (sbyte)character[CombatRecords.AttackBonuses + slot];
        if (slot != 0)
        {
            return (blows, count, sides, bonus);
        }
        var bits = Conditions(actor);
        if (ActorConditions.Test(bits, EffectKind.BodyWeaponry))
        {
            // Body weaponry replaces only the dice with 2d4. Blows and bonus are kept.
            return (blows, 2, 4, bonus);
        }
        if (ActorConditions.Test(bits, EffectKind.AnimalAffinity))
        {
            // Animal affinity raises the dice to at least 1d10, so 2d6 becomes 2d10.
            count = Math.Max(count, 1);
            sides = Math.Max(sides, 10);
        }
        return (blows, count, sides, bonus);
    }

    /// <summary>
    /// Adds strength and enlargement to a damage roll, the port of <c>skill_damage</c>.
    /// </summary>
    public int SkillDamage(int actor, int damage)
    {
        var bits = Conditions(actor);
        damage += CombatStats.StrengthDamage(_world.Objects, actor);
        if (ActorConditions.Test(bits, EffectKind.Enlarged))
        {
            // Strength is added first, so it is scaled too. An effect strength of 3 makes 130%,
            // turning 10 into 13. The product is taken in long, then truncated to short.
            damage = (short)(((short)(_world.CombatEffects.EffectStrength(actor, 0x10) * 10) + 100L) * damage / 100L);
        }
        return damage;
    }

    /// <summary>
    /// Whether a power is a melee power, the port of <c>melee_power</c>.
    /// </summary>
    /// <remarks>
    /// A power is given by the combatant slot it sits in and is <c>-1</c> for a weapon, which is not a power at all.
    /// </remarks>
    public bool IsMeleePower(int power)
    {
        // Power kinds 0 and 2 count as melee. A weapon, -1, never does.
        return power != -1 && _world.CombatEffects.PowerKind(power) is 0 or 2;
    }

    /// <summary>
    /// Lifts the actor's invisibility when he attacks with a weapon or a melee power, the port of <c>attack_logic</c>'s un-invisible call.
    /// </summary>
    public void BreakInvisibility(int actor, int power)
    {
        // A weapon attack, or a melee power, lifts invisibility. Any other power leaves it.
        if (HasEffect(actor, (int)EffectKind.Invisible) && (power == -1 || IsMeleePower(power)))
        {
            _world.CombatEffects.RemoveEffect(actor, (int)EffectKind.Invisible);
        }
    }

    /// <summary>
    /// Whether a live effect of the kind rests on the actor, for the checks that gate an attack on one.
    /// </summary>
    public bool HasEffect(int actor, int kind)
    {
        var table = _world.Effects?.Table;
        // The lookup answers the table's Count when nothing is found.
        return table != null && table.FindKind((short)actor, (byte)kind) != table.Count;
    }

    /// <summary>
    /// Refills a weapon's charges, the port of <c>reset_charge</c>.
    /// </summary>
    /// <remarks>
    /// A weapon whose template carries bit 2 in its second flag byte refills its cooldown byte from the item's byte 15; anything else takes that byte as its count.
    /// </remarks>
    public void ResetCharge(int item)
    {
        var record = Records.Item(item);
        var type = CombatRecords.Word(record, CombatRecords.ItemType);
        // The unsigned compare sends negative and out-of-range types to the count branch.
        if ((uint)type < 9999)
        {
            var template = Records.Template(type);
            if ((template[CombatRecords.TypeFlags2] & 2) != 0)
            {
                // Only the cooldown byte is refilled here. The count word is left as it was.
                record[CombatRecords.ItemCooldown] = record[15];
                return;
            }
        }
        // The byte is zero-extended into the count word, so 200 stays 200.
        CombatRecords.SetWord(record, CombatRecords.ItemCount, record[15]);
    }

    /// <summary>
    /// The monster traits the legacy's <c>is_trait</c> tests, one bit set per trait the combatant takes.
    /// </summary>
    private static readonly uint[] _traitMasks =
    [
        0, 0x000200A0, 0, 0x01400400, 1, 0x10002080, 1, 0x00000800, 0x00000400, 0x10100001,
        0x10080020, 0x00024000, 0x20010001, 0x00000628, 0x00040000, 0x00000624, 0x10220000,
        0x12000400, 0x3C000400, 0, 0x00080000, 0x90000000, 0x10001010, 0x000004A0, 0x000000A0,
        0x10000802, 0x00008002, 0x10000201, 0x38000400, 0x10000000, 0x00000040, 0x00000080,
        0x00000802, 0x00000402, 0x19020820, 0x00000802, 0x00000402, 0x00000A01, 0x00000601,
        0x00800020
    ];
}
