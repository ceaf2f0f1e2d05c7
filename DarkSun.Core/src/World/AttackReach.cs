using DarkSun.Core.World.Combat;

namespace DarkSun.Core.World;

/// <summary>
/// Decides whether the first weapon in a combatant's attack list reaches a
/// given distance, has ammunition left and can still be used this round.
/// </summary>
public sealed class AttackReach(GameWorld world)
{
    private const int FromTheStart = -2;
    private const int MinimumAmmunition = 0;

    private readonly GameWorld world = world;

    /// <summary>
    /// Builds the attack list for the combatant record and checks it against
    /// the distance.
    /// </summary>
    public int Reaches(int combatRecord, int distance)
    {
        short reference = CombatRecords.Word(world.CombatRecords.Combatant(combatRecord), 4);
        AttackList list = new();
        list.Collect(world, reference);
        return Reaches(list, reference, distance);
    }

    public int Reaches(AttackList list, int reference, int distance)
    {
        ArgumentNullException.ThrowIfNull(list);

        CombatRecords records = world.CombatRecords;
        // Starting from FromTheStart searches the whole list. A result of -1 means no weapon
        // qualifies, so the combatant does not reach.
        int index = list.NextWeapon(records, FromTheStart, 2, out int _);
        if (index == -1)
        {
            return 0;
        }

        int listIndex = list.Index(index);
        ReadOnlySpan<byte> item = records.Item(listIndex);
        short template = CombatRecords.Word(item, 10);

        // The weapon is refused if it has no ammunition left, or if its signed template byte 10 is
        // below the distance. In combat it is also refused once the reference has any swings or
        // blows used this round.
        if (list.Ammunition(world, listIndex, template, use: false) <= MinimumAmmunition
            || (sbyte)records.Template(template)[10] < (short)distance
            || (world.Registers.InCombat && (Swings(reference) != 0 || Counter(reference) != 0)))
        {
            return 0;
        }

        return 1;
    }

    /// <summary>
    /// References outside 0 to 41 count as zero. The unsigned cast turns a negative reference into
    /// a large value, so it fails the bound too.
    /// </summary>
    private int Swings(int reference) =>
        (uint)reference < 42 ? world.CombatState.Swings[reference] : 0;

    private int Counter(int reference) =>
        (uint)reference < 42 ? world.CombatState.BlowsUsed[reference] : 0;
}
