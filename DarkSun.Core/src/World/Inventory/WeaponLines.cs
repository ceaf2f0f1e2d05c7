using DarkSun.Core.World.Combat;

namespace DarkSun.Core.World.Inventory;

/// <summary>
/// Steps the info bar's weapon lines through an <see cref="AttackList"/>
/// (<c>FUN_3594_549d</c>): each line resumes the scan one item past where the
/// previous frame left the matching item.
/// </summary>
public static class WeaponLines
{
    /// <summary>The attack there is no more weapons.</summary>
    public const int None = -1;

    /// <summary>
    /// These are the kind codes passed to NextWeapon.
    /// </summary>
    private const int Ranged = 2;

    private const int Melee = 1;

    /// <summary>
    /// Line values 0 and 1 always rescan from before the first attack. Other line values resume
    /// after the previous attack, and None stays None.
    /// </summary>
    private const int Start = -2;

    /// <summary>Steps one of the two weapon lines.</summary>
    /// <param name="list">The four ready attacks.</param>
    /// <param name="records">The combat records.</param>
    /// <param name="line">0 for the missile line, otherwise the melee line.</param>
    /// <param name="previous">The attack the line held last frame, or <see cref="None"/>.</param>
    /// <returns>The next attack of that kind, or <see cref="None"/>.</returns>
    public static int Next(AttackList list, CombatRecords records, int line, int previous) =>
        line == 0
            ? list.NextWeapon(records, Start, Ranged, out _)
            : line == 1
                ? list.NextWeapon(records, Start, Melee, out _)
                : previous == None ? previous : list.NextWeapon(records, previous, Melee, out _);
}
