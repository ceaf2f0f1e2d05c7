using DarkSun.Core.Objects;
using DarkSun.Core.World.Combat;

namespace DarkSun.Core.World;

/// <summary>
/// Takes damage off a target. A standing combatant loses hit point word 0; at 0 it is dead
/// (status 5, the status a raise needs) and is queued on <see cref="GameWorld.Deaths"/> for the
/// next flush. An item breaks when the damage reaches its template's hit points.
/// </summary>
public sealed class DamageApplier(GameWorld world)
{
    private const byte StatusDead = 5;

    /// <summary>Applies <paramref name="amount"/> to the object behind a handle; true when it did anything.</summary>
    public bool Apply(int actor, int amount)
    {
        if (amount <= 0)
        {
            return false;
        }

        var records = world.CombatRecords;
        var (kind, index) = world.Objects.Entry(actor);
        if (kind == ObjectKind.Item)
        {
            // An item with no template (9999 and above) cannot break.
            int type = CombatRecords.Word(records.Item(index), CombatRecords.ItemType);
            if ((ushort)type >= CombatRecords.End || CombatRecords.Word(records.Template(type), CombatRecords.TypeHitPoints) > amount)
            {
                return false;
            }

            world.Attacks.ResetItem(index);
            return true;
        }

        if (kind != ObjectKind.Combatant)
        {
            return false;
        }

        var combatant = records.Combatant(index);
        // Only the living take damage: 1 standing, 2 stunned, 3 out cold.
        if (combatant[CombatRecords.Status] is 0 or >= StatusDead)
        {
            return false;
        }

        int left = Math.Max(CombatRecords.Word(combatant, CombatRecords.HitPoints) - amount, 0);
        CombatRecords.SetWord(combatant, CombatRecords.HitPoints, left);
        if (left == 0)
        {
            combatant[CombatRecords.Status] = StatusDead;
            world.Deaths.Queue(actor);
        }

        return true;
    }
}
