namespace DarkSun.Core.World.Combat;

/// <summary>
/// Answers whether a member may put a psionic power to use, read from the per-member flag runs
/// and the combatant record Game.C keeps them in (Game.C 5552-5582, 8105-8129).
/// </summary>
public sealed class PsionicPermission(GameWorld world)
{
    /// <summary>
    /// Each member owns a run of 34 flag bytes indexed by power: actor 2, power 5 reads byte 73.
    /// </summary>
    private const int FlagsPerMember = 34;
    private const int KnownShift = 3;
    private const int PreparedBit = 1;
    private const int ActiveStatus = 1;

    public byte Flags(int actor, int power)
    {
        var offset = actor * FlagsPerMember + power;
        var flags = world.CombatState.PowerFlags;
        // An offset past the run, or a negative one, reads as no flags instead of throwing.
        return (uint)offset < (uint)flags.Length ? flags[offset] : (byte)0;
    }

    /// <summary>
    /// Actors from 4 up know every power; party members know one when any bit from 3 up is set.
    /// </summary>
    public bool Knows(int actor, int power) => actor >= 4 || Flags(actor, power) >> KnownShift != 0;

    /// <summary>
    /// True when the actor knows the power, has not already prepared it, and has enough points for
    /// its cost.
    /// </summary>
    public bool CanStart(int actor, int power)
    {
        bool prepared = false;
        if (actor < 4)
        {
            // A party member needs nonzero psionic strength and status 1 before the prepared flag
            // is even read.
            if (CharacterWord(actor, CombatRecords.BasePsionicPoints) == 0
                || CombatByte(actor, CombatRecords.Status) != ActiveStatus)
            {
                return false;
            }

            prepared = (Flags(actor, power) >> PreparedBit & 1) != 0;
        }

        // Word 2 of the combatant record must reach the power's cost; actors from 4 up skip the
        // strength, status and prepared checks.
        var pointsUsed = (ushort)CombatRecords.Word(world.CombatRecords.CombatantOf(actor), 2);
        var required = world.CombatAi.Tables.SpecialCost(power);
        return Knows(actor, power) && pointsUsed >= required && !prepared;
    }

    private byte CombatByte(int index, int offset) => world.CombatRecords.Combatant(index)[offset];

    private short CharacterWord(int index, int offset) =>
        CombatRecords.Word(world.CombatRecords.Character(index), offset);
}
