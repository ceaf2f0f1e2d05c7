namespace DarkSun.Core.World;

using DarkSun.Core.Scripting;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Runs the per-tick clock advance, the main loop body and the animation passes that draw changed
/// rectangles.
/// </summary>
public sealed class WorldUpdate
{
    /// <summary>The engine tick rate, Hz (imperial/services.asm:789).</summary>
    public const int TicksPerSecond = 96;
    /// <summary>
    /// The palette is due every 8 ticks and the game clock gains a minute every 64; at 96 Hz that
    /// is 1.5 game minutes per real second.
    /// </summary>
    private const int PaletteCycleMask = 7;
    private const int GameTimeMask = 0x3F;
    /// <summary>
    /// Hover pumps only for sources below 4; outside combat a source above 4 never scrolls.
    /// </summary>
    private const int HoverSourceLimit = 4;
    /// <summary>
    /// Actor flag bit 2 marks a record whose rectangle is already clipped and is drawn as is.
    /// </summary>
    private const byte KeepsRectangle = 2;
    private readonly GameWorld _world;

    public WorldUpdate(GameWorld world, ScriptEvents events)
    {
        _world = world ?? throw new ArgumentNullException(nameof(world));
        ArgumentNullException.ThrowIfNull(events);
        // HostProxy reads the current Host on every call, so replacing Host later still reaches
        // the pass and the stepper.
        Pass = new ActorUpdatePass(world, events, new HostProxy(this));
        // Population routes 0x8005/0x8006/0x800B/0x800F through the
        // ActorUpdatePass facade (imperial.asm:17384,17477, 17840,
        // 18007), so the guest sees the same callback links the
        // battle pass uses, not the silent host callbacks.
        _walk = new NoncombatWalk(world, Pass,
            () => Running, () => world.Engine.Input.CursorSource);
        // The originals' movement steps draw changed bitmaps through
        // the display arena (main.asm:16225,16346), not the host's
        // background paint -- the composition decides.
        Stepping = new AnimationStepping(world, new HostProxy(this),
            () => world.Engine.Input.CursorSource,
            active => world.Engine.Input.CursorSource = active);
        // The camera shares this stepper, so camera steps and animation passes use the same
        // rectangles and tick flag.
        world.Camera.Stepping = Stepping;
        // The composition's realization links: the timer-visibility
        // event, the attack-event ticker, and awareness publication.
        // Dispatch order: the event runs, then the grant presents
        // (queue2.cs:31,608).
        world.Flow.Links.Visibility = events.Visibility;
        // The event's own visual arrows ride the attackers' paths
        // (sub_3BCF2); the listener still disarms awareness after.
        world.Attacks.AttackEvent = (attacker, target) => events.Attack(attacker, target);
        // Awareness introduces with flag 1; the proxy's Introduced path uses flag 0.
        world.Flow.Links.Awareness = actor => Introduce(actor, 1);
        // Placement (sub_3FB4A) runs the animation step immediately
        // after both selections succeed (combat.cs:3178).
        world.CombatMove.Start.AfterPlacement = () =>
            AnimationPass(world.Engine.Input.UpdateMode == 1);
    }

    /// <summary>The placement families attached with the turn machinery.</summary>
    public ActorUpdatePass Pass { get; }

    /// <summary>The host surface; the test fake overrides per test.</summary>
    public IWorldUpdateHost Host { get; set; } = NullWorldUpdateHost.Instance;

    /// <summary>The animation stepper, attached to the engine camera:
    /// one movement step now vertically centers (sub_1B8C0).</summary>
    public AnimationStepping Stepping { get; }

    /// <summary>
    /// Whether the update callbacks process. Field and navigation
    /// handoffs (device contract section 3e) disable this, so the
    /// delivery path of invisible handoff time does not exist.
    /// </summary>
    public bool Running { get => _world.WorldEnabled; set => _world.WorldEnabled = value; }

    /// <summary>
    /// The scene mode (engine +0x049A; imperial.asm:16731-16739): a
    /// navigation handoff exits to scene mode 1; 2 is the arc-floor
    /// follow scene that suppresses play time and arc recompute.
    /// </summary>
    public short SceneMode { get => _world.SceneMode; set => _world.SceneMode = value; }

    /// <summary>
    /// The palette-cycle present request (sub_5EBCD): one latch per
    /// 0x49D7 write across the engine dispatcher's cases (the counter
    /// spans cases; 49D7 is cleared only by the present routine).
    /// </summary>
    public bool PaletteDue { get; set; }

    /// <summary>An ordinary Clock tick is pending; only the step routine
    /// clears it (main.asm:49405-49421). Read and written through
    /// <see cref="Stepping"/>, the movement step's owner.</summary>
    public bool TickPending
    {
        get => Stepping.TickPending;
        set => Stepping.TickPending = value;
    }

    /// <summary>
    /// The 0x70E1A handler (main.asm:49405-49421): one Clock word,
    /// divisors 1 and 4 as queue 0, the queued-effect dispatch, and the
    /// palette latch every eighth tick. Only the step routine clears
    /// the tick flag.
    /// </summary>
    public void Tick()
    {
        ActorAnimations animations = _world.Engine.Animations;
        // Set on every tick; only the stepping routine clears it.
        TickPending = true;
        // The clock increments before the masks are tested. Going 7 to 8 latches the palette; 63
        // to 64 adds a minute only in mode 1, outside combat and outside scene 2.
        uint clock = animations.Clock;
        animations.Clock = clock + 1;
        if ((animations.Clock & PaletteCycleMask) == 0)
            PaletteDue = true;
        if ((animations.Clock & GameTimeMask) == 0
            && _world.Engine.Input.UpdateMode == 1
            && !_world.Registers.InCombat
            // Scene 2 (the arc-floor follow) suppresses the play-time
            // increment as well as the arc recompute (imperial.asm:16520).
            && SceneMode != 2)
            _world.Registers.Time += 1;
    }

    /// <summary>The idle-animation pump's two calls (sub_2BE28 clones,
    /// imperial.asm:16625,16847); wired to the cached paint animation
    /// stepper by the paint owner. Reentrant with <see cref="Frame"/>.</summary>
    public System.Action? HoverPump { get; set; }

    /// <summary>
    /// The main loop body (main.asm:49484-49542), mode-tailed. The
    /// position-routed model gate becomes a host property; the animation
    /// pass runs when the tick fires and the command routine did not
    /// already run (the two are mutually exclusive per iteration).
    /// </summary>
    public void Frame()
    {
        // When stopped, nothing runs, including the animation pass.
        if (!Running)
            return;
        // True only when the camera followed and scrolled; then this frame's animation pass is
        // skipped.
        bool updated = false;
        switch (_world.Engine.Input.UpdateMode)
        {
            // Mode 1 pumps hover only in combat, then updates the active actor, then always
            // dispatches the timed queues.
            case 1:
                if (_world.Registers.InCombat
                    && _world.Engine.Input.CursorSource < HoverSourceLimit)
                    HoverPump?.Invoke();   // main.asm:49502-49516.
                // The timer event may itself move the cursor source.
                updated = ActiveActorUpdate();
                // The queues dispatch after the actor update, and only in mode 1.
                _world.Time.Dispatch();
                break;
            // The model gate's fall-through: the available mode-1
            // payload is the same Clock check (main.asm:49450-49466;
            // the self-modifying gate's referenced block is absent);
            // the inventory-side writer (main.asm:49467-49478) is the
            // puzzle owner's handler per update.cs:203, not the loop.
            case 5:
                // Mode 5 updates nothing here but still gets a non-moving animation pass below.
                break;
            default:
                // Base mode pumps the hover cursor; mode 0 mutates no
                // query state and is skipped (main.asm:49427-49479).
                if (_world.Engine.Input.UpdateMode != 0
                    && _world.Engine.Input.CursorSource < HoverSourceLimit)
                    HoverPump?.Invoke();   // main.asm:49438-49450.
                // The two event-side writers (the expiry timer at
                // gff.h:652 and sub_450C5 region:751) run as queue-0
                // entries through the dispatcher (union/bounds note 4),
                // not as loop bars.
                if (_world.Registers.InCombat)
                    updated = ActiveActorUpdate();
                break;
        }
        // Only mode 1 includes moving records in the pass.
        if (!updated)
            AnimationPass(_world.Engine.Input.UpdateMode
                == 1);
    }

    private readonly NoncombatWalk _walk;

    internal bool ActiveActorUpdate()
    {
        // 8 means no step; it is reset first so every early return leaves 8.
        StepDirection = 8;
        short source = _world.Engine.Input.CursorSource;
        ushort baseX, baseY;
        int direction;
        // Combat, and combat-actor flag-32 non-players, take the pass
        // with its own source (the mutually exclusive silence[] clause);
        // everything else takes the walk's escalation (sub_78994),
        // which for combat reselects the combat actor under sub_32AFE's
        // guards (main.asm:50038-50045). The active walk (sub_7959B)
        // returns eight through its table-driven family; the reselect
        // block then always runs, the nonzero restore under the half
        // swap within it (main.asm:50000-50016,50045).
        if (_world.Registers.InCombat)
        {
            // A null flow result means no update; otherwise it is the direction. The source is
            // read again because the update may move it.
            if (_world.Flow.Update(_walk.Run) is not { } combat)
                return false;
            StepDirection = combat;
            source = _world.Engine.Input.CursorSource;
        }
        else
        {
            // A visible source below 320 that has flag 32 or is not a combatant stops before the
            // walk runs. Negative sources fail the unsigned test and go to the walk.
            if ((ushort)source < 320
                && _world.Actors.VisibleIndex(source) != -1
                && ((_world.Actors.Flags(source) & 32) != 0
                    || _world.Objects.Entry(source).Kind != Objects.ObjectKind.Combatant))
                return false;
            StepDirection = _walk.Run();
        }
        // Outside combat only sources 0-4 scroll; a direction of 8 never does.
        if (StepDirection == 8
            || (source > HoverSourceLimit && !_world.Registers.InCombat))
            return false;
        (baseX, baseY) = _world.Actors.CachedPosition(source);
        // A copy goes to Follow by reference, so the host gets the adjusted direction while
        // StepDirection keeps the walk's.
        direction = StepDirection;
        // A refused follow returns false, so the frame still runs its animation pass.
        if (!_world.Camera.Follow(ref direction, baseX, baseY))
            return false;
        Host.Scrolled(direction);
        return true;
    }

    /// <summary>
    /// One animation step (sub_1A66C): advance the movement, then run
    /// the composed targets/buckets/direct pipeline when it reports a
    /// completion.
    /// </summary>
    public void AnimationPass(bool includeMoving)
    {
        Viewport view = _world.Engine.View;
        // The count is the number of consumed rectangles; completed asks for the draw.
        int count = Stepping.Pass(view.X, view.Y, includeMoving, out bool completed, 0);
        if (completed)
        {
            // Pending is cleared before the draw and the host notice.
            view.Pending = 0;
            DrawChanged(view, count);
            // The host gets a copy of the first count rectangles, not the live list.
            Host.Changed([.. Stepping.Rectangles.Take(count)]);
        }
        // Consumed rectangles are completed whenever any exist, even if the pass did not report
        // completion.
        if (count > 0)
            Stepping.Complete(count);
    }

    /// <summary>Accumulates the consumed rectangle records' bounds
    /// (sub_3D8A4 over the 0xC7D8 entries, gff.h:268): corridor-clipped
    /// 14-byte rectangles for visual producers, directly drawn
    /// 16-byte-style bounds for receivers without the flag.</summary>
    private void DrawChanged(Viewport view, int count)
    {
        // A full machine-image dispatch runs only for command pages;
        // otherwise the original routes the older retained backbuffer
        // bitmap renderer (palette.cs:1,267).
        if (!_world.Engine.Animations.CommandsEnabled
            || view.Caches is not { } caches)
            return;
        ActorTable actors = _world.Actors;
        int left = view.X, top = view.Y;
        // The window is the view origin plus 320x200, inclusive.
        int right = view.X + 319, bottom = view.Y + 199;
        // Out-of-range sentinels; the first overlapping record replaces them.
        int minX = 20000, maxX = -20000;
        int minY = 20000, maxY = -20000;
        bool any = false;
        foreach (UpdateRect consumed in Stepping.Rectangles.Take(count))
        {
            int actor = consumed.Actor;
            // Actors without a bitmap slot are skipped.
            if (actors.BitmapSlot(actor) == -1)
                continue;
            // The record's near edge and far edge (near plus size) are taken as 16-bit values.
            short available = unchecked((short)consumed.X);
            short pc = unchecked((short)consumed.Y);
            short farX = unchecked((short)(consumed.X + consumed.Width));
            short farY = unchecked((short)(consumed.Y + consumed.Height));
            int ax, ay, bx, by;
            // Flag 2 reuses the record rectangle; otherwise the bounds are the sprite origin plus
            // the bitmap size.
            bool hasClear = (actors.Flags(actor) & KeepsRectangle) != 0;
            if (hasClear)
                // These rectangle bounds are already clipped the same
                // way (main.asm:21486-21515); the source's three copy
                // forms (main.asm:21233,21287,21327) step by different
                // granularities (bx&0xFFFC, unaligned AX, (ax&0xFFFE)+1),
                // so the image rectangles padded within word bounds are
                // an upper superset of the pixels either writes under
                // the same clip.
                (ax, ay, bx, by) = (available, pc, farX, farY);
            else
            {
                (short sx, short sy) = actors.SpriteOrigin(actor);
                (sbyte w, sbyte h) = actors.BitmapSize(actor);
                (ax, ay, bx, by) = (sx, sy, unchecked((short)(sx + w)),
                    unchecked((short)(sy + h)));
            }
            // The record counts if either rectangle touches the window, edges included.
            if (((bx >= left && ax <= right && by >= top && ay <= bottom)
                || (farX >= left && available <= right
                    && farY >= top && pc <= bottom)))
            {
                // The two rectangles are joined and made screen-relative, clamped to 0 and to 319
                // or 199. With view X 100, near 90 and far 130, x0 is 0 and x1 is 30.
                int x0 = Math.Min(available, ax);
                x0 = x0 > left ? x0 - left : 0;
                int y0 = Math.Min(pc, ay);
                y0 = y0 > top ? y0 - top : 0;
                int x1 = Math.Max(farX, bx);
                x1 = x1 < right ? x1 - left : ScreenRight;
                int y1 = Math.Max(farY, by);
                y1 = y1 < bottom ? y1 - top : ScreenBottom;
                // The corridor rounds the far edge up to the next word
                // boundary (sub_BC6C, main.asm:9307-9334) and the
                // composition's source rectangle drops remainder pixels
                // (ax&0xFFFE)/(bx&0xFFFC): the source image's half-open
                // bounds.
                x1 = (x1 & ~3) + 3;
                // The corridor's word clip ((sub_BC6C), gff.h:338),
                // applied to the draw rectangle too
                // (main.asm:9648-9660).
                minX = Math.Min(minX, x0 & ~3);
                // x1 was raised to 4n+3, so 30 becomes 31 and 32 becomes 35; minX is floored to a
                // multiple of 4.
                maxX = Math.Max(maxX, x1);
                minY = Math.Min(minY, y0);
                maxY = Math.Max(maxY, y1);
                any = true;
            }
        }
        // The draw runs from the view origin to the largest far edge found.
        if (any)
            caches.Draw(view.X, view.Y, view.X + maxX, view.Y + maxY, SceneDrawMask);
    }

    private const int ScreenRight = 319;
    private const int ScreenBottom = 199;
    private const int SceneDrawMask = 3;

    /// <summary>
    /// sub_32B56 (0x32B56): one animation-step pass with a caller-chosen
    /// step count, draws requested only when new work landed.
    /// </summary>
    public void PumpAnimation(short count)
    {
        // A count of zero or less runs no pass.
        for (short step = 0; step < count; step++)
            AnimationPass(_world.Engine.Input.UpdateMode == 1);
    }

    /// <summary>
    /// sub_5C312 (0x5C312): run animation passes until the selected
    /// mode-1 behavior record is cleared, at least one pass per cycle.
    /// </summary>
    public void WaitAnimation(short actor, short cycles, Action? yield = null)
    {
        // Each cycle runs at least one pass and keeps going while the actor's flag bit 1 stays
        // set; yield runs before every pass.
        for (short step = 0; step < cycles; step++)
        {
            do
            {
                yield?.Invoke();
                AnimationPass(_world.Engine.Input.UpdateMode == 1);
            }
            while ((_world.Actors.Flags(actor) & 1) != 0);
        }
    }

    /// <summary>
    /// Selects the nonzero mode-1 byte-throughput clock through each
    /// object's contact-publication pointer (+142; event/visibility.cs
    /// :24-29,sub_450C5 region:750,792), then uses the availability
    /// notification facade (imperial.asm:28559-28585).
    /// </summary>
    private void Introduce(int actor, int flag = 0)
    {
        // Contact publication runs before the host is told.
        _world.QueuedVisuals.Contact((short)actor, flag);
        Host.Introduced(actor);
    }

    /// <summary>Script-target/renderer event capture stays device side.</summary>
    private sealed class HostProxy(WorldUpdate owner) : IWorldUpdateHost
    {
        public void PlaySound(byte sound) => owner.Host.PlaySound(sound);
        /// <summary>
        /// Routes through Introduce, so contact publication also runs with flag 0, not only the
        /// host notice.
        /// </summary>
        public void Introduced(int actor) => owner.Introduce(actor, 0);

        public void HuntArrived(int tileX, int tileY)
        {
            // World state changes before the host is notified, here and in Greeted.
            owner._world.Combat.Prepare(tileX, tileY);
            owner.Host.HuntArrived(tileX, tileY);
        }

        public void Greeted(int actor, int target)
        {
            owner._world.ItemTrade.Greeted(actor, target);
            owner.Host.Greeted(actor, target);
        }

        public void Changed(IReadOnlyList<UpdateRect> rectangles) =>
            owner.Host.Changed(rectangles);
    }

    /// <summary>
    /// 8 means no step direction.
    /// </summary>
    public int StepDirection { get; private set; } = 8;
}
