using DarkSun.Core.Frontend;
using DarkSun.Core.Objects;

namespace DarkSun.Core.World.Combat;

/// <summary>
/// The fight's end-state machine, bodies from the original.
/// </summary>
public sealed class CombatEnd
{
    private GameWorld _world;
    // sub_266F0 ORs 0x50 into the art's word there.
    private const byte VisibleFlags = 0x50;

    /// <summary>
    /// Status 2 is handled together with these two as still in the fight.
    /// </summary>
    private const int StatusAlive = 1;
    private const int StatusOutCold = 3;

    // sub_2773F's off-map coordinates for a member that will not be placed.
    private const int ParkedX = 33 * 64;
    private const int ParkedY = 51 * 32;

    // The combatant's per-power slots, and their flag: sub_26069 forgets them.
    private const int PowerSlots = 34;
    private const int FlagPrepared = 0x02;

    // Attack-range effects start at engine slot 138, which is slot 0 here.
    private const int FirstPowerEffect = 0x8A;

    /// <summary>
    /// Every slot of the effect table is scanned.
    /// </summary>
    private const int EffectSlots = 192;
    private const int StatusOffset = 28;
    private const int HpOffset = 0;
    /// <summary>
    /// Direction 0xFF clears the path heading.
    /// </summary>
    private const byte NoDirection = 0xFF;
    public CombatEnd(GameWorld world)
    {
        _world = world;
    }

    /// <summary>
    /// The body sub_31370 runs at combat's end: each member's orders are cleared; a member
    /// still in the fight is brought back to at least 1 HP and marked alive, any other is
    /// flagged in the draw. Game over follows when none stood; otherwise the first live
    /// member is made the player's.
    /// </summary>
    public void ResetParty()
    {
        var combatState = _world.CombatState;
        // Game over is assumed first. Only a member already standing (HP of at least 1, and not
        // out cold) clears it. Members raised to 1 HP here do not clear it.
        _world.SetGameOverFlag(true);
        for (var member = 0; member < 4; member++)
        {
            var (kind, index) = _world.Objects.Entry(member);

            if (kind != ObjectKind.Combatant)
            {
                continue;
            }

            // Effects of this kind end with the fight.
            _world.Effects?.RemoveKind((short)member, EffectKind.Charmed);
            _world.Orders.SetKind(member, (byte)OrderKind.None);
            _world.Paths.SetDirection(member, NoDirection);
            switch (combatState.Field(index, StatusOffset))
            {
                // Statuses 1 to 3 are still in the fight, and all of them leave here marked alive.
                case StatusAlive or 2 or StatusOutCold:
                    if (combatState.Word(index, HpOffset) < 1)
                    {
                        combatState.SetWord(index, HpOffset, 1);
                    }
                    else if (combatState.Field(index, StatusOffset) != StatusOutCold)
                    {
                        _world.SetGameOverFlag(false);
                    }

                    combatState.SetField(index, StatusOffset, StatusAlive);
                    break;
                default:
                    // Any other status only gets 0x50 ORed into its art flags.
                    var visible = _world.Resolver.Visible;
                    var visibleIndex = _world.Actors.VisibleIndex(member);
                    var artRecord = visible.Get(visibleIndex);
                    visible.Set(visibleIndex, artRecord with { Flags = (byte)(artRecord.Flags | VisibleFlags) });
                    break;
            }
        }

        // On game over no member is selected.
        if (_world.GameOver)
        {
            _world.Flow.Links.GameOver();
        }
        else
        {
            // The lowest party slot with status alive becomes the player's.
            for (var member = 0; member < 4; member++)
            {
                var (kind, index) = _world.Objects.Entry(member);

                if (kind != ObjectKind.Combatant || combatState.Field(index, StatusOffset) != StatusAlive)
                {
                    continue;
                }
                // No redraw here. Refresh redraws later.
                SelectMember(member, redraw: false);

                break;
            }
        }
    }

    /// <summary>
    /// The battle end's making another member the player's (sub_2773F's tail): the orders
    /// are retargeted to the member; unless followers are placed, the member takes the old
    /// actor's place, the old actor is parked off-map, and the member's position is
    /// re-submitted as its Walk order.
    /// </summary>
    public void SelectMember(int member, bool redraw)
    {
        var combat = _world.CombatState;
        // Only party slots 0 to 3 can be selected.
        if (member >= 4)
        {
            return;
        }

        var oldActive = _world.Registers.SelectedActor;
        if (oldActive == member)
        {
            return;
        }

        // sub_2773F reads before it writes: refuse an ineligible member without
        // issuing either order.
        var memberIndex = _world.Objects.Entry(member).Index;
        // Statuses above 2, out cold included, are refused before any order changes.
        if ((sbyte)combat.Field(memberIndex, StatusOffset) > 2)
        {
            return;
        }

        _world.Resolver.RewriteOrderTargets(oldActive, (short)member);
        _world.Engine.Input.CursorSource = _world.Registers.SelectedActor;
        // With followers placed, the members keep their positions.
        if (_world.PlaceFollowers)
        {
            return;
        }

        // sub_275D6: the member's high flag bit is cleared and the old actor's set before
        // the orders below move anything.
        _world.Actors.SetFlags(member, (byte)(_world.Actors.Flags(member) & 0x7F));
        _world.Actors.SetFlags(oldActive, (byte)(_world.Actors.Flags(oldActive) | 0x80));
        // The old position is read before the member is placed on it.
        var (keepX, keepY) = _world.Actors.CachedPosition(oldActive);
        _world.Placer.Place(member, keepX, keepY);
        // The old actor is moved off-map.
        _world.Placer.Place(oldActive, ParkedX, ParkedY);
        var (walkX, walkY) = _world.Actors.CachedPosition(member);
        // The member's current tile becomes its Walk order, so the path service holds an order for
        // it.
        _world.Orders.Issue(member, OrderKind.Coordinate, unchecked((short)(walkX >> 4)), unchecked((short)(walkY >> 4)));
        _world.PathService.Run(member, true);
        if (redraw)
        {
            _world.CombatHost.Redraw();
        }
    }

    /// <summary>
    /// The battle-end record sweep (sub_26069): every party member's power prepared
    /// for the fight is forgotten.
    /// </summary>
    public void ForgetPowers()
    {
        for (var member = 0; member < 4; member++)
        {
            for (var power = 0; power < PowerSlots; power++)
            {
                // Flags are laid out as member * 34 + power. Member 2, power 5 is byte 73.
                if ((_world.CombatState.PowerFlags[(member * PowerSlots) + power] & FlagPrepared) != 0)
                {
                    ForgetPower(member, power);
                }
            }
        }
    }

    /// <summary>One power forgotten (sub_25FB2): the flag, and the effects it left.</summary>
    public void ForgetPower(int member, int slot)
    {
        // Only the prepared bit is cleared. The other flag bits are kept.
        _world.CombatState.PowerFlags[(member * PowerSlots) + slot] &= unchecked((byte)~FlagPrepared);
        var effects = _world.Effects;
        // Without an effects system, only the flag changes.
        if (effects == null)
        {
            return;
        }

        // The power's effects carry its slot as their parameter and the member as their source.
        var table = effects.Table;
        // Slot 5 maps to effect parameter 143.
        var parameter = slot + FirstPowerEffect;
        for (var effect = 0; effect < EffectSlots; effect++)
        {
            if (table.Parameter(effect) == parameter && table.Source(effect) == member)
            {
                // Every effect that matches both parameter and source is removed, not only the
                // first.
                effects.RemoveSerial((short)member, table.Serial(effect));
            }
        }
    }

    /// <summary>
    /// sub_31900's tail: the fight's music goes back to the user's choice.
    /// </summary>
    public void RestoreMusic()
    {
        _world.Engine.Music.Request(1);
    }

    /// <summary>
    /// sub_314C0: the dialogs end, a pending level-up advances, then one full redraw.
    /// </summary>
    public void Refresh()
    {
        _world.EndDialogs();
        // A level-up advances only while creation data exists.
        if (_world.CreationData != null)
        {
            _world.LevelUp.Advance(false);
        }

        _world.CombatHost.Redraw();
    }
}
