namespace DarkSun.Core.World.Combat;

/// <summary>
/// The presentation surface a resolved attack drives: the swing notification.
/// </summary>
public interface IAttackPresentation
{
    void Swing(int attacker, int target, int direction, int distance, int itemId);
}

/// <summary>
/// Cast dispatch: runs the cast the targeting descriptor selected.
/// </summary>
public interface ICastService
{
    bool Cast(Targeting.TargetingSession descriptor);
}

/// <summary>
/// The effect-system gates entry calls: ApplyHit may alter a resolved strike's
/// damage; CastPower may fully handle a cast.
/// </summary>
public interface ICombatEffects
{
    /// <summary>
    /// hit is passed read-only through in; any change the effect system makes to the strike reaches
    /// the caller only through the ref damage.
    /// </summary>
    bool ApplyHit(in HitInfo hit, ref int damage);

    bool CastPower(in CastRequest request);

    // The effect table's primitives for the cast path that touches effect
    // state directly.
    void RemoveEffect(int actor, int kind);
    void Heal(int actor, int amount);
    int EffectStrength(int actor, int kind);
    int PowerKind(int power);
}

/// <summary>
/// Power targeting legality for a caster's chosen points.
/// </summary>
public interface IPowerGeometry
{
    /// <summary>
    /// All four points are passed by ref, so the check may move them; read x, y, secondX and
    /// secondY after the call rather than the values passed in.
    /// </summary>
    int Legality(int caster, int power, ref int x, ref int y, ref int secondX, ref int secondY);
}

/// <summary>
/// Object activation against the target window: examine and use-with.
/// </summary>
public interface IObjectActions
{
    bool UseWithPending { get; }

    bool Examine(int actor, int target, int screenX, int screenY);
    bool ActAt(int actor, int screenX, int screenY, int pixelX, int pixelY);
}

/// <summary>
/// The AI management surface: holds, per-actor modes, attack resolution and
/// ammunition, the item damage-size modifiers and power use.
/// </summary>
public interface IAiLinks
{
    int AiMode(int actor);
    int Resolve(int attacker, int target, byte[] list, int distance);
    int AmmoLeft(byte[] list, int item, int itemType, bool use);
    int DamageBonus(int actor);
    int SizeModifier(int item, int itemType);
    int SkillLevel(int actor, int skill);
    int CasterLevel(int actor);
    void EndTurn(int actor);
    void Hold(int actor, int mode);

    /// <summary>
    /// Carries the target both as an actor and as pixel and tile positions.
    /// </summary>
    void CastPower(int caster, int target, int power, int level, int pixelX, int pixelY, int tileX, int tileY);

    void BeginTurn(int actor);

    /// <summary>
    /// Results go into storage the caller supplies, so the caller chooses the span's size.
    /// </summary>
    int UsablePowers(int actor, System.Span<short> into, int kinds, int group);

    int PowerUses(int actor, int power);
    void SpendPowerUse(int actor, int power);

    int PowerRange(int actor, int power);

    System.Collections.Generic.IReadOnlyList<int> AreaTargets(int actor, int power, int pixelX, int pixelY, int mask);

    bool InnateAvailable(int actor, int power);
}
