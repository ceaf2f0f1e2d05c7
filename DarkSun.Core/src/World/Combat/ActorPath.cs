/*
 * Combat enums for what a click resolved to, hold commands and combatant status.
 */
namespace DarkSun.Core.World.Combat;

public enum ClickResult
{
    Ignored, ToTile, ToCreature, Menu, Attacked, ObjectAction, Targeted,
}

public enum HoldCommand { Guard = 1, Wait = 2 }

public enum CombatStatus : byte
{
    New, Okay, Stunned, OutCold, Dying, Dead, Animated, Petrified, Gone,
}
