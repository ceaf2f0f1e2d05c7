using DarkSun.Core.Objects;
using DarkSun.Core.World.Combat;

namespace DarkSun.Core.World.Powers;

/// <summary>Recalculation of the attributes with their effects' changes.</summary>
public static class AttributeRecalculation
{
    private const int Attributes = 6;
    private const int Cap = 25;
    /// <summary>The strength effects (63 enhanced to 68 weakened); each carries its signed change in the auxiliary byte.</summary>
    private const int FirstStrengthKind = (int)EffectKind.StrengthEnhanced, LastStrengthKind = (int)EffectKind.Weakened;

    /// <summary>
    /// Rebuilds the combatant's six ability bytes (34-39) from the character's base scores, adding
    /// the signed strength changes its effects carry (+1d6 from Strength, -2n from lending), each
    /// capped at 25. No item in the code is read as carrying an ability bonus, so none is added.
    /// </summary>
    public static void Run(GameWorld world, short actor)
    {
        if (world.Objects.Entry(actor).Kind != ObjectKind.Combatant)
        {
            return;
        }

        int strength = 0;
        if (world.Effects is { } effects)
        {
            EffectTable table = effects.Table;
            for (int index = table.LowerBound(actor); index < table.Count && table.Owner(index) == actor; index++)
            {
                if (table.Kind(index) is >= FirstStrengthKind and <= LastStrengthKind)
                {
                    strength += (sbyte)table.Auxiliary(index);
                }
            }
        }

        CombatRecords records = world.CombatRecords;
        Span<byte> combatant = records.CombatantOf(actor);
        Span<byte> character = records.CharacterOf(actor);
        for (int attribute = 0; attribute < Attributes; attribute++)
        {
            int value = (sbyte)character[CombatRecords.BaseStrength + attribute] + (attribute == 0 ? strength : 0);
            combatant[CombatRecords.Abilities + attribute] = (byte)Math.Min(value, Cap);
        }
    }
}
