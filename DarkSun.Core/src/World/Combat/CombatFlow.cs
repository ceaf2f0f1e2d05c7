using DarkSun.Core.Objects;

namespace DarkSun.Core.World.Combat;

/// <summary>
/// The in-combat walk: initiative, the per-turn bookkeeping and the combat machine.
/// </summary>
public sealed class CombatFlow
{
    /// <summary>
    /// This bit appears both in actor flags and in combatant byte 33.
    /// </summary>
    private const byte AiFlag = 0x20;
    private const int FramePumps = 3;
    /// <summary>
    /// Sentinel for no actor. It is also written to CursorSource.
    /// </summary>
    private const int NoActor = 9999;

    // MENU.CPP COMBAT_MACHINE_STEP_*.
    private const int StepStart = 1;
    private const int StepAfterTurn = 2;
    private const int StepAfterAttack = 3;
    private const int StepPickNext = 4;

    // The player-controlled cap. Slots at or past it are the monsters.
    private const int FirstSlotAbove = 0x30;
    private GameWorld _world;
    // The walk-to-creature order: a hunter already beside its prey gets no menu.
    private const int HuntOrderKind = 19;

    // The battle music is the entry byte plus this offset.
    private const int MusicOffset = 0x0F;

    /// <summary>
    /// SavedActor holds -1 when no actor is waiting to be restored.
    /// </summary>
    private const short NoSaved = -1;

    private const int AiFlagsOffset = 33;
    private const int StatusOffset = 28;
    // The hit flags of a poison or acid tick, the same 0x40 PowerEngine.ConditionTick gives its 2d4 hit.
    private const int PoisonHitFlags = 0x40;
    public CombatFlow(GameWorld world)
    {
        _world = world;
        Links = new CombatLinks
        {
            AiTurn = actor => _world.CombatAi.TakeTurn(actor),
            CommandMenu = (x, y) => _world.CombatInput.CommandMenu(x, y),
            Walk = () => _world.CombatMove.Walk((ushort)_world.Engine.Input.CursorSource),
            Gather = () => _world.CombatMove.Start.Gather(true),
            Reform = () => _world.CombatMove.Start.Disband(true),
            RefreshStatus = actor => _world.CombatMove.Permissions.Refresh(actor),
            FlushDeaths = () => _world.Attacks.Flush(),
            Damage = (actor, amount) => _world.Attacks.ApplyDamage(actor, amount),
            Heal = (actor, amount) => _world.CombatEffects.Heal(actor, amount),
            SkillRoll = (actor, bit) => _world.Rules.Trait(actor, bit),
            PoisonTick = (actor, damage) =>
                {
                    var strike = new HitInfo(actor, actor, -1, PoisonHitFlags, damage * 2, false, 0, 1, 0, 0, 0);
                    _world.CombatEffects.ApplyHit(in strike, ref damage);
                },
        };
        Order = new TurnOrder(world);
        Conditions = new TurnConditions(world);
        End = new CombatEnd(world);
    }

    /// <summary>The seams into the battle's other bodies.</summary>
    public CombatLinks Links { get; }

    /// <summary>The turn queue, its searches and its saved orders.</summary>
    public TurnOrder Order { get; }

    /// <summary>Each turn's bookkeeping: the ends of turn, the death pass, fleeing, termination.</summary>
    public TurnConditions Conditions { get; }

    /// <summary>sub_31860 / sub_31900 / sub_3180D: the finite state machine's last three states.</summary>
    public CombatEnd End { get; }

    /// <summary>
    /// Beginning a combat turn: on a new actor or a new time the scene is redrawn and
    /// centred on the actor, the command menu made due, a player's frames pumped, and the
    /// turn's start position and moves recorded.
    /// </summary>
    public void BeginTurn(int actor)
    {
        var state = _world.CombatState;
        var host = _world.CombatHost;
        if (_world.Registers.InCombat)
        {
            // The first turn moves the machine from start to after-turn.
            if (_world.Registers.Mode == StepStart)
            {
                _world.Registers.Mode = StepAfterTurn;
            }

            // The redraw, centring and turn record happen once for each actor and time. The same
            // actor at the same time skips them.
            if (actor != state.FocusedActor || _world.Registers.Time != state.FocusedAt)
            {
                host.Redraw();
                _world.Camera.ScrollToActor(actor);
                host.CenterOn(actor);
                // The menu is made due once per new turn. Update clears MenuDue when it shows the
                // menu.
                state.MenuDue = 1;
                state.FocusedActor = (short)actor;
                // Frames are pumped only for actors the player runs.
                if ((CombatField(actor, AiFlagsOffset) & AiFlag) == 0)
                {
                    for (var pump = 0; pump < FramePumps; pump++)
                    {
                        host.Pump();
                    }
                }

                var (positionX, positionY) = _world.Actors.CachedPosition(actor);
                // The position is truncated to 16 bits.
                state.TurnX = unchecked((short)positionX);
                state.TurnY = unchecked((short)positionY);
                state.TurnMoves = state.Moves(state.PoolIndex(actor));
            }
        }

        // Updated even outside combat.
        state.FocusedAt = _world.Registers.Time;
    }

    /// <summary>
    /// One machine pass. Returns the walker's reading, or <see langword="null"/> when the
    /// active actor is flagged or no combatant.
    /// </summary>
    public int? Update(Func<int> noncombatWalk)
    {
        var state = _world.CombatState;
        var input = _world.Engine.Input;

        // The unsigned read makes -1 become 65535, which counts as no actor.
        ushort actor = (ushort)input.CursorSource;
        // The walker runs when there is no actor, an actor that is not visible, or a handle of 320
        // or more.
        var walk = actor >= NoActor || (actor < 320 && _world.Actors.VisibleIndex(actor) == -1)
                   || !(actor < 320);
        if (!walk)
        {
            // A flagged actor or a non-combatant gets no machine pass and no walk.
            if ((_world.Actors.Flags(actor) & AiFlag) != 0 || _world.Objects.Entry(actor).Kind != ObjectKind.Combatant)
            {
                return null;
            }

            var controlled = (CombatField(actor, AiFlagsOffset) & AiFlag) != 0;
            var actions = state.Actions(actor);
            // The menu needs actions left with bit 0 clear, a due menu, handle 4 or lower, and no
            // AI bit.
            if (actions != 0 && (actions & 1) == 0 && state.MenuDue == 1 && actor <= 4 && !controlled)
            {
                // A hunter already next to its target skips the menu, and MenuDue stays 1.
                bool huntSkip = _world.Orders.Kind(actor) == HuntOrderKind
                                && _world.PathService.FootprintDistance(actor, _world.Orders.Target(actor)) <= 1;
                
                if (!huntSkip)
                {
                    state.MenuDue = 0;
                    var (spriteX, spriteY) = _world.Actors.CachedPosition(actor);
                    Links.CommandMenu(spriteX - _world.Engine.View.X, spriteY - _world.Engine.View.Y);
                }
                
            }

            // Read again because the menu may have changed the actions.
            actions = state.Actions(actor);
            // The machine steps for AI turns, spent actions, bit 0x10, or the start of combat.
            walk = controlled || actions == 0 || (actions & 0x10) != 0 || _world.Registers.Mode == StepStart;
        }

        if (walk)
        {
            if (_world.Registers.Mode == StepStart)
            {
                // The selected actor is kept for after the battle. The focus is cleared so the
                // first BeginTurn redraws.
                state.SavedActor = _world.Registers.SelectedActor;
                state.FocusedActor = -1;
            }
            int cursorSource = (ushort)input.CursorSource;
            _world.Registers.Mode = (short)Step(_world.Registers.Mode, ref cursorSource);
            input.CursorSource = (short)cursorSource;
            // When this step ended the combat, the saved actor is put back.
            if (!_world.Registers.InCombat)
            {
                RestoreActor();
            }
        }

        return _world.Registers.InCombat ? Links.Walk() : noncombatWalk();
    }

    /// <summary>Putting the saved actor back (sub_31860's head).</summary>
    internal void RestoreActor()
    {
        var state = _world.CombatState;
        var input = _world.Engine.Input;
        if (state.SavedActor != NoSaved)
        {
            // The saved actor returns only with status 1. Otherwise the selected actor stays.
            if (RecordByte(state.SavedActor, StatusOffset) == 1)
            {
                input.CursorSource = state.SavedActor;
                _world.Resolver.RewriteOrderTargets(_world.Registers.SelectedActor, state.SavedActor);
            }
            else
            {
                input.CursorSource = _world.Registers.SelectedActor;
            }

            state.SavedActor = NoSaved;
            if (state.SuppressPartyReform == 0)
            {
                Links.Reform();
            }
        }

        _world.CombatHost.Redraw();
        _world.CombatAi.Book.Clear();
    }

    /// <summary>The combat machine's transitions (COMBAT_MACHINE_STEP_*).</summary>
    public int Step(int mode, ref int active)
    {
        var state = _world.CombatState;
        var actor = active;
        var controlled = false;
        // NoActor reads pool record 0.
        int pool = (ushort)actor < NoActor ? state.PoolIndex(actor) : 0;

        // Reset every step. It is set again only for party actors.
        state.TurnActor = NoActor;
        switch (mode)
        {
            case StepStart:
                if (_world.Engine.Music.Enabled)
                {
                    _world.CombatHost.Music(state.MusicByte + MusicOffset);
                }

                Links.Gather();
                Order.Clear();
                BoundaryFlush();
                actor = NoActor;
                Order.SaveOrders();
                break;

            case StepAfterTurn:
                // Bit 0x10 skips the end of turn and forces a new pick.
                if ((state.ActionWords[pool] & 0x10) == 0)
                {
                    // ACTION_END_OF_TURN
                    if (actor != NoActor)
                    {
                        Conditions.EndOfTurn(actor);
                    }

                    // -1 marks initiative as pending, which sends the check below to pick.
                    state.Initiative[pool] = -1; // ACTION_INIT_PENDING
                }
                else
                {
                    actor = NoActor;
                }

                break;

            case StepAfterAttack:
                if (!_world.Combat.CanStart())
                {
                    return EndCombat(ref active);
                }

                controlled = IsAi(pool);

                break;

            case StepPickNext:
                // Mode advanced without a turn racing; fall to pick.
                actor = NoActor;
                break;
        }

        // Picking loops until a usable actor is found, a new round starts, or the combat ends.
        if (actor == NoActor || state.Initiative[pool] == -1)
        {
            while (true)
            {
                actor = Order.PickNext(ref pool);
                if (actor == NoActor)
                {
                    // An empty pick starts a new round. If no round can start, combat ends.
                    if (Order.NewRound())
                    {
                        continue;
                    }

                    return EndCombat(ref active);
                }

                controlled = IsAi(pool);

                actor = _world.Resolver.Resolve(actor);
                // Resolved handles of 48 and above lose their turn (0 actions), and picking goes
                // on.
                if (actor < FirstSlotAbove)
                {
                    break;
                }

                state.GrantActions(actor, 0); // sub_32A12(actor, mode 0)
                actor = NoActor;
            }
        }

        Store(ref active, actor);

        // Only party actors become TurnActor and get BeginTurn.
        if (actor < 4)
        {
            _world.Resolver.RewriteOrderTargets(_world.Registers.SelectedActor, (short)actor);
            state.TurnActor = actor;
            BeginTurn(actor);
        }
        _world.Engine.Input.Set(1);

        // A player's turn returns after-turn and waits for clicks.
        if (!controlled)
        {
            return StepAfterTurn;
        }

        var ai = Links.AiTurn(actor);
        // AI result 2 ends the turn. The result is returned as the next mode.
        if (ai == 2)
        {
            Conditions.EndOfTurn(actor);
        }

        Links.FlushDeaths();
        return ai;
    }

    private int EndCombat(ref int active)
    {
        var state = _world.CombatState;
        if (_world.Engine.Music.Enabled)
        {
            // Subtracts the offset that the start of combat added.
            _world.CombatHost.Music(state.MusicByte - MusicOffset);
        }

        _world.Story?.End();
        // Powers and the sweep are cleared before ResetParty reads the statuses.
        End.ForgetPowers();
        Conditions.SweepAfterCombat();
        _world.CombatHost.Redraw();
        End.ResetParty();
        // Music, refresh and saved orders come back only when the party survives.
        if (!_world.GameOver)
        {
            End.RestoreMusic();
            End.Refresh();
            Order.RestoreOrders();
        }

        // Returns mode 0, out of combat, with no active actor.
        Store(ref active, NoActor);
        return 0;
    }

    private void Store(ref int active, int actor)
    {
        active = actor;
        _world.Engine.Input.CursorSource = (short)actor;
    }

    /// <summary>The turn boundary's flush of frame-cache art (sub_2C9F0 with mode 1).</summary>
    public void BoundaryFlush()
    {
        var input = _world.Engine.Input;
        var saved = input.UpdateMode;
        // Mode 1 is forced during the flush and the caller's mode is restored afterwards.
        input.UpdateMode = 1;

        for (var actor = 0; actor < FirstSlotAbove; actor++)
        {
            var flags = _world.Actors.Flags(actor);
            // Only actors with 0x20 set and 0x80 clear are cleared and animated.
            if ((flags & 0x20) != 0 && (flags & 0x80) == 0)
            {
                _world.Actors.SetFlags(actor, (byte)(flags & ~0x20));
                _world.CombatHost.Animate(actor, 1);
            }
        }

        input.UpdateMode = saved;
    }

    private bool IsAi(int pool) => (_world.CombatState.Field(pool, AiFlagsOffset) & AiFlag) != 0;

    private byte CombatField(int handle, int offset) =>
        _world.CombatState.Field(_world.CombatState.PoolIndex(handle), offset);

    /// <summary>A combatant record's byte; a read past the pool's end is zero.</summary>
    private byte RecordByte(int index, int offset)
    {
        var pool = _world.Objects.Pool(ObjectKind.Combatant);
        var stride = _world.Objects.Layout.Stride(ObjectKind.Combatant);
        // A read past the end yields 0, which RestoreActor treats as not alive.
        if ((ushort)index * stride + offset >= pool.Length)
        {
            return 0;
        }

        return pool[(ushort)index * stride + offset];
    }
}

/// <summary>
/// The battle's reactions into the backends (sub_31370 and its siblings).
/// </summary>
public sealed class CombatLinks
{
    // Each seam's default is the response with no work attached.
    public Func<int, int> AiTurn { get; set; } = _ => 2;
    /// <summary>
    /// Each default returns its neutral answer. An unwired AI turn returns 2, which ends the turn.
    /// </summary>
    public Action<int> RefreshStatus { get; set; } = _ => { }; // gob 0x16013's sub_3D829, on a defeated member
    public Action FlushDeaths { get; set; } = () => { };  // sub_2F26A, after an AI turn's damage
    public Action<int, int> Damage { get; set; } = (_, _) => { }; // sub_2CD29
    public Action<int, int> Heal { get; set; } = (_, _) => { };   // sub_3A0F7
    public Func<int, int, bool> SkillRoll { get; set; } = (_, _) => false; // sub_39F85
    public Action<int> Visibility { get; set; } = _ => { }; // sub_28752
    public Action<int> Awareness { get; set; } = _ => { }; // sub_28816
    public Action<int, int> CommandMenu { get; set; } = (_, _) => { }; // the panel button's body
    /// <summary>
    /// 8 is the unwired walker's reading.
    /// </summary>
    public Func<int> Walk { get; set; } = () => 8; // sub_2C815, the combat walker
    public Action Gather { get; set; } = () => { }; // sub_2F0E2 mode 0
    public Action Reform { get; set; } = () => { }; // sub_2F0E2 mode 1
    public Action GameOver { get; set; } = () => { };
    public Action<int, int> TurnEffect { get; set; } = (_, _) => { }; // sub_2CCC0
    public Action<int, int> PoisonTick { get; set; } = (_, _) => { }; // sub_2CC63
}
