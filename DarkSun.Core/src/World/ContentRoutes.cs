/*
 * Declares content roles and the numbered effect kinds.
 */
namespace DarkSun.Core.World;

/// <summary>
/// Uses the same numbers 1 to 4 as RdffOperation's Root, Child, Reference and Chain.
/// </summary>
public enum ContentRole : byte { Root = 1, Held = 2, Referenced = 3, Next = 4 }

/// <summary>
/// Numbers are sparse and not in order: ProtEvil10 (39) is listed after ProtLightning (41), and 5,
/// 6, 9 and 15 have no name.
/// </summary>
public enum EffectKind : byte
{
    Acid=1, ImprovedAC=2, Berserk=3, Biofeedback=4, Blessed=7, Blind=8,
    Charmed=10, Confused=11, Cursed=12, Diseased=13, DetectTraps=14,
    Enlarged=16, Afraid=17, CloakOfFear=18, Feeblemind=19, FireShield=20,
    FreeAction=21, Hasted=22, Invisible=23, InvisToUndead=24, MirrorImages=25,
    ProtParalysis=29, SynapticStatic=30, LowResistance=31, MindBar=32,
    CantAttack=33, Paralyzed=34, Poisoned=35, ProtCold=36, ProtEnergy=37,
    ProtFire=40, ProtLightning=41, ProtEvil10=39, GazeReflection=43,
    SpellTurning=44, Slowed=47, Stoneskin=48, NoSpellUse=50, Stuck=51,
    Ironskin=53, SpiritArmor=56, Barkskin=57, Displacement=58,
    FleshArmor=59, MagicalVestments=60, AnimalAffinity=61, BodyWeaponry=62,
    StrengthEnhanced=63, StrengthBorrowed=64, StrengthLent=65,
    AdrenalinControl=66, Strength=67, Weakened=68, ExtraHitpoints=69, Prayer=73,
}
