using DarkSun.Core.World.Combat;
using DarkSun.Core.World.Time;

namespace DarkSun.Core.World.Powers;

/// <summary>
/// The effect kernel's services, resolving every answer by querying the
/// world at the moment of use.
/// </summary>
public sealed class EffectServices : IEffectServices
{
    /// <summary>
    /// A charm with this source has no charmer to copy a side from.
    /// </summary>
    private const int NoSource = -1;

    /// <summary>
    /// Every renewal is applied again for this fixed duration.
    /// </summary>
    private const int RenewDuration = 600;

    /// <summary>
    /// The largest 16-bit count, asked for so that every matching item is given.
    /// </summary>
    private const int AnyItemCount = 32767;

    /// <summary>
    /// 0x60, the same two bits BeforeRemove clears and sets again.
    /// </summary>
    private const byte ConditionFlags = 96;

    public EffectServices(GameWorld world)
    {
        World = world ?? throw new ArgumentNullException(nameof(world));
    }

    public GameWorld World { get; }

    public int Clock => World.Time.Clock;

    public sbyte ClockDivisor => World.Time.Divisor;

    public void ScheduleExpiry(int due, short owner, byte serial)
        => World.Time.ScheduleExpiry(due, owner, serial);

    public void CancelExpiry(short owner, byte serial)
        => World.Time.CancelExpiry(owner, serial);

    public void RewriteTimedOwners(short oldHandle, short newHandle)
        => World.Time.RewriteOwners(oldHandle, newHandle);

    private ActorEffects Effects
        => World.Effects
            ?? throw new Scripting.ScriptUnsupportedException(
                "The world holds no effects.");

    /// <summary>
    /// Returns false to refuse the arrival. The steps taken before a refusal still stand.
    /// </summary>
    public bool Accepts(short actor, short source, sbyte kind)
    {
        ActorEffects effects = Effects;
        ActorConditions conditions = effects.Conditions(actor);

        switch (kind)
        {
            case 7:
                // These pairs exclude one another; the arrival of either
                // takes the other off.
                if (CancelsExisting(effects, conditions, actor, 12))
                {
                    // The arrival is spent removing the other effect and is itself refused. It
                    // lands only when the other is absent.
                    return false;
                }

                break;
            case 12:
                if (CancelsExisting(effects, conditions, actor, 7))
                {
                    return false;
                }

                break;
            case 22:
                if (CancelsExisting(effects, conditions, actor, 47))
                {
                    return false;
                }

                break;
            case 47:
                if (CancelsExisting(effects, conditions, actor, 22))
                {
                    return false;
                }

                break;
            case 17:
                // A second kind 17 removes the one present and is refused, so the two cancel out
                // rather than stack.
                if (CancelsExisting(effects, conditions, actor, 17))
                {
                    return false;
                }

                break;
            case 9:
                // An actor of race 9 never takes kind 9.
                if (World.Rules.IsRace(actor, 9))
                {
                    return false;
                }

                if (CancelsExisting(effects, conditions, actor, 9))
                {
                    return false;
                }

                break;
            case 10:
                // Charm is never refused here. It removes any earlier charm itself and changes the
                // actor's side.
                TakeCharm(actor, source, kind);
                break;
            case 51:
                if (conditions.Has((EffectKind)21) || World.Rules.Trait(actor, 9))
                {
                    return false;
                }

                break;
            case 33:
                if (Combatant(actor) is { } waitingCombatant)
                {
                    // Clears only bit 1 of the action word. Kind 34 below clears the whole word.
                    World.CombatState.ActionWords[waitingCombatant] &= 0xFFFD;
                    World.CombatState.Waiting[waitingCombatant] = 0;
                }

                break;
            case 34:
                if (Combatant(actor) is { } combatant)
                {
                    World.CombatState.ActionWords[combatant] = 0;
                    World.CombatState.Waiting[combatant] = 0;
                }

                break;
        }

        // Every arriving charm, fear, berserk and confusion writes the
        // status flag.
        if (kind is 3 or 10 or 11 or 17)
        {
            World.CombatRecords.CombatantOf(actor)[33] |= ConditionFlags;
        }

        // Refused when either resistance bit is set.
        if ((kind == 34 && !conditions.Has((EffectKind)35)) || kind == 47)
        {
            // These checks run after the switch, so a refused kind 34 has already cleared its
            // combatant's action word.
            if ((conditions[3] & 32) != 0
                || (conditions[2] & 32) != 0)
            {
                return false;
            }
        }

        if (kind is 34 or 51)
        {
            int combatant = World.Objects.Entry(actor).Index;
            // The unsigned cast rejects negative slots and slots from 42 upward in one test.
            if ((uint)combatant < 42)
            {
                World.CombatState.ActionWords[combatant] &= 0xFFFE;
            }
        }

        // An arriving effect takes its own earlier instance off first.
        if (conditions.Has(kind))
        {
            effects.RemoveKind(actor, (byte)kind);
        }

        return true;
    }

    /// <summary>
    /// Cancels the earlier effect a contradicting arrival removes, and
    /// reports whether there was one to cancel.
    /// </summary>
    private static bool CancelsExisting(
        ActorEffects effects, ActorConditions conditions, short actor, int kind)
    {
        if (!conditions.Has(kind))
        {
            return false;
        }

        effects.RemoveKind(actor, (byte)kind);
        return true;
    }

    /// <summary>
    /// Charm converts the affected person to the charmer's side.
    /// </summary>
    private void TakeCharm(short actor, short source, int effect)
    {
        CombatRecords combat = World.CombatRecords;

        // Actors 0 to 3 are the party.
        if (actor < 4)
        {
            // Only a party member's name is announced.
            Span<byte> record = combat.CombatantOf(actor);
            // The name holds up to 16 bytes and ends at the first zero. With no zero, all 16 bytes
            // are used.
            Span<byte> nameBytes = record.Slice(40, 16);
            int end = nameBytes.IndexOf((byte)0);
            World.Notice(
                System.Text.Encoding.Latin1.GetString(
                    end < 0 ? nameBytes : nameBytes[..end])
                + " is charmed");
        }

        // The earlier charm is removed before the side byte is overwritten.
        Effects.RemoveKind(actor, (byte)effect);

        // The new side is the charmer's. A charm with no source confers on
        // the first side.
        combat.CombatantOf(actor)[29] = source == NoSource
            ? (byte)1
            : combat.CombatantOf(source)[29];

        // No target stays planned for a newly converted character.
        int combatant = World.Objects.Entry(actor).Index;
        if ((uint)combatant < 42)
        {
            World.CombatState.PlannedTarget[combatant] = -1;
        }
    }

    /// <summary>
    /// The combat state slot a combatant actor keeps its words and waits
    /// in, or none for anyone else.
    /// </summary>
    private int? Combatant(int actor)
        => ActorFootprint.Character(World.Objects, actor) is null
            ? null
            : World.Objects.Entry(actor).Index;

    /// <summary>
    /// Does nothing unless the actor holds the kind. It runs while the kind is still present.
    /// </summary>
    public void BeforeRemove(short actor, short kind)
    {
        ActorConditions conditions = Effects.Conditions(actor);
        if (!conditions.Has(kind))
        {
            return;
        }

        switch (kind)
        {
            case 10:
                // The actor returns to its own side.
                CombatRecords combat2 = World.CombatRecords;
                // Byte 0x1d is byte 29, the side TakeCharm overwrote. It is restored from the
                // character record.
                combat2.CombatantOf(actor)[0x1d]
                    = combat2.CharacterOf(actor)[0x3c];
                break;
            case 65:
                ReleaseChain(actor);
                break;
            case 69:
                Renew(actor, kind);
                break;
            case 70:
                GiveAway(AnyItemCount, -30025, actor, 9999);
                break;
            case 71:
                GiveAway(AnyItemCount, -30026, actor, 9999);
                break;
            case 72:
                GiveAway(AnyItemCount, -30024, actor, 9999);
                break;
        }

        // Only party members have the status flag recomputed, though Accepts sets it for any
        // actor.
        if (actor >= 4 || kind is not (3 or 10 or 11 or 17))
        {
            return;
        }

        // The status flag is cleared, then set again while another of these
        // conditions remains.
        if (ActorConditions.Test(conditions, EffectKind.Afraid)
            || ActorConditions.Test(conditions, EffectKind.Charmed)
            || ActorConditions.Test(conditions, EffectKind.Berserk)
            || ActorConditions.Test(conditions, EffectKind.Confused))
        {
            ref byte flags = ref World.CombatRecords.CombatantOf(actor)[33];
            flags = (byte)(flags & ~0x60);

            // The kind being removed still shows in the conditions, so it is excluded here.
            // Removing the last of the four leaves the flag cleared.
            if ((ActorConditions.Test(conditions, EffectKind.Afraid) && kind != 17)
                || (ActorConditions.Test(conditions, EffectKind.Charmed) && kind != 10)
                || (ActorConditions.Test(conditions, EffectKind.Berserk) && kind != 3)
                || (ActorConditions.Test(conditions, EffectKind.Confused) && kind != 11))
            {
                flags |= ConditionFlags;
            }
        }
    }

    /// <summary>
    /// Releases the effect this one is held as a chain for, when that one
    /// is still alive.
    /// </summary>
    private void ReleaseChain(short actor)
    {
        EffectTable table = Effects.Table;
        int alive = -1;

        // Stops at the first kind 64 held for this actor. Any later one is left alone.
        for (int i = 0; i < table.Count && alive == -1; i++)
        {
            if (table.Kind(i) == 64
                && table.Source(i) == actor)
            {
                alive = i;
            }
        }

        if (alive != -1)
        {
            Effects.RemoveSerial(table.Owner(alive), table.Serial(alive));
        }
    }

    /// <summary>
    /// Counts the effect's renewals down and applies it again while any
    /// are left.
    /// </summary>
    private void Renew(short actor, short kind)
    {
        EffectTable table = Effects.Table;
        Span<byte> record = stackalloc byte[10];

        // The entry of the effect being removed: the one of this kind held by this actor.
        int entry = table.FindKind(actor, (byte)kind);
        if (entry == table.Count)
        {
            return;
        }

        table.Record(entry).CopyTo(record);

        // Read signed, so a zero count or a byte of 0x80 or above ends the renewals.
        sbyte count = (sbyte)record[9];
        if (count <= 0)
        {
            return;
        }

        record[9] = (byte)(count - 1);

        // Read before the record is stored back.
        short source = table.Source(entry);
        short amount = table.Parameter(entry);
        table.Store(entry, record);

        Effects.ApplyChecked(actor, source, amount, 69, RenewDuration, (byte)count);
    }

    /// <summary>
    /// Takes items from the giver, first through the party's guest when
    /// the giver is one of the party.
    /// </summary>
    internal int GiveAway(int count, int item, int giver, int receiver)
    {
        // For a party member, the guest gives first and the giver makes up the rest. Asked for 5
        // when the guest gives 2, the giver is asked for 3.
        int fromGuest = 0;
        if (giver < 4)
        {
            fromGuest = World.Give(
                count, item, receiver, World.Objects.Party.GuestHandle);
        }

        // When the guest covered the whole count, the giver is not asked.
        int direct = count - fromGuest > 0
            ? World.Give(count - fromGuest, item, receiver, giver)
            : 0;

        // The total wraps at 16 bits.
        return unchecked((short)(direct + fromGuest));
    }

    public void Recalculate(short actor)
        => AttributeRecalculation.Run(World, actor);

    public void Heal(short actor, short amount)
    {
        // Clamped to what the character is missing — healing never
        // overshoots maximum hit.
        CombatRecords combat = World.CombatRecords;
        Span<byte> current = combat.CombatantOf(actor);
        // Maximum minus current. Max 30 and current 22 with an amount of 10 restore 8. A current
        // above the maximum gives a negative value, and nothing is restored.
        short missing = unchecked((short)(
            CombatRecords.Word(combat.CharacterOf(actor), 8)
            - CombatRecords.Word(current, 0)));

        short restored = missing > amount ? amount : missing;

        if (restored > 0)
        {
            CombatRecords.SetWord(
                current,
                0,
                CombatRecords.Word(current, 0) + restored);
        }

        // Runs even when nothing was healed.
        RestoreStatus(actor);
    }

    public void RestoreStatus(short actor)
    {
        // Statuses 2 and 3 return to 1.
        Span<byte> combatant = World.CombatRecords.CombatantOf(actor);
        byte status = combatant[28];
        if (status is 2 or 3)
        {
            combatant[28] = 1;
        }
    }
}
