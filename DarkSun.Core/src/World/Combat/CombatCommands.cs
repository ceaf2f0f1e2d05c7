using System.Buffers.Binary;
using System.Text;
using DarkSun.Core.Frontend;
using DarkSun.Core.Objects;
using DarkSun.Core.Scripting;
using DarkSun.Core.Text;

namespace DarkSun.Core.World.Combat;

/// <summary>
/// The battle, as the player sees it (MenuRuntime.cpp's <c>RunCombatModeClick</c>, the
/// Look/Use/Attack/Target clicks and <c>RunCombatActiveCommandMenu</c>).
/// </summary>
public sealed class CombatCommands
{
    /// <summary>
    /// Bit of combatant byte 33. When it is set on the turn's actor, clicks are refused for the
    /// whole turn.
    /// </summary>
    private const byte NotPlayerControlled = 32;
    /// <summary>
    /// Farthest tile distance for look and use. A distance of 21 is refused unless Forgiven()
    /// holds.
    /// </summary>
    private const int WalkRange = 20;
    private const short WalkToCreature = 19; // ORDER_XFER_CREATURE_MOVE_TO

    /// <summary>
    /// Values the menu hosts return. Any other value, such as a dismissed menu, changes nothing but
    /// still redraws.
    /// </summary>
    private const int GuardChoice = 1;
    private const int WaitChoice = 2;
    private const int EndTurnChoice = 3;
    // The menu's title fits 20 characters.
    private const int MaxTitle = 20;

    private const int PopupWidth = 0x92;
    private const int PopupHeight = 68;

    private const int SceneActive = 1;

    /// <summary>
    /// Values of Registers.Mode. While either of these holds, the selected party member acts.
    /// Otherwise the cursor source acts.
    /// </summary>
    private const int OutOfCombat = 0;
    private const int CombatStart = 1;
    private const byte HostileAttitude = 2;
    private const int ShiftOrControl = 3;
    /// <summary>
    /// First path step value that means no path was found.
    /// </summary>
    private const int NoPath = 255;
    private readonly GameWorld _world;

    /// <summary>Hit-tests the frame for the clicked gob.</summary>
    public Func<int, int, int?> HitTest { get; set; } = (_, _) => null;

    /// <summary>The world click's object actions.</summary>
    public IObjectActions ObjectActions { get; set; } = NoObjectActions.Instance;

    /// <summary>The melee swing, wired by <c>CombatAttack</c>: (attacker, target, distance).</summary>
    public Action<int, int, int> AttackHandler { get; set; }

    /// <summary>Flushes the dead after a blow — see <c>CombatAttack.Flush</c>.</summary>
    public Action FlushDeaths { get; set; }

    /// <summary>The shift/control/alt state, for the range and sight checks behind them.</summary>
    public Func<int> ShiftState { get; set; } = () => 0;

    /// <summary>Whether the forgiving form of the look/use checks is in force.</summary>
    public bool Lenient { get; set; }

    /// <summary>The gob the last attack-mode click struck, or -1.</summary>
    public int HitActor { get; private set; } = -1;

    /// <summary>The range the last strike was made across.</summary>
    public int HitDistance { get; private set; }

    /// <summary>The mode name, for traces.</summary>
    public static string ModeName(int mode) => (InputMode)(short)mode switch
    {
        InputMode.Walk => "Walk",
        InputMode.Look => "Look",
        InputMode.Use => "Use",
        InputMode.Attack => "Attack",
        InputMode.Target => "Target",
        _ => "?",
    };

    public CombatCommands(GameWorld world)
    {
        _world = world;
    }

    /// <summary>
    /// The active actor: the selected party member outside a running turn, otherwise the cursor source.
    /// </summary>
    public int ActiveActor =>
        Combat is OutOfCombat or CombatStart
        && _world.Registers.SelectedActor is >= 0 and < 4
        ? _world.Registers.SelectedActor
        : (ushort)_world.Engine.Input.CursorSource;

    private int Mode => _world.Engine.Input.UpdateMode;

    private int Combat => _world.Registers.Mode;

    /// <summary>Whether the player gets to decide this click (sub_31D90).</summary>
    public bool AcceptsClicks()
    {
        // Outside a running turn, every click belongs to the player.
        if (Combat is OutOfCombat or CombatStart)
        {
            return true;
        }
        var turnActor = _world.CombatState.TurnActor;
        // Only handles 0 to 3 are party members. The short cast makes 0xFFFF read as -1, so it is
        // refused, and NoActor (9999) is refused by the upper bound.
        if ((short)turnActor >= 4 || (short)turnActor < 0)
        {
            return false;
        }

        // Bit 0x20 of byte 33 marks a member run by the computer, so its clicks are dropped.
        return (CombatByte(turnActor, 33) & NotPlayerControlled) == 0;
    }

    /// <summary>A left click on the scene, under the mode the engine holds. The position is
    /// screen space: the viewport origin is folded in before any of it is read against the
    /// world.</summary>
    public ClickResult LeftClick(int screenX, int screenY)
    {
        if (!AcceptsClicks())
        {
            return ClickResult.Ignored;
        }

        // Every mode handler receives screen coordinates. Unknown modes do nothing.
        return (InputMode)(short)Mode switch
        {
            InputMode.Walk => Walk(screenX, screenY),
            InputMode.Look => Examine(screenX, screenY),
            InputMode.Use => ActAt(screenX, screenY),
            InputMode.Attack => Attack(screenX, screenY),
            InputMode.Target => Target(screenX, screenY),
            _ => ClickResult.Ignored,
        };
    }

    private ClickResult Walk(int screenX, int screenY)
    {
        // In combat, a click on the active actor itself opens the command menu instead of walking.
        if (Combat != OutOfCombat)
        {
            HitActor = HitTest(screenX, screenY) ?? -1;
            if (HitActor == ActiveActor)
            {
                CommandMenu();
                return ClickResult.Menu;
            }
        }
        var actor = ActiveActor;
        var result = Order(actor, screenX, screenY);
        // Once the actor stands off-frame the view follows it.
        var (actorX, actorY) = _world.Actors.CachedPosition(actor);
        // The actor is recentred only once it leaves the view, not on every click.
        if (!_world.Engine.View.ContainsStrictly(actorX, actorY))
        {
            _world.Engine.View.CenterOn(actor, 1);
        }

        return result;
    }

    /// <summary>sub_31ED0's ordering half: the hit and the walk-to-creature range component.</summary>
    public ClickResult Order(int actor, int screenX, int screenY)
    {
        // The ushort cast sends negative handles past 320 as well, so they are ignored.
        if ((ushort)actor >= 320)
        {
            return ClickResult.Ignored;
        }

        var view = _world.Engine.View;
        // A tile is 16 pixels wide. Screen (40,8) with the view at (160,32) is tile (12,2).
        var tileX = (screenX + view.X) / 16;
        var tileY = (screenY + view.Y) / 16;
        // A flagged tile takes no walk order unless a creature becomes the target.
        var lastFlag = RegionGrid.GetFlag40(_world.Map, (short)tileX, (short)tileY) != 0;
        int target;

        // Only a party member ordering toward a combatant above slot 4 walks to a creature. Any
        // other click walks to a tile.
        if (actor < 4
            && HitTest(screenX, screenY) is { } hit
            && IsCombatant(hit)
            && hit > 4)
        {
            // When the target is adjacent (footprint distance 1 or less) during combat, a hostile
            // target is struck at once and no walk order is issued.
            if (_world.PathService.FootprintDistance(actor, hit) <= 1 && Combat != OutOfCombat)
            {
                var combat = _world.CombatRecords.CombatantOf(hit);
                if (combat[29] == HostileAttitude)
                {
                    if (AttackHandler == null)
                        throw new ScriptUnsupportedException("The attack sub_28BF2 is not connected.");
                    AttackHandler(actor, hit, 1);
                    return ClickResult.Attacked;
                }
            }

            // A creature becomes the target only when there is a tile to stand on near it. That
            // also lifts the flagged-tile refusal.
            if (_world.PathService.BestTileNear(hit, actor, out _, out _))
            {
                target = hit;
                lastFlag = false;
            }
            else
            {
                target = 0;
            }
        }
        else
        {
            target = 0;
        }

        // A flagged tile with no creature target takes no order at all.
        if (lastFlag)
        {
            return ClickResult.Ignored;
        }

        if (target != 0)
        {
            // The walk-to-creature range is the little-endian short at offset 2 of the actor's
            // order record.
            var range = BinaryPrimitives.ReadInt16LittleEndian(_world.Orders.Record(actor)[2..]);
            _world.Orders.Issue(actor, WalkToCreature, unchecked((short)target), range);
        }
        else
        {
            _world.Orders.Issue(actor, OrderKind.Coordinate, unchecked((short)tileX), unchecked((short)tileY));
        }
        // The path runs at once, so the step check below reads the new path.
        _world.PathService.Run(actor, true);

        // Only handles below 48 are told that there is no path.
        if (actor < 48 && _world.Paths.Step(actor, 0) == NoPath)
        {
            _world.Notice(OriginalText.Get(OriginalMessage.NoPathFromHere));
        }

        return target != 0 ? ClickResult.ToCreature : ClickResult.ToTile;
    }

    /// <summary>One swing at the clicked actor.</summary>
    private ClickResult Attack(int screenX, int screenY)
    {
        var active = ActiveActor;
        // An actor still moving cannot swing. Handles of 320 and above skip the movement check.
        if ((ushort)active < 320 && _world.Actors.IsMoving(active))
        {
            return ClickResult.Ignored;
        }

        HitActor = HitTest(screenX, screenY) ?? -1;
        // A click on nothing or on the attacker itself takes no action.
        if (HitActor == -1 || HitActor == active)
        {
            return ClickResult.Ignored;
        }

        var (activeX, activeY) = TileOf(active);
        var (hitX, hitY) = TileOf(HitActor);
        // A blocked line drops the click before any actions are granted or any attitude is
        // changed.
        if (_world.Obstructed(activeX, activeY, hitX, hitY))
        {
            return ClickResult.Ignored;
        }

        HitDistance = _world.PathService.FootprintDistance(active, HitActor);
        // Outside combat, the attacker is granted actions (mode 2) before the swing.
        if (Combat == OutOfCombat)
        {
            _world.CombatState.GrantActions(active, 2);
        }

        // A struck combatant turns hostile before the swing.
        if (HitActor >= 4 && _world.Objects.Entry(HitActor) is { Kind: ObjectKind.Combatant } entry)
        {
            // The write goes by pool index (entry.Index), not by handle.
            WriteCombatByte(entry.Index, 29, HostileAttitude);
        }

        // An unwired handler throws. It never silently skips the swing.
        if (AttackHandler == null)
            throw new ScriptUnsupportedException("The attack sub_28BF2 is not connected.");
        AttackHandler(active, HitActor, HitDistance);

        return ClickResult.Attacked;
    }

    /// <summary>Look at the clicked gob.</summary>
    private ClickResult Examine(int screenX, int screenY)
    {
        HitActor = HitTest(screenX, screenY) ?? -1;
        if (HitActor == -1)
        {
            return ClickResult.Ignored;
        }

        var (tileX, tileY) = TileOf(HitActor);
        // A refused look still reports ObjectAction, after a notice, so the click counts as used.
        if (!InSightAndReach(tileX, tileY, checkSight: true))
        {
            return ClickResult.ObjectAction;
        }

        ObjectActions.Examine(_world.Registers.SelectedActor, HitActor, screenX, screenY);

        // A pending use-on lets the player finish it with a click.
        if (ObjectActions.UseWithPending)
        {
            SetMode(3);
        }

        return ClickResult.ObjectAction;
    }

    /// <summary>Act on a tile or an object. The actor's moves are not spent.</summary>
    private ClickResult ActAt(int screenX, int screenY)
    {
        var hit = HitTest(screenX, screenY);
        HitActor = hit ?? -1;
        var view = _world.Engine.View;
        var worldX = screenX + view.X;
        var worldY = screenY + view.Y;
        // Shifting right by 4 gives the 16-pixel tile, as TileOf does.
        var tileX = worldX >> 4;
        var tileY = worldY >> 4;
        // The sight check is skipped only when the hit is a handle from 0 to 3. Empty tiles and
        // other gobs are checked.
        var checkSight = HitActor is >= 4 or -1;

        if (!InSightAndReach(tileX, tileY, checkSight))
        {
            return ClickResult.ObjectAction;
        }

        // A handled act sets the input directly. An unhandled one only saves a mode.
        if (ObjectActions.ActAt(_world.Registers.SelectedActor, screenX, screenY, worldX, worldY))
        {
            _world.Engine.Input.Set(3);
        }
        else
        {
            SetMode(2);
        }

        return ClickResult.ObjectAction;
    }

    private bool InSightAndReach(int tileX, int tileY, bool checkSight)
    {
        var (actorX, actorY) = TileOf(_world.Registers.SelectedActor);
        // Sight is checked before reach, so a click that is both blocked and far reports only the
        // sight notice.
        if (checkSight && _world.Obstructed(actorX, actorY, tileX, tileY) && !Forgiven())
        {
            _world.Notice(OriginalText.Get(OriginalMessage.NoLineOfSight));

            return false;
        }

        // Both checks pass without a notice when Forgiven() holds.
        if (GameWorld.Distance(actorX, actorY, tileX, tileY, _world.DistanceCells) > WalkRange && !Forgiven())
        {
            _world.Notice(OriginalText.Get(OriginalMessage.TooFarAway));

            return false;
        }

        return true;
    }

    /// <summary>
    /// Only the low two bits (shift, control) count, and only when Lenient is set.
    /// </summary>
    private bool Forgiven() => (ShiftState() & ShiftOrControl) != 0 && Lenient;

    /// <summary>sub_31D00: a cast's target click.</summary>
    private ClickResult Target(int screenX, int screenY)
    {
        var view = _world.Engine.View;
        // Targeting takes world coordinates, not screen coordinates.
        _world.Targeting.Click(screenX + view.X, screenY + view.Y);
        if (Combat != OutOfCombat)
        {
            // sub_32A12(actor, mode 0): the cast ends the turn.
            _world.CombatState.GrantActions(ActiveActor, 0);

            // With no flush wired, the deaths are left for later.
            FlushDeaths?.Invoke();
        }

        return ClickResult.Targeted;
    }

    // ---- mode cycling -----------------------------------------------------------------------

    /// <summary>sub_31860's Tab: walk -> attack -> look -> use (when pending) -> walk.</summary>
    public bool CycleMode(int sceneMode)
    {
        // During a turn, cycling is refused above handle 4. TurnActor reset to 9999 also refuses
        // it.
        if (Combat is not (OutOfCombat or CombatStart) && (short)_world.CombatState.TurnActor > 4)
        {
            return false;
        }

        if (sceneMode != SceneActive)
        {
            // The original cycles only while the scene is active.
            return false;
        }

        // Use is reachable only from Look with a use-on pending. Target cancels its targeting
        // before it falls back to Walk.
        switch ((InputMode)(short)Mode)
        {
            case InputMode.Walk:
                SetModeWord(InputMode.Attack);

                break;
            case InputMode.Look:
                SetModeWord(ObjectActions.UseWithPending ? InputMode.Use : InputMode.Walk);

                break;
            case InputMode.Attack:
                SetModeWord(InputMode.Look);
                break;

            case InputMode.Target:
                _world.Targeting.Cancel();
                SetModeWord(InputMode.Walk);

                break;

            default:
                SetModeWord(InputMode.Walk);

                break;
        }

        return true;
    }

    /// <summary>
    /// Both the stored word and the applied mode are set, so Mode reads back the new value.
    /// </summary>
    private void SetModeWord(InputMode mode)
    {
        _world.Engine.Input.UpdateMode = (short)mode;
        _world.Engine.Input.Apply((short)mode);
    }

    /// <summary>
    /// Saves the mode without applying it, unlike SetModeWord.
    /// </summary>
    private void SetMode(short mode) => _world.Engine.Input.SaveMode(mode);

    // ---- the command menu -------------------------------------------------------------------

    /// <summary>
    /// sub_31860: the active actor's command menu, at the gob's top-left.
    /// </summary>
    public int CommandMenu()
    {
        var actor = ActiveActor;
        var (spriteX, spriteY) = _world.Actors.SpriteOrigin(actor);
        // Sprite origin minus the view origin gives screen space.
        return CommandMenu(spriteX - _world.Engine.View.X, spriteY - _world.Engine.View.Y);
    }

    public int CommandMenu(int screenX, int screenY)
    {
        var actor = ActiveActor;
        // Latin-1 maps each byte to one character, so the length check counts bytes.
        var name = Encoding.Latin1.GetString(_world.Objects.NameString(actor));
        var title = $"END {name}'s MOVE";
        // "END " and "'s MOVE" take 11 characters, so names longer than 9 characters fall back to
        // "END MOVE".
        if (title.Length > MaxTitle)
        {
            title = "END MOVE";
        }

        var (artX, artY) = _world.Actors.CachedPosition(actor);
        var view = _world.Engine.View;
        // If the actor is off view, the view moves, so the screen position is worked out again
        // after centring.
        if (!view.ContainsStrictly(artX, artY))
        {
            view.CenterOn(actor, 1);
            var (spriteX, spriteY) = _world.Actors.SpriteOrigin(actor);
            screenX = spriteX - view.X;
            screenY = spriteY - view.Y;
        }

        string[] choices = ["GUARD", "WAIT", "END TURN"];
        // A placed menu rises beside the actor, with the scene held while it is up.
        var placed = _world.PlacedButtonMenuHost;
        int choice;
        if (placed != null)
        {
            var (actorWidth, actorHeight) = _world.Actors.BitmapSize(actor);
            var left = PopupPlacement.Horizontal(screenX, actorWidth, PopupWidth);
            var top = PopupPlacement.Vertical(screenY, actorHeight, PopupHeight);
            // The scene is held only while the placed menu is up.
            _world.SuspendScene();
            choice = placed(left, top, title, choices);
            _world.ResumeScene();
        }
        else
        {
            choice = _world.CombatHost.Menu(title, choices);
        }

        switch (choice)
        {
            case GuardChoice:
                Guard(actor);
                break;
            case WaitChoice:
                Wait(actor);
                break;
            case EndTurnChoice:
                // Granting 0 actions ends the turn.
                _world.CombatState.GrantActions(actor, 0);
                break;
        }

        _world.CombatHost.Redraw();

        return choice;
    }

    /// <summary>
    /// The order sets: the actor's turn is deferred as a guard or as a wait.
    /// </summary>
    public void Guard(int actor) => _world.Flow.Order.Delay(actor, 1);

    public void Wait(int actor) => _world.Flow.Order.Delay(actor, 2);

    private (int X, int Y) TileOf(int actor)
    {
        var (posX, posY) = _world.Actors.CachedPosition(actor);
        return (posX >> 4, posY >> 4);
    }

    private bool IsCombatant(int actor) => _world.Objects.Entry(actor).Kind == ObjectKind.Combatant;

    private byte CombatByte(int handle, int offset)
    {
        var entry = _world.Objects.Entry(handle);
        var stride = _world.Objects.Layout.Stride(ObjectKind.Combatant);

        // With stride s, index 3 and offset 33 read byte 3s+33 of the pool.
        return _world.Objects.Pool(ObjectKind.Combatant)[entry.Index * stride + offset];
    }

    /// <summary>
    /// Takes a pool index, not a handle, unlike CombatByte.
    /// </summary>
    private void WriteCombatByte(int index, int offset, byte value)
    {
        var stride = _world.Objects.Layout.Stride(ObjectKind.Combatant);
        _world.Objects.Pool(ObjectKind.Combatant)[index * stride + offset] = value;
    }
}
