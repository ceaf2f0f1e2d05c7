using System.Buffers.Binary;
using DarkSun.Core.Objects;
using DarkSun.Core.Text;

namespace DarkSun.Core.World.Combat;

/// <summary>
/// The per-turn rules around the turn order: the tables Game.C lines 15151-15335 read while setting
/// a combatant up, what its conditions do at the start and end of its turn (15340-15420), the round
/// and game clocks (15420-15437), and what the removal scan does to every actor at the end of a fight
/// (15160-15167). Conditions live per combatant here, where Game.C has one instance per member.
/// </summary>
public sealed class TurnConditions(GameWorld world)
{
    const int StatusPrepared = 256;
    const int FirstCombatant = 0;
    const int CharacterTemporaryAlly = 60;
    const int MinuteLimit = 60;
    const int RoundLimit = 10;
    // No trait bit for regeneration is named in the code; bit 8, which no trait mask sets, is the
    // plainest choice, so no creature regenerates until the right bit is known.
    const int RegenerationTrait = 8;

    private CombatLinks Links => world.Flow.Links;

    public ActorConditions Conditions(int handle) => world.ConditionsOf(handle);

    public int SpeedClass(int handle) => CombatStats.SpeedClass(world, handle);

    public int InitiativeModifier(int handle) => CombatStats.InitiativeModifier(world, handle);

    public int PartySize() => CombatStats.PartySize(world.Objects);

    /// <summary>
    /// How this actor decides what to do this round. Afraid overrides everything; berserk targets
    /// anyone; confusion rolls a d10 between cowering, foolishness, berserk rage and the actor's own
    /// behaviour - Game.C lines 15220-15257.
    /// </summary>
    public int AiMode(int handle)
    {
        var state = world.CombatState;
        var member = state.PoolIndex(handle);

        // The prepared bit is cleared on every decision, whatever mode comes out.
        state.ActionWords[member] &= unchecked((ushort)~StatusPrepared);
        var conditions = Conditions(handle);

        // Afraid overrules everything else, so it is decided before any of the others claim a roll.
        if (ActorConditions.Test(conditions, EffectKind.Afraid))
        {
            return MonsterIntelligence.Coward;
        }

        if (!ActorConditions.Test(conditions, EffectKind.Berserk))
        {
            if (!ActorConditions.Test(conditions, EffectKind.Confused))
            {
                return state.Field(member, CombatRecords.Behaviour);
            }

            // Confused is acted out, not carried for long: one roll picks the course.
            var roll = state.Roll(1, 10);
            if (roll == 1)
            {
                return MonsterIntelligence.Coward;
            }

            if (roll is >= 2 and <= 6)
            {
                return MonsterIntelligence.Fool;
            }

            // Ten keeps the actor's own behaviour; seven to nine fall through to berserk.
            if (roll > 9)
            {
                return state.Field(member, CombatRecords.Behaviour);
            }
        }

        // A berserker picks a random side and forgets its planned target.
        state.SetField(member, CombatRecords.Allegiance, (byte)state.Roll(1, 2));
        state.PlannedTarget[member] = -1;
        return MonsterIntelligence.Berserker;
    }

    /// <summary>
    /// Awareness, then acid ticks at 2d4 - the turn's two opening rules (Game.C:15171-15216).
    /// </summary>
    public void StartOfTurn(int handle)
    {
        var conditions = Conditions(handle);
        Links.Awareness(handle);

        if (ActorConditions.Test(conditions, EffectKind.Acid))
        {
            Links.PoisonTick(handle, world.CombatState.Roll(2, 4));
        }

        // Every death this turn, queued or caused mid-turn, settles here (Game.C:15195-15196).
        Links.FlushDeaths();
    }

    /// <summary>
    /// Regeneration heals 3 when its skill roll passes, then poison and acid shed one instance each
    /// and protection-10 ticks, then the periodic tick runs once ten rounds have passed
    /// (Game.C:15340-15420).
    /// </summary>
    public void EndOfTurn(int handle)
    {
        var conditions = Conditions(handle);
        if (Links.SkillRoll(handle, RegenerationTrait))
        {
            Links.Heal(handle, 3);
        }

        if (ActorConditions.Test(conditions, EffectKind.Poisoned))
        {
            RemoveOnce(handle, 35);
        }

        if (ActorConditions.Test(conditions, EffectKind.Acid))
        {
            RemoveOnce(handle, 1);
        }

        if (ActorConditions.Test(conditions, EffectKind.ProtEvil10))
        {
            Links.TurnEffect(handle, -1);
        }

        // The round clock holds ten only on the round before ClockTick resets it, so the periodic
        // tick runs once per eleven rounds.
        if (world.CombatState.RoundClock >= RoundLimit)
        {
            PeriodicTick(handle, conditions);
        }
    }

    /// <summary>
    /// The condition counter drops toward the character's forage value, a disease keeps hurting, and
    /// everyone else heals once the minute clock reaches their rate (Game.C:15399-15420).
    /// </summary>
    internal void PeriodicTick(int handle, ActorConditions conditions)
    {
        var state = world.CombatState;
        var member = state.PoolIndex(handle);

        var source = state.Word(member, CombatRecords.CharacterIndex);
        var character = world.Objects.Pool(ObjectKind.Character);
        var stride = world.Objects.Layout.Stride(ObjectKind.Character);
        // The counter only ever falls, one step per tick, while the character's forage value is
        // below it.
        if (BinaryPrimitives.ReadInt16LittleEndian(
            character.AsSpan(source * stride + CombatRecords.Forage)) < state.Word(member, CombatRecords.Condition))
        {
            state.SetWord(member, CombatRecords.Condition, (short)(state.Word(member, CombatRecords.Condition) - 1));
        }

        if (ActorConditions.Test(conditions, EffectKind.Diseased))
        {
            // Disease damage is (condition + 8) / 10 with integer division: condition 12 gives 2.
            Links.Damage(handle, (state.Word(member, CombatRecords.Condition) + 8) / RoundLimit);
            // A diseased actor never heals on the same tick.
            return;
        }

        // A rate above six never heals; zero or less heals on every tick.
        var hit = 26 - (sbyte)state.Field(member, CombatRecords.HealRate);
        if (hit > 6)
        {
            return;
        }

        if (hit > 0 && state.MinuteClock % hit != 0)
        {
            return;
        }

        Links.Heal(handle, 1);
    }

    /// <summary>
    /// Advances the round clock, rolling it into the minute clock after ten rounds and the minute
    /// clock back to zero after sixty (Game.C:15424-15437).
    /// </summary>
    public void ClockTick()
    {
        var state = world.CombatState;
        if (state.RoundClock >= RoundLimit)
        {
            // The round clock runs 0 to 10 and the minute clock 0 to 60, both inclusive, before
            // wrapping.
            state.RoundClock = 0;
            if (state.MinuteClock >= MinuteLimit)
            {
                state.MinuteClock = 0;
            }
            else
            {
                state.MinuteClock++;
            }
        }
        else
        {
            state.RoundClock++;
        }
    }

    /// <summary>
    /// What the removal scan does for an actor still standing after a victory (Game.C:15160-15167):
    /// the party sheds its combat conditions, the summoned monster dissipates, a friendly temporary
    /// ally goes, and a charmed creature is freed.
    /// </summary>
    public void SweepAfterCombat()
    {
        var state = world.CombatState;
        // The scan covers all 320 handles, not just the 48 turn slots.
        for (int handle = 0; handle < 320; handle++)
        {
            var (kind, index) = world.Objects.Entry(handle);
            if (kind != ObjectKind.Combatant)
            {
                continue;
            }

            var conditions = Conditions(handle);
            if (handle < 4)
            {
                // Kinds 10 and 51 are dropped from every party member.
                world.Effects?.RemoveKind((short)handle, 10);
                world.Effects?.RemoveKind((short)handle, 51);
                continue;
            }

            if (handle == 4)
            {
                // Handle 4 is the summoned monster's slot; it is removed and announced without the
                // allegiance check.
                world.Removal.Remove(world.Actors.VisibleIndex(handle), 1, 0u);
                world.Notice(OriginalText.Get(OriginalMessage.MonsterDissipates));
                continue;
            }

            var source = state.Word(index, CombatRecords.CharacterIndex);
            var disposition = world.Objects.Pool(ObjectKind.Character)[source * world.Objects.Layout.Stride(ObjectKind.Character) + CharacterTemporaryAlly];
            var friendly = state.Field(index, CombatRecords.Allegiance) == 1;
            // Byte 60 of the character record equal to 2 removes a friendly ally; hostile ones
            // stay.
            if (friendly && disposition == 2)
            {
                world.Removal.Remove(world.Actors.VisibleIndex(handle), 1, 0u);
                continue;
            }

            if (ActorConditions.Test(conditions, EffectKind.Charmed))
            {
                world.Effects?.RemoveKind((short)handle, 10);
            }
        }
    }

    /// <summary>
    /// Removes one recorded instance of a kind when its tick comes round (Game.C:15185-15193).
    /// </summary>
    private void RemoveOnce(int handle, byte kind)
    {
        world.CombatEffects.RemoveEffect(handle, kind);
    }
}
