namespace DarkSun.Core.World.Combat;

using DarkSun.Core.Objects;
using DarkSun.Core.World;

/// <summary>
/// Removes the action words a condition forbids, derived from the actor's
/// current conditions.
/// </summary>
public sealed class ActionPermissions
{
    GameWorld world;

    /// <summary>
    /// Creates the gate for a loaded world.
    /// </summary>
    /// <param name="world">The loaded world.</param>
    public ActionPermissions(GameWorld world) => this.world = world;

    /// <summary>
    /// Applies the condition masks to an actor's action words: a Paralyzed actor,
    /// or a Slowed one on an odd round clock, loses all its actions; otherwise
    /// Can't Attack and Afraid, No Spell Use, Afraid and Berserk, and Stuck each
    /// clear their action bits.
    /// </summary>
    /// <param name="handle">The combatant.</param>
    public void Refresh(int handle)
    {
        // Only handles 0 to 319 that are combatants are changed. Any other handle is ignored.
        if (handle is < 0 or >= 320 || world.Objects.Entry(handle).Kind != ObjectKind.Combatant)
        {
            return;
        }

        CombatState state = world.CombatState;
        int actor = world.Objects.Entry(handle).Index;
        ActorConditions conditions =
            (world.Effects ?? throw new Scripting.ScriptUnsupportedException("The actors' effects are not held by this world."))
                .Conditions((short)handle);
        // Being paralyzed, or slowed on an odd round clock, removes every action, and the return
        // skips the masks below.
        if (ActorConditions.Test(conditions, EffectKind.Paralyzed)
            || (ActorConditions.Test(conditions, EffectKind.Slowed) && (state.RoundClock & 1) != 0))
        {
            state.GrantActions(handle, 0);
            return;
        }

        // Action words are indexed by the actor's index, not by the handle.
        ushort actions = state.ActionWords[actor];
        if (ActorConditions.Test(conditions, EffectKind.CantAttack) || ActorConditions.Test(conditions, EffectKind.Afraid))
        {
            // Clears bits 1 and 5, mask 0x22.
            actions &= 0xFFDD & 0xFFFF;
        }

        if (ActorConditions.Test(conditions, EffectKind.NoSpellUse) || ActorConditions.Test(conditions, EffectKind.Afraid)
            || ActorConditions.Test(conditions, EffectKind.Berserk))
        {
            // Clears bit 2, mask 0x04. Being afraid clears this bit and the attack bits together.
            actions &= 0xFFFB & 0xFFFF;
        }

        if (ActorConditions.Test(conditions, EffectKind.Stuck) || ActorConditions.Test(conditions, EffectKind.Paralyzed))
        {
            // Clears bit 0.
            actions &= 0xFFFE & 0xFFFF;
        }

        state.ActionWords[actor] = actions;
    }
}
