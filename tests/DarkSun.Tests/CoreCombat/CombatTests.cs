/*
 * Exercises the combat rules (dice, damage, death removal, experience, unarmed attacks, rest and
 * timed effects) on a small world that each test builds fresh through World and Combatant. World
 * lays out five object kinds with eight records each, maps the few script fields GameWorld reads
 * by number, and adds one party member and one foe as combatants. Tests that need combat set
 * Registers.Mode to 2 first. Rest refuses in that mode and acts in mode 0.
 */
using System.Buffers.Binary;
using DarkSun.Core.Objects;
using DarkSun.Core.World;
using DarkSun.Core.World.Combat;
using DarkSun.Core.World.Resting;

namespace DarkSun.Tests.CoreCombat;

/// <summary>The combat rules on a world of one party member (handle 0) and one foe (handle 5).</summary>
public class CombatTests
{
    const int Member = 0, Foe = 5;

    static GameWorld World()
    {
        int[] strides = [21, 58, 18, 71, 20];
        // The script fields GameWorld reads by number: combatant status 73 and allegiance 74,
        // character experience 41 and next experience 42.
        var offsets = new short[5 * ObjectLayout.FieldCount];
        // Kind 1 holds the combatant fields and kind 3 the character fields, so experience sits at
        // byte 0 of a character record, where the tests read it back as a little-endian int.
        offsets[99 + 73] = 28; offsets[99 + 74] = 29; offsets[3 * 99 + 41] = 0; offsets[3 * 99 + 42] = 4;
        var objects = new ObjectStore(new ObjectLayout(offsets, new byte[ObjectLayout.FieldCount], strides),
            new byte[600 * 3], [.. strides.Select(s => new byte[s * 8])]);
        var world = new GameWorld(objects, new ActorTable(new byte[ActorTable.Capacity * 32]), new WorldRegisters(), null)
        {
            Effects = new ActorEffects(new EffectTable(), UnportedEffectServices.Instance),
        };
        // The member starts at 12 hit points and the foe at 8; the damage ranges asserted below
        // are taken from these.
        Combatant(world, Member, 0, allegiance: 1, hitPoints: 12, externalId: -1);
        Combatant(world, Foe, 1, allegiance: 2, hitPoints: 8, externalId: 0);
        return world;
    }

    /// <summary>
    /// Fills combatant row index and its character row with the same index: current and base hit
    /// points equal, one class at level 3, and every ability 10.
    /// </summary>
    static void Combatant(GameWorld world, int handle, int index, byte allegiance, short hitPoints, short externalId)
    {
        world.Objects.SetEntry(handle, ObjectKind.Combatant, index);
        var records = world.CombatRecords;
        Span<byte> combatant = records.Combatant(index), character = records.Character(index);
        CombatRecords.SetWord(combatant, CombatRecords.HitPoints, hitPoints);
        CombatRecords.SetWord(combatant, CombatRecords.CharacterIndex, index);
        CombatRecords.SetWord(combatant, CombatRecords.ExternalId, externalId);
        combatant[CombatRecords.Status] = 1;
        combatant[CombatRecords.Allegiance] = allegiance;
        CombatRecords.SetWord(character, CombatRecords.BaseHitPoints, hitPoints);
        character[CombatRecords.ClassIds] = 1;
        character[CombatRecords.ClassLevels] = 3;
        for (int ability = 0; ability < 6; ability++) combatant[CombatRecords.Abilities + ability] = 10;
        // A visible index of -1 keeps the actor off the screen until a test adds a visible record
        // for it.
        world.Actors.SetVisibleIndex(handle, -1);
    }

    [Fact]
    public void DiceStayInTheirRange()
    {
        var world = World();
        var rolls = Enumerable.Range(0, 2000).Select(_ => Dice.Roll(world.Random.Next, 3, 6)).ToList();
        Assert.All(rolls, roll => Assert.InRange(roll, 3, 18));
        // Both ends of 3d6 should come up in 2000 rolls, which shows the dice span the whole range
        // and are not cut short.
        Assert.Contains(3, rolls);
        Assert.Contains(18, rolls);
        Assert.All(Enumerable.Range(0, 500).Select(_ => Dice.Scaled(world.Random.Next, 20)), d => Assert.InRange(d, 0, 19));
        // A generator that always returns 0 makes every die show 1, so two dice give 2 and the
        // bonus of 5 brings the total to 7.
        Assert.Equal(7, Dice.Roll(() => 0, 2, 8, 5));
    }

    [Fact]
    public void AFoeAtZeroHitPointsIsQueuedThenRemovedOnceWithItsExperience()
    {
        var world = World();
        world.Registers.Mode = 2;
        var records = world.CombatRecords;
        CombatRecords.SetWord(records.Character(1), CombatRecords.ExperienceValue, 90);

        // Five damage leaves the foe at 8 - 5 = 3, which is still alive, so no death is queued.
        Assert.True(world.Damage.Apply(Foe, 5));
        Assert.Equal(3, CombatRecords.Word(records.Combatant(1), CombatRecords.HitPoints));
        Assert.Equal(0, world.CombatState.DeathCount);

        // Twenty more damage stops at 0 rather than -17; the foe leaves status 1 and is queued
        // once.
        Assert.True(world.Damage.Apply(Foe, 20));
        Assert.Equal(0, CombatRecords.Word(records.Combatant(1), CombatRecords.HitPoints));
        Assert.NotEqual(1, records.Combatant(1)[CombatRecords.Status]);
        Assert.Equal(1, world.CombatState.DeathCount);
        // Once the foe is dead, further damage is refused.
        Assert.False(world.Damage.Apply(Foe, 5));

        world.Map = new RegionGrid(new byte[128 * 98]);
        var visible = world.Resolver.Visible;
        // Removal needs a map and a visible record to take the foe off; the second Flush checks
        // that the queue was emptied, so the foe is not removed twice.
        world.Actors.SetVisibleIndex(Foe, (short)visible.Add(new VisibleRecord(40, 40, 0, VisibleObjects.InUse, Foe), world.Actors));
        world.Deaths.Flush();
        world.Deaths.Flush();
        Assert.Equal(0, world.CombatState.DeathCount);
        Assert.Equal(0, visible.Count);
        // The member's only character has one class, so it gets the foe's full 90 experience
        // points.
        Assert.Equal(90, BinaryPrimitives.ReadInt32LittleEndian(records.Character(0)));
    }

    [Fact]
    public void ExperienceIsSplitAmongTheClassesOfTheMembersOwnCharacter()
    {
        var world = World();
        world.Registers.Mode = 2;
        var records = world.CombatRecords;
        // The member's combatant row 0 names character 2, which has two classes; character 0 has one.
        CombatRecords.SetWord(records.Combatant(0), CombatRecords.CharacterIndex, 2);
        records.Character(2)[CombatRecords.ClassIds] = 1;
        records.Character(2)[CombatRecords.ClassIds + 1] = 2;

        // Experience goes to the character that the member's combatant row names (character 2),
        // not to row 0, and is split 90 / 2 = 45 between its two classes.
        world.AwardExperience(Member, 90);

        Assert.Equal(45, BinaryPrimitives.ReadInt32LittleEndian(records.Character(2)));
    }

    [Fact]
    public void AnUnarmedAttackHitsForItsDiceOrMisses()
    {
        // One blow of 1d4+2: a roll that always hits, then one that needs a natural 20.
        foreach (var (toHit, hits) in new[] { (0, true), (40, false) })
        {
            var world = World();
            world.Registers.Mode = 2;
            var records = world.CombatRecords;
            records.Combatant(0)[CombatRecords.ToHit] = (byte)toHit;
            Span<byte> character = records.Character(0);
            character[CombatRecords.Blows] = 1;
            character[CombatRecords.AttackCounts] = 2;
            character[CombatRecords.AttackDice] = 1;
            character[CombatRecords.AttackSides] = 4;
            character[CombatRecords.AttackBonuses] = 2;
            // A blank executable image gives the power and roll tables the hit goes through.
            world.LoadExecutableTables(new byte[0x60000]);
            // Without CanAttack granted, the member would have no attack to resolve.
            world.CombatState.GrantActions(Member, CombatState.CanAttack);
            // The stream opens with two natural 1s, which always miss, so both are spent first.
            world.Random.Next();
            world.Random.Next();

            world.Attacks.Resolve(Member, Foe, new AttackList(), 1);

            int left = CombatRecords.Word(records.Combatant(1), CombatRecords.HitPoints);
            // A 1d4+2 hit deals 3 to 6 damage, leaving the foe at 2 to 5 of its 8 hit points.
            if (hits) Assert.InRange(left, 8 - 6, 8 - 3);
            else Assert.Equal(8, left);
        }
    }

    [Fact]
    public void ARestRestoresHitPointsAndRefusesInCombat()
    {
        var world = World();
        var records = world.CombatRecords;
        CombatRecords.SetWord(records.Combatant(0), CombatRecords.HitPoints, 2);

        world.Registers.Mode = 2;
        // Mode 2 is combat, so the rest refuses and the member stays at 2 hit points.
        new Rest(world).Run(0, 8);
        Assert.Equal(2, CombatRecords.Word(records.Combatant(0), CombatRecords.HitPoints));

        world.Registers.Mode = 0;
        int start = world.Registers.Time;
        new Rest(world).Run(0, 8);
        Assert.Equal(12, CombatRecords.Word(records.Combatant(0), CombatRecords.HitPoints));
        // Resting for 8 advances Time by 8 × 60 = 480 and restores the member to its base of 12.
        Assert.Equal(8 * 60, world.Registers.Time - start);
    }

    [Fact]
    public void ATimedEffectExpiresWhenItsTimeHasPassed()
    {
        var world = World();
        world.Effects.ApplyChecked(Foe, Member, 0, (sbyte)EffectKind.Blessed, 10, 0);
        Assert.True(world.ConditionsOf(Foe).Has(EffectKind.Blessed));

        // Time must be dispatched after it advances; at 5 of the effect's 10 the effect still
        // holds.
        world.Time.Advance(5);
        world.Time.Dispatch();
        Assert.True(world.ConditionsOf(Foe).Has(EffectKind.Blessed));

        // After 15 in total the duration of 10 has passed, so the effect is gone.
        world.Time.Advance(10);
        world.Time.Dispatch();
        Assert.False(world.ConditionsOf(Foe).Has(EffectKind.Blessed));
    }
}
