using DarkSun.Core.Objects;
using DarkSun.Core.Scripting;
using DarkSun.Core.Text;
using DarkSun.Core.World;
using DarkSun.Core.World.Combat;

namespace DarkSun.Core.World.Resting;

/// <summary>
/// The rest implemented by FUN_1ae8_1081.
///
/// Resting is refused in combat. Otherwise each party member's cache slot
/// is rebuilt, the members with the highest first-healer and second-healer
/// scores cast their spells on everyone, and the clock passes the hours
/// before the due events are dispatched.
///
/// A revive flag brings back every member not gone for good with at least
/// one hit point; standing members get back their hit points and condition
/// from their character record, and poisoned members take lethal damage.
/// </summary>
public sealed class Rest
{
    private readonly record struct Healers(int FirstScore, int FirstActor, int SecondScore, int SecondActor);

    /// <summary>
    /// Values of combatant byte 28.
    /// </summary>
    const int StatusOk = 1, StatusOutCold = 3, StatusStunned = 2, StatusGone = 8;
    const int LethalDamage = 1000;

    private static string RefusalText => OriginalText.Get(OriginalMessage.RestRefusal);
    private static string RestingText => OriginalText.Get(OriginalMessage.PartyRests);

    const int FirstSkill = 11;
    const int HighSpell = 118;

    /// <summary>The spells each healer casts at a score of five and up.</summary>
    private static readonly int[] StrongSpells = [96, 103, 105];

    public GameWorld World { get; }
    public RestCache Cache { get; }

    public Rest(GameWorld world)
    {
        World = world ?? throw new ArgumentNullException(nameof(world));
        Cache = new RestCache(world);
    }

    public void Run(short revive, short hours)
    {
        // The refusal comes before any state changes.
        if (World.Registers.InCombat) { World.Notice(RefusalText); return; }
        if (World.SceneMode == 1) World.Notice(RestingText);

        // The healers are chosen over the whole party before anyone recovers, so every member
        // receives the same healers' spells.
        var healers = RebuildAndFindHealers(revive);
        // 9999 both starts the party walk and marks its end.
        for (int actor = World.NextPartyMember(9999);
            actor != 9999;
            actor = World.NextPartyMember(actor))
            Recover(actor, revive, healers);

        World.Flow.End.ForgetPowers();
        // Hours are turned into minutes in a short. Past 546 hours (546 × 60 = 32760) the value
        // wraps.
        World.Time.Advance((short)(hours * 60));
        // Dispatching after the clock moves fires the events that fell due during the rest.
        World.Time.Dispatch();
    }

    /// <summary>
    /// Rebuilds each member's cache slot, stands up stunned and out-cold
    /// members (every member when reviving), and records the standing
    /// members with the highest first and second healer scores.
    /// </summary>
    private Healers RebuildAndFindHealers(short revive)
    {
        // Scores start at 0, so actor 0 stays recorded when nobody scores. Casting needs a score
        // of at least 5, so that default is never used.
        int bestFirst = 0, actorFirst = 0;
        int bestSecond = 0, actorSecond = 0;
        for (int actor = World.NextPartyMember(9999);
            actor != 9999;
            actor = World.NextPartyMember(actor))
        {
            Cache.Rebuild(actor);
            var combatant = Direct(actor);
            // With revive 1, every member's status is forced to 1 here.
            if (revive == 1 || combatant[28] == StatusStunned || combatant[28] == StatusOutCold)
                combatant[28] = StatusOk;
            if (combatant[28] != StatusOk) continue;

            int score = World.Powers.StatMaxFirst((short)actor);
            // The strict compare keeps the earliest member when scores tie.
            if (score > bestFirst) { bestFirst = score; actorFirst = actor; }
            int low = World.Powers.StatMaxLow((short)actor);
            if (low > bestSecond) { bestSecond = low; actorSecond = actor; }
            CombatStats.ClassLevel(World.Objects, actor, FirstSkill);
        }
        return new Healers(bestFirst, actorFirst, bestSecond, actorSecond);
    }

    /// <summary>
    /// Per-actor recovery: exactly the order in FUN_1ae8_1081 — first
    /// healer, second healer, high spell 118 at second priority 7 and up,
    /// then the revive, the removal of conditions 35 and 1, the hit
    /// point and condition restore, and the poison kill at 1000 damage.
    /// </summary>
    private void Recover(int actor, short revive, Healers healers)
    {
        var (firstScore, firstActor, secondScore, secondActor) = healers;
        var conditions = World.ConditionsOf(actor);
        // Each healer casts the three spells on this member. One actor can hold both roles and
        // cast twice.
        if (firstScore >= 5) CastAll(actor, firstActor, firstScore, StrongSpells);
        if (secondScore >= 5) CastAll(actor, secondActor, secondScore, StrongSpells);
        if (secondScore >= 7) World.Powers.RestScript(HighSpell, (short)actor, (short)secondActor, (byte)secondScore);

        var effects = World.Effects ?? throw new ScriptUnsupportedException("The actors' effects are not held by this world.");
        var combatant = Direct(actor);
        // A revive removes condition 35, forces status 1, and raises hit point word 0 to at least
        // 1.
        if (revive == 1 && combatant[28] != StatusGone)
        {
            effects.RemoveKind((short)actor, 35);
            combatant = Direct(actor);
            combatant[28] = StatusOk;
            if (CombatRecords.Word(combatant, 0) < 1)
                CombatRecords.SetWord(combatant, 0, 1);
        }
        effects.RemoveKind((short)actor, 1);
        combatant = Direct(actor);
        if (combatant[28] == StatusOk)
        {
            var records = World.CombatRecords;
            var direct = records.CombatantOf(actor);
            var character = records.Character(records.CharacterOfCombatant(World.Objects.Entry(actor).Item2));
            // Word 0 is restored from character word 8, and word 2 from character word 12.
            CombatRecords.SetWord(direct, 0,
                CombatRecords.Word(character, 8));
            CombatRecords.SetWord(direct, 2,
                CombatRecords.Word(character, 12));
            sbyte head = (sbyte)character[27];
            combatant = Direct(actor);
            sbyte tail = (sbyte)combatant[34];
            // A diseased member's byte 34 only moves down to the character's byte 27. Head 5 with
            // tail 8 sets 5, while head 9 with tail 8 keeps 8. Members who are not diseased always
            // take head.
            if (head < tail || !ActorConditions.Test(conditions, EffectKind.Diseased)) combatant[34] = (byte)head;
        }
        // Poison is tested after the restore, so a poisoned member still takes the 1000 damage.
        if (ActorConditions.Test(conditions, EffectKind.Poisoned))
            World.Attacks.ApplyDamage(actor, LethalDamage);
    }

    /// <summary>
    /// The same priority-derived ability is passed beside each targeted
    /// selector.
    /// </summary>
    private void CastAll(int target, int caster, int ability, int[] spells)
    {
        foreach (int spell in spells)
            World.Powers.RestScript((short)spell, (short)target, (short)caster, (byte)ability);
    }

    /// <summary>Direct combatant bytes that rewrite in place.</summary>
    private Span<byte> Direct(int actor)
    {
        var store = World.Objects;
        var pool = store.Pool(ObjectKind.Combatant)
            ?? throw new ScriptUnsupportedException("The Combatant pool is not loaded.");
        int stride = store.Layout.Stride(ObjectKind.Combatant);
        // The in-place record is used only when the actor's whole record lies inside the loaded
        // pool. The unsigned cast makes a negative product fail the test.
        return (uint)((actor + 1) * stride) <= (uint)pool.Length ? World.CombatRecords.Combatant(actor) : World.CombatRecords.CombatantOf(actor);
    }
}
