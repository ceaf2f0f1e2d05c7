/*
 * Names the power ids the calculation operators act on, plus the result flags a power's resolution
 * reports, its targeting and use categories, and the presentation calls that show damage and
 * targets.
 */
namespace DarkSun.Core.World.Powers;

/// <summary>Power ids used by the calculation operators.</summary>
public enum PowerId : short
{
    /// <summary>
    /// The enum is short-backed, so every id must fit in 16 bits; a behaviour shared by several ids
    /// appears once per id, told apart by a numeric suffix.
    /// </summary>
    StrengthPenalty3 = 3, RemoveInvisibility = 16, FreeMovement20 = 20, StrengthBonus23 = 23,
    DispelByChance26 = 26, ChangeMovement29 = 29, ChangeMovement37 = 37, SiphonLevelDice = 39,
    SlayRace14At60 = 60, RecalculateTarget62 = 62, HealD8 = 71, ReflectedBack = 78,
    GrantItem79 = 79, TemporaryHitPointsD8 = 80, GrantItem85 = 85, GrantItem89 = 89,
    DispelByChance98 = 98, RaiseStrengthToBase = 103, FreeMovement105 = 105,
    SlayRace14At107 = 107, HealOrCurse = 108, Heal2D8Plus1 = 112, FreeMovement117 = 117,
    Heal3D8Plus3 = 127, Effect50For60 = 132, RaiseDead = 135, Damage1000 = 136,
    QueueFollowUpAndWearItem = 138, Damage10000 = 139, SiphonD6 = 146,
    TakeCondition13AndStrengthBonus = 147, StrengthBonus148 = 148, HealTwo = 151,
    RecalculateTarget153 = 153, DrainToHeal = 156, ShareStrength = 157,
    HalveToTwentyPercent = 169, StrengthPenalty172 = 172, CorrodeArmor178 = 178,
    StrengthPenalty183 = 183, CorrodeArmor186 = 186, CorrodeWeapon = 187,
    DeathCheck = 190, RemoveListedConditions = 194, FollowUpOf138 = 195,
}

/// <summary>What a power's resolution produced.</summary>
[System.Flags]
public enum PowerResult : byte
{
    /// <summary>
    /// As a flags enum, a resolution that both damaged and applied an effect reports Damage |
    /// Effect, value 3, while None (0) means neither.
    /// </summary>
    None = 0, Damage = 1, Effect = 2,
}

/// <summary>How a power picks its target.</summary>
public enum PowerTargetKind : byte
{
    /// <summary>
    /// The values skip 3 to 5, so casting those numbers gives unnamed values.
    /// </summary>
    Point = 1, TwoPoints = 2, PointBesideCaster = 6, Caster = 7,
}

/// <summary>The use category of a power.</summary>
public enum PowerUseCategory : short
{
    Attack = 0, AttackToo = 1, RangedAttack = 2, Never = 3, Casting = 4, Power = 5, Movement = 6,
}

/// <summary>The presentation a power's resolution drives.</summary>
public interface ICorePresentation
{
    void DamageShown(short damage, short target, ushort mask);
    void TargetShown(short target);
}
