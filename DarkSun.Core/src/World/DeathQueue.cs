using DarkSun.Core.Objects;
using DarkSun.Core.World.Combat;

namespace DarkSun.Core.World;

/// <summary>
/// The actors killed since the last flush, kept in <see cref="CombatState.DeathQueue"/> and
/// <see cref="CombatState.DeathCount"/>. A flush awards each killed foe's experience once and takes
/// it out of the world; a party member keeps its row and body for a raise.
/// </summary>
public sealed class DeathQueue(GameWorld world)
{
    /// <summary>Queues a killed actor once; a full queue drops the extra.</summary>
    public void Queue(int handle)
    {
        var state = world.CombatState;
        if (Array.IndexOf(state.DeathQueue, (short)handle, 0, state.DeathCount) >= 0 || state.DeathCount >= state.DeathQueue.Length)
        {
            return;
        }

        state.DeathQueue[state.DeathCount++] = (short)handle;
    }

    /// <summary>Settles every queued death, then empties the queue.</summary>
    public void Flush()
    {
        var state = world.CombatState;
        for (int i = 0; i < state.DeathCount; i++)
        {
            int handle = state.DeathQueue[i];
            var (kind, index) = world.Objects.Entry(handle);
            if (kind != ObjectKind.Combatant || world.CombatRecords.Combatant(index)[CombatRecords.Allegiance] == CombatRecords.PartyAllegiance)
            {
                continue;
            }

            AwardExperience(index);
            if ((uint)handle < ActorTable.Capacity)
            {
                world.Removal.Remove(world.Actors.VisibleIndex(handle), 1, ActorRemoval.RepaintFlags);
            }
        }

        state.DeathCount = 0;
    }

    /// <summary>
    /// Shares the experience value of a killed combatant (character word 4) among the standing
    /// party members.
    /// </summary>
    public void AwardExperience(int combatIndex)
    {
        var records = world.CombatRecords;
        int value = CombatRecords.Word(records.Character(records.CharacterOfCombatant(combatIndex)), CombatRecords.ExperienceValue);
        int standing = 0;
        for (int member = world.NextPartyMember(ObjectStore.NoObject); member != ObjectStore.NoObject; member = world.NextPartyMember(member))
        {
            if (records.CombatantOf(member)[CombatRecords.Status] == 1) standing++;
        }

        if (value <= 0 || standing == 0)
        {
            return;
        }

        for (int member = world.NextPartyMember(ObjectStore.NoObject); member != ObjectStore.NoObject; member = world.NextPartyMember(member))
        {
            if (records.CombatantOf(member)[CombatRecords.Status] == 1) world.AwardExperience(member, value / standing);
        }
    }
}
