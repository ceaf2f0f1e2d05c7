/*
 * Adapts the combat AI's IAiLinks calls onto the GameWorld passed to the constructor, forwarding
 * each one to a single subsystem such as flow, attacks, powers, targeting or the AI spell book.
 * The class keeps no state besides that world reference.
 */
using DarkSun.Core.Objects;
using DarkSun.Core.Scripting;
using DarkSun.Core.World.Powers;

namespace DarkSun.Core.World.Combat;

/// <summary>The combat AI bound to the adventure, every link lives where the engine has its code.</summary>
public sealed class AiLinks : IAiLinks
{
    GameWorld gw;
    public AiLinks(GameWorld world) => gw = world;

    public int AiMode(int actor) => gw.Flow.Conditions.AiMode(actor);
    /// <summary>
    /// The raw attack list bytes are wrapped in an AttackList before being handed to the attack
    /// resolver.
    /// </summary>
    public int Resolve(int attacker, int target, byte[] list, int distance) => gw.Attacks.Resolve(attacker, target, new DarkSun.Core.World.Combat.AttackList(list), distance);
    /// <summary>
    /// The use flag is passed through unchanged to AttackList.Ammunition, along with the world.
    /// </summary>
    public int AmmoLeft(byte[] list, int item, int itemType, bool use) => new AttackList(list).Ammunition(gw, item, itemType, use);
    public int DamageBonus(int actor) => CombatStats.StrengthDamage(gw.Objects, actor);
    public int SizeModifier(int item, int itemType) => CombatStats.DamageSizeModifier(gw.Objects, item, itemType);
    public int SkillLevel(int actor, int skill) => CombatStats.ClassLevel(gw.Objects, actor, skill);
    public int CasterLevel(int actor) => CombatStats.HighestLevel(gw.Objects, actor);
    /// <summary>
    /// Ends the turn by granting the actor zero actions in the combat state.
    /// </summary>
    public void EndTurn(int actor) => gw.CombatState.GrantActions(actor, 0);
    public void Hold(int actor, int mode) => gw.Flow.Order.Delay(actor, mode);
    public void BeginTurn(int actor) => gw.Flow.BeginTurn(actor);
    /// <summary>
    /// The cast level is narrowed to a byte, so only its low 8 bits survive (256 becomes 0). Each
    /// cast gets a fresh RepeatCounter, and Auxiliary and Display keep their defaults of 0 and 1.
    /// </summary>
    public void CastPower(int caster, int target, int power, int level, int pixelX, int pixelY, int tileX, int tileY)
    { var engine = gw.Powers; var request = new CastRequest(caster, target, power, (byte)level, pixelX, pixelY, tileX, tileY, new RepeatCounter()); engine.Cast(request); }
    public int UsablePowers(int actor, Span<short> into, int kinds, int group) => gw.CombatAi.Book.Usable(actor, into, kinds, group);
    public int PowerUses(int actor, int power) => gw.CombatAi.Book.Uses(actor, power);
    public void SpendPowerUse(int actor, int power) => gw.CombatAi.Book.Spend(actor, power);
    public int PowerRange(int actor, int power) => gw.Targeting.RangeOf(actor, power);
    /// <summary>
    /// Actor, power and pixel coordinates are narrowed to short and the mask to byte, so values
    /// outside those ranges wrap.
    /// </summary>
    public IReadOnlyList<int> AreaTargets(int actor, int power, int pixelX, int pixelY, int mask) => gw.Powers.TargetList((short)actor, (short)power, (short)pixelX, (short)pixelY, (byte)mask, false);
    public bool InnateAvailable(int actor, int power) => gw.Rules.Trait(actor, power);
    /// <summary>
    /// Builds the exception without throwing it; the caller decides whether to throw.
    /// </summary>
    static ScriptUnsupportedException Missing(string what) => new("The combat AI needs " + what + ", which is not ported in this build.");
}
