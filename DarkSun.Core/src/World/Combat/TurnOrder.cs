/*
 * Runs combat rounds over object handles 0 to 47, keeping its per-combatant data in CombatState
 * arrays indexed by pool index rather than by handle. Clear resets those arrays and marks the
 * first round. Each NewRound advances the clocks (skipped on the first round), rolls initiative,
 * tie-break and moves, and resets per-round action state. PickNext is then called repeatedly to
 * choose who acts, running StartOfTurn for that combatant, and Delay can lower a combatant's
 * initiative between picks. SaveOrders and RestoreOrders bracket changes to the orders of handles
 * 5 and up.
 */
using DarkSun.Core.Objects;

namespace DarkSun.Core.World.Combat;

/// <summary>
/// Decides who acts next in a combat round: initiative, moves, holding, and the saved orders of
/// actors outside the party.
/// </summary>
public sealed class TurnOrder(GameWorld world)
{
    private const int GameTimePerRound = 60;
    private const byte AiFlag = 0x20;
    private const int ParticipantMask = 3;
    private const int RangeOfInterest = 24;
    private const int Slots = 48;
    private const int FirstSavedOrder = 5;
    private const int StatusReset = 1023;
    private const int InitiativeBase = 20;
    private const int SlowStatusBit = 2;
    private const int FramePumps = 3;
    private const int DelayCap = 10;

    private CombatState State => world.CombatState;

    private CombatLinks Links => world.Flow.Links;

    public void Clear()
    {
        var state = State;
        // An initiative of -1 can never win PickNext, because a winner needs an initiative above
        // 0, or 0 with a tie-break above 0.
        Array.Fill(state.Initiative, (short)-1);
        Array.Fill(state.TieBreak, (short)-1);
        Array.Fill(state.PlannedTarget, (short)-1);
        Array.Clear(state.Waiting);
        Array.Clear(state.ActionWords);
        Array.Clear(state.BlowsUsed);
        Array.Clear(state.Swings);
        // Makes the next NewRound skip the game-time, time-dispatch and clock advance.
        state.FirstRound = true;
        world.Combat.PromoteAll();
    }

    /// <summary>
    /// Advances the round, then sets every combatant's initiative, moves, status, and planned target
    /// (Game.C:14276-14296's walk and side work).
    /// </summary>
    public bool NewRound()
    {
        var state = State;
        var conditions = world.Flow.Conditions;
        if (state.FirstRound)
        {
            state.FirstRound = false;
        }
        else
        {
            world.Registers.Time += GameTimePerRound;
            world.Time.Dispatch();
            conditions.ClockTick();
        }

        for (var handle = 0; handle < Slots; handle++)
        {
            var (kind, index) = world.Objects.Entry(handle);
            if (kind != ObjectKind.Combatant)
            {
                continue;
            }

            if (Participates(handle, index))
            {
                Links.Visibility(handle);
                // Scales Next() by 10/32768, so a Next of 16384 rolls 5; with a dexterity reaction
                // of 1 and no modifier, initiative is 5 + 1 + 0 + 20 = 26.
                var rolled = (int)(state.Random.Next() * 10L / 32768L);
                state.Initiative[index] = (short)(rolled + CombatStats.DexterityReaction(world.Objects, handle)
                    + conditions.InitiativeModifier(handle) + InitiativeBase);
                // Same scaling to 200, so a Next of 16384 gives a tie-break of 100.
                state.TieBreak[index] = (short)(state.Random.Next() * 200L / 32768L);
                // Moves are the signed movement byte times ten. Movement 12 gives 120, which speed
                // class 4 raises to 240, class 1 halves to 60, and classes 0 or 5 set to 0.
                state.SetMoves(index, (short)((sbyte)state.Field(index, CombatRecords.Movement)
                    * DelayCap));
                switch (conditions.SpeedClass(handle))
                {
                    case 4:
                        state.SetMoves(index, (short)(state.Moves(index) * 2));
                        break;
                    case 1:
                        state.SetMoves(index, (short)(state.Moves(index) / 2));
                        break;
                    case 0 or 5:
                        state.SetMoves(index, 0);
                        break;
                }
            }
            else
            {
                // Non-participants keep a slot but get initiative -1 and no moves, so PickNext
                // passes them over.
                state.Initiative[index] = -1;
                state.SetMoves(index, 0);
            }

            state.TargetFound[index] = 0xFF;
            state.FirstAttackDirection[index] = 0xFF;
            // 1023 sets the ten low bits of the action word. Effect kind 33, checked next, clears
            // the value-2 bit.
            state.ActionWords[index] = StatusReset;
            state.BlowsUsed[index] = 0;
            state.Swings[index] = 0;
            state.Acted[index] = 0;
            world.CombatAi.Upkeep.Run(handle);
            if (HasEffect(handle, 33))
            {
                state.ActionWords[index] &= unchecked((ushort)~SlowStatusBit);
            }
        }

        state.CycleCursor = 9999;

        return world.Combat.CanStart();
    }

    private bool Participates(int handle, int pool)
    {
        var state = State;
        // Only status 1 takes part. Handles from 5 up also need Nearby, at range 24 around their
        // position shifted right by four, to return something. Every participant must have a
        // nonzero low two bits of allegiance.
        if (state.Field(pool, CombatRecords.Status) != 1)
        {
            return false;
        }

        if (handle >= 5)
        {
            var (x, y) = world.Actors.CachedPosition(handle);
            if (world.Combat.Nearby(x >> 4, y >> 4, 1, RangeOfInterest, false).Count <= 0)
            {
                return false;
            }
        }

        return ((sbyte)state.Field(pool, CombatRecords.Allegiance) & ParticipantMask) != 0;
    }

    private bool HasEffect(int handle, byte kind)
    {
        var effects = world.Effects;
        if (effects is null)
        {
            return false;
        }

        var row = effects.Table.FindKind((short)handle, kind);
        // A row counts only if it belongs to this handle and lies below the table's Count.
        return effects.Table.Owner(row) == handle && row < effects.Table.Count;
    }

    /// <summary>
    /// Picks the combatant with the best initiative, ties going to the better tie-break roll. An
    /// actor without actions left is passed over; a player-driven one gets the input and redraw
    /// pumped first; and the choice is made again when the chosen combatant can no longer act.
    /// Game.C:14319-14385, then 15141-15228.
    /// </summary>
    public int PickNext(ref int pool)
    {
        var state = State;
        int bestHandle;
        while (true)
        {
            // 9999 means nobody was found. The scan takes only strictly better values, so of two
            // equal initiatives and tie-breaks the lower handle stays chosen.
            bestHandle = 9999;
            int bestInitiative = 0;
            int bestTieBreak = 0;
            if (world.Combat.CanStart())
            {
                for (int handle = 0; handle < Slots; handle++)
                {
                    var (kind, index) = world.Objects.Entry(handle);
                    if (kind != ObjectKind.Combatant)
                    {
                        continue;
                    }

                    if (state.Initiative[index] > bestInitiative
                        || (state.Initiative[index] == bestInitiative && state.TieBreak[index] > bestTieBreak))
                    {
                        bestHandle = handle;
                        bestInitiative = state.Initiative[index];
                        bestTieBreak = state.TieBreak[index];
                        pool = index;
                    }
                }
            }

            if (bestHandle != 9999)
            {
                Links.RefreshStatus(bestHandle);
                // A chosen combatant with an action word of zero is not given the turn; the loop
                // goes back and picks again.
                if (state.ActionWords[pool] == 0)
                {
                    continue;
                }

                world.Orders.SetKind(bestHandle, 0);
                world.Paths.SetDirection(bestHandle, 0xFF);
                // Clears the value-16 bit and the waiting flag before the turn is handed over.
                state.ActionWords[pool] &= unchecked((ushort)~16);
                state.Waiting[pool] = 0;
            }

            if (bestHandle == 9999)
            {
                return bestHandle;
            }

            // The flag byte is read at offset 33 of the combatant record indexed by handle, not by
            // pool index. An out-of-range handle reads 0 and so is pumped like a player-driven
            // one.
            if ((HandleIndexedFlags(bestHandle) & AiFlag) == 0)
            {
                for (int pump = 0; pump < FramePumps; pump++)
                {
                    world.CombatHost.Pump();
                }
            }

            // If bit 16 of the actions is set, the combatant is returned without running
            // StartOfTurn.
            if ((state.Actions(bestHandle) & 16) != 0)
            {
                return bestHandle;
            }

            // Awareness and acid land here before the combatant decides anything.
            world.Flow.Conditions.StartOfTurn(bestHandle);

            // StartOfTurn can kill the combatant. If its handle no longer holds an object kind, or
            // its initiative is -1, the loop picks again.
            if (world.Objects.Entry(bestHandle).Kind != 0 && state.Initiative[pool] != -1)
            {
                break;
            }
        }

        return bestHandle;
    }

    private byte HandleIndexedFlags(int handle)
    {
        var records = world.Objects.Pool(ObjectKind.Combatant);
        var stride = world.Objects.Layout.Stride(ObjectKind.Combatant);
        // The bounds test makes sure the whole record fits in the pool; for example, with a stride
        // of 40, handle 2 needs at least 120 bytes.
        return (handle + 1) * stride > records.Length ? (byte)0 : records[handle * stride + 33];
    }

    /// <summary>
    /// Guard marks the combatant as waiting; wait caps its initiative at ten or lowers it by one,
    /// flooring at one. Both hand the action word back through GrantActions (Game.C:14631).
    /// </summary>
    public void Delay(int handle, int command)
    {
        var state = State;
        var pool = state.PoolIndex(handle);
        switch ((HoldCommand)command)
        {
            case HoldCommand.Guard:
                state.Waiting[pool] = 1;
                state.GrantActions(handle, 0);
                break;
            case HoldCommand.Wait:
                // Wait takes initiative 15 down to 10, 10 to 9, and leaves 1 or below unchanged.
                // Wait then grants actions with 16, while Guard grants them with 0.
                if (state.Initiative[pool] > DelayCap)
                {
                    state.Initiative[pool] = DelayCap;
                }
                else if (state.Initiative[pool] > 1)
                {
                    state.Initiative[pool]--;
                }

                state.GrantActions(handle, 16);
                break;
        }
    }

    /// <summary>
    /// Mirrors the orders of every actor outside the party and remembers the selected actor, so both
    /// can be put back afterwards (Game.C:14520-14540, then 14775-14785).
    /// </summary>
    public void SaveOrders()
    {
        // The loop starts at handle 5, so the four party handles and handle 4 are never mirrored.
        for (int handle = FirstSavedOrder; handle < Slots; handle++)
        {
            world.Orders.Mirror(handle);
        }

        State.SavedSelected = world.Registers.SelectedActor;
    }

    public void RestoreOrders()
    {
        for (int handle = FirstSavedOrder; handle < Slots; handle++)
        {
            // Only handles whose header kind is 0 or above are restored.
            if (world.Orders.HeaderKind(handle) >= 0)
            {
                world.Orders.Restore(handle);
            }
        }

        // Order targets are rewritten from the actor that was selected when SaveOrders ran to the
        // one selected now.
        world.Resolver.RewriteOrderTargets(State.SavedSelected, world.Registers.SelectedActor);
    }
}
