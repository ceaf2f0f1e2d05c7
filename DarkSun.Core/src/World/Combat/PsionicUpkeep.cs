using System;

namespace DarkSun.Core.World.Combat;

// Psionic upkeep for the party's members: each prepared power whose bearer is present, not down and able
// to pay is cast again and its cost taken from the bearer's pool; a prepared power that cannot be kept is
// forgotten. Hold Person is cast at the owner of the first held effect whose source is the bearer.
public sealed class PsionicUpkeep
{
    const int Powers = 34;                 // the psionic power count: prepared bits and costs

    const int PreparedBit = 1;             // the flag byte's prepared bit, read after a shift by one
    const int FirstPsionicDescriptor = 138;  // the cast's power number is the psionic power plus this base

    const int HoldPower = 19;              // the one maintained power cast at an effect's owner

    const int PsionicDiscipline = 12;      // the class whose level the cast uses

    const int DownStatus = 3;              // the bearer status from which kept powers lapse

    public PsionicUpkeep(GameWorld world)
    {
        _world = world;
    }

    // When set, replaces the direct cast.
    public Action<int, int, int, byte>? CastOverride { get; set; }

    public void Run(int handle)
    {
        if (handle >= 4) return;                       // only party members keep psionics

        for (int power = 0; power < Powers; power++)
        {
            // Checked for every power, not once, since each cast takes its cost from the same
            // pool, so later powers see what earlier ones left.
            if (_world.Objects.Entry(handle).Kind == 0 || (sbyte)Record(handle)[28] >= DownStatus || !CanPay(handle, power))
            {
                // Only a power with the prepared flag, bit 1, is forgotten.
                if ((Flags(handle, power) >> 1 & PreparedBit) != 0) _world.Flow.End.ForgetPower(handle, power);
                continue;
            }

            int owner = handle;
            if (power == HoldPower)
            {
                var effects = _world.Effects;

                // Stops at the first matching row whose owner differs from the bearer; with none,
                // the bearer is its own target.
                for (int row = 0; effects != null && row < effects.Table.Count && owner == handle; row++)
                    if (effects.Table.Kind(row) == (byte)EffectKind.Paralyzed && effects.Table.Source(row) == handle)
                        owner = effects.Table.Owner(row);
            }

            int level = CombatStats.ClassLevel(_world.Objects, handle, PsionicDiscipline);

            // The cast number is power + 138: Hold Person, power 19, is cast as 157.
            if (CastOverride is { } hook) hook(handle, owner, power + FirstPsionicDescriptor, (byte)level);
            else _world.Powers.DirectCast(handle, owner, power + FirstPsionicDescriptor, (byte)level, 0, 0, 0, 0, null, 1);

            // The cost is charged after the cast, whether the hook or the direct cast ran.
            var combatant = _world.CombatRecords.CombatantOf(handle);
            CombatRecords.SetWord(combatant, 2, CombatRecords.Word(combatant, 2) - _world.CombatAi.Tables.UpkeepCost(power));
        }
    }

    // Only a prepared power of a party member whose word-2 pool covers its cost is kept.
    bool CanPay(int handle, int power)
    {
        // A cost equal to the pool is still paid: pool 5 and cost 5 keep the power and leave 0.
        return handle < 4 && (Flags(handle, power) >> 1 & PreparedBit) != 0
            && !(_world.CombatAi.Tables.UpkeepCost(power) > CombatRecords.Word(_world.CombatRecords.CombatantOf(handle), 2));
    }

    byte Flags(int handle, int power)
    {
        return _world.CombatState.PowerFlags[handle * Powers + power];
    }

    Span<byte> Record(int handle)
    {
        return _world.CombatRecords.Combatant(handle);
    }

    readonly GameWorld _world;
}
