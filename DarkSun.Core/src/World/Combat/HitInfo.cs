namespace DarkSun.Core.World.Combat;

/// <summary>The arguments of one hit, recorded for the field effect of a miss (Reference.md section 3.6).</summary>
public readonly record struct HitInfo(int Target, int Attacker, int Power, int Flags, int DoubledDamage,
    bool Ranged, int FlankBits, int Distance, int Swing, int AttackerLevel, int AttackerAllegiance);
