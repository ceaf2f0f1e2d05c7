/*
 * Routes input from the party HUD and the shown character screen, and acts on the world through
 * `_world` and on the window, audio and menus through `_services`. `Main` turns key words into
 * commands. These cover screen switching, save and load, quitting, combat orders, audio and
 * animation toggles, and a set of actions gated by `CombatInput.Lenient`. `Portrait` opens a popup
 * menu for a party slot. An empty slot gets create or add actions; a filled slot gets edit or
 * rename, removal and classes. `Strip` handles the status strip's name box, screen buttons, exit
 * and party buttons, leader portraits and computer toggles. Button states, popup menus and text
 * drawing all target the window `_services.Active()` returns, so most of them do nothing when no
 * window is shown.
 */
namespace DarkSun.Core.World.Inventory;

using System;
using System.Buffers.Binary;
using System.Text;
using DarkSun.Core.Frontend;
using DarkSun.Core.Objects;
using DarkSun.Core.Text;
using DarkSun.Core.World;
using DarkSun.Core.World.Combat;
using DarkSun.Core.World.PartyScreens;

/// <summary>The canonical HUD controller, by control ID.</summary>
public sealed class HudCallbacks(GameWorld world, HudServices services) : IHudCallbacks
{
    /// <summary>The sentinel passed as the inventory's second owner.</summary>
    public const int NoSecondOwner = 9999;
    /// <summary>The control of the statistics box button.</summary>
    public const int StatisticsButton = 10300;
    /// <summary>The control of the inventory box button.</summary>
    public const int InventoryButton = 11304;
    /// <summary>The control of the spells box button.</summary>
    public const int SpellsButton = 11305;
    /// <summary>The control of the effects box button.</summary>
    public const int BarEffectsButton = 11306;
    /// <summary>The control of the automap button.</summary>
    public const int MapButton = 10305;
    /// <summary>The control of the first member's portrait button.</summary>
    public const int FirstPortrait = 11300;
    /// <summary>The control that shows description texts.</summary>
    public const int DescriptionControl = 11270;
    /// <summary>The control state of a pressed button.</summary>
    public const int Pressed = 4;
    /// <summary>The control state of a released button.</summary>
    public const int Released = 5;
    /// <summary>The input mode restored after a portrait menu.</summary>
    public const int SceneInputMode = 4;
    private const int WaitCursor = 1;
    /// <summary>
    /// Both dependencies are checked once here, so no member below tests them for null again.
    /// </summary>
    private readonly GameWorld _world = world ?? throw new ArgumentNullException(nameof(world));
    private readonly HudServices _services = services ?? throw new ArgumentNullException(nameof(services));

    /// <summary>Runs game scripts, saves, status messages, and the screen selection, coupled to the app.</summary>
    private HudActions Do => _services.Do;

    /// <summary>The shown screen window's widget tree, or null outside one.</summary>
    private GuiControls? Controls => _services.Active()?.Controls;

    /// <summary>The shown screen window's content band.</summary>
    private IWindowCanvas? Canvas
    {
        get
        {
            GuiOpenWindow? window = _services.Active();
            return window == null ? null : _services.Screen.Canvas(window);
        }
    }

    /// <summary>
    /// Every `Text` lookup goes through this, so any labelled menu or notice throws until the
    /// interface tables are loaded.
    /// </summary>
    private PartsData Data => _world.InterfaceData
        ?? throw new InvalidOperationException("The interface data is not loaded (LoadExecutableTables).");

    /// <summary>
    /// Identifies the one character screen whose box button and message handler are in play.
    /// </summary>
    private enum Shown { None, Statistics, Spells, Effects, Inventory }

    /// <summary>The character screen that is shown, if any.</summary>
    private Shown Screen
    {
        // Checks run in a fixed order, and the first match wins. If the statistics screen is open,
        // that hides any open spell or effect window. Inventory is only reported when neither of
        // those windows exists.
        get
        {
            if (_world.Screens.Open == CharacterScreen.Statistics)
            {
                return Shown.Statistics;
            }
            if (_world.SpellWindow.Window != null)
            {
                return Shown.Spells;
            }
            if (_world.EffectScreen.Window != null)
            {
                return Shown.Effects;
            }
            return _world.Screens.Open == CharacterScreen.Inventory ? Shown.Inventory : Shown.None;
        }
    }

    /// <summary>The member the shown screen displays.</summary>
    private short Selected => _world.Inventory.State.SelectedActor;

    /// <summary>
    /// Silently does nothing when no window is active, so callers may press or release buttons
    /// without checking first.
    /// </summary>
    private void State(int control, int state) => Controls?.SetState(control, state);

    private string Text(int offset) => Data.Text(offset);

    /// <summary>
    /// The member name is the C string in bytes 40–57 of the combatant record; `CommitName` writes
    /// at most the first 15 of them.
    /// </summary>
    private static string NameOf(ReadOnlySpan<byte> combat) => GameText.CString(combat.Slice(40, 18));

    private void Present() => _services.Screen.Display.Present();

    /// <summary>
    /// Puts back the help idle callback and `SceneInputMode` after a popup menu that did not hand
    /// control to another screen.
    /// </summary>
    private void RestoreScreen()
    {
        _services.Screen.Dispatcher.SetIdleCallback(ScreenOpening.Help(_world));
        _services.Screen.SetInputMode(SceneInputMode);
    }

    /// <summary>
    /// Scans all four party slots. A slot counts only when word 6 of its combatant record is
    /// nonzero and signed byte 28 is zero. For such a slot, byte 28 is set to 1. Other values of
    /// byte 28 are left alone.
    /// </summary>
    private void ReviveMembers()
    {
        CombatRecords records = _world.CombatRecords;
        for (int i = 0; i < 4; i++)
        {
            Span<byte> combat = records.Combatant(i);
            if (CombatRecords.Word(combat, 6) != 0 && (sbyte)combat[28] == 0)
            {
                combat[28] = 1;
            }
        }
    }

    /// <summary>
    /// Resumes the scene, then refreshes and presents the display, so the scene is redrawn before
    /// returning.
    /// </summary>
    private void LeaveScreens()
    {
        _world.ResumeScene();
        _services.Screen.Gui.RefreshDisplay();
        Present();
    }

    /// <summary>The screen control's message dispatch by key.</summary>
    public int Main(GuiMessage message, Action? close)
    {
        // Several cases list both a key word and the same word with bit 0x20 set, so either form
        // reaches the handler. Every path returns 0.
        switch (message.KeyWord)
        {
            case 0x11B: case 0x2D00: case 0x2E03: case 0x3D00:
                Quit(message.KeyWord, close);
                break;
            case 0x231: case 0x332: case 0x433: case 0x534: case 0x3920:
                ForwardToScreen(message);
                break;
            case 0x0D3D:
                Memory();
                break;
            case 0x0F09:
                close?.Invoke();
                Do.OpenCommandBar();
                break;
            case 0x1051: case 0x1051 | 0x20:
                CommandMenu(close);
                break;
            case 0x1157: case 0x1157 | 0x20:
                Command(WaitFormat, WaitCommand);
                break;
            case 0x2247: case 0x2247 | 0x20:
                Command(GuardFormat, Guard);
                break;
            case 0x1454: case 0x1454 | 0x20:
                Cheat(message.KeyWord, close);
                break;
            case 0x1E41: case 0x1E41 | 0x20: case 0x4000:
                ToggleAnimations();
                break;
            case 0x1F53: case 0x1F53 | 0x20:
                // Gated by `Lenient`. It adds `ClockStep` to the 16-bit clock, which wraps, for
                // example 65000 + 1000 stores 464.
                if (_world.CombatInput.Lenient)
                {
                    _world.Registers.Time = (ushort)(_world.Registers.Time + ClockStep);
                }
                break;
            case 0x2348: case 0x2348 | 0x20:
                Centre();
                break;
            case 0x324D: case 0x324D | 0x20:
                // Gated by `Lenient`. It rebuilds the rest cache entry for each of the four slots.
                if (_world.CombatInput.Lenient)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        _world.Rest.Cache.Rebuild(i);
                    }
                }
                break;
            case 0x353F:
                Pointer();
                break;
            case 0x3B00:
                Save(close);
                break;
            case 0x3C00:
                Load(close);
                break;
            case 0x3E00:
                ToggleMusic();
                break;
            case 0x3F00:
                ToggleEffects();
                break;
            default:
                // Any unlisted key word falls through to the shortcut letters, which are matched
                // on the low byte only.
                Letter(message.KeyWord, close);
                break;
        }
        return 0;
    }

    /// <summary>Escape with a window revives members and leaves to the title or the scene; otherwise asks whether to save and quit, quit, or continue.</summary>
    private void Quit(int key, Action? close)
    {
        // The early leave happens only when a window close action exists and the key is exactly
        // 0x11B. In that case no menu is shown, and `SceneMode` 0 goes to the title instead of
        // back to the scene.
        if (close != null && key == 0x11B)
        {
            close();
            ReviveMembers();
            if (_world.SceneMode == 0)
            {
                Do.Title(0);
            }
            else
            {
                LeaveScreens();
            }
            return;
        }
        bool combat = _world.Registers.Mode != 0;
        // In combat the first entry is null and the title text changes. Choices 2 and 3 still map
        // to quit and cancel, so the `switch` below needs no combat check.
        int pick = _services.Menu(
            MenuPlaceX, MenuPlaceY,
            this.Text(combat ? QuitCombatTitle : QuitTitle), 1,
            [combat ? null : this.Text(QuitSaveLabel), this.Text(QuitLabel), this.Text(CancelLabelOffset)]);
        switch (pick)
        {
            case 1:
                // Save and quit: the window closes, `Stop` runs, and then `SaveGame` runs, in that
                // order.
                close?.Invoke();
                Do.Stop();
                Do.SaveGame();
                break;
            case 2:
                close?.Invoke();
                // Quit without saving clears the modal loop flag rather than calling a stop
                // routine.
                _world.Screens.ModalLoopRunning = false;
                break;
            default:
                // Cancel, or any other result, re-shows the active window when there was one to
                // close, because the menu may have covered it.
                if (close != null)
                {
                    GuiOpenWindow? shown = _services.Active();
                    if (shown != null)
                    {
                        _services.Screen.Gui.ShowWindow(shown);
                    }
                }
                break;
        }
    }

    /// <summary>The member keys, passed to the shown screen as portrait button messages.</summary>
    private void ForwardToScreen(GuiMessage message)
    {
        if (_services.Active() == null)
        {
            return;
        }
        // Key 0x3920 targets the currently selected member's portrait, for example `Selected` 2
        // gives control 11302. The other four keys map to fixed slots 0–3 in order.
        int control = message.KeyWord switch
        {
            0x3920 => FirstPortrait + Selected,
            0x231 => FirstPortrait,
            0x332 => FirstPortrait + 1,
            0x433 => FirstPortrait + 2,
            _ => FirstPortrait + 3,
        };
        // Rewrites the message into a portrait control message. Word 0 becomes 2, word 1 becomes
        // the control ID, and word 9 becomes 8 for key 0x3920 or 7 for the slot keys. `Portrait`
        // only opens its menu when word 9 is at least 8.
        GuiMessage translated = message.WithWord(0, 2)
            .WithWord(1, (ushort)control)
            .WithWord(9, (ushort)(message.KeyWord == 0x3920 ? 8 : 7));
        // With `Shown.None` no handler is called, so the translated message is dropped.
        switch (Screen)
        {
            case Shown.Statistics: Do.StatisticsMessage(translated); break;
            case Shown.Spells: Do.SpellMessage(translated); break;
            case Shown.Effects: Do.EffectMessage(translated); break;
            case Shown.Inventory: Do.InventoryMessage(translated); break;
        }
    }

    /// <summary>Releases the shown screen's box button, and reports whether a screen was shown.</summary>
    private bool ReleaseShownScreenButton()
    {
        // The true result tells `OpenMemberScreen` to keep using the screen's member instead of
        // the scene's selected actor.
        switch (Screen)
        {
            case Shown.Statistics: State(StatisticsButton, Released); return true;
            case Shown.Spells: State(SpellsButton, Released); return true;
            case Shown.Effects: State(BarEffectsButton, Released); return true;
            case Shown.Inventory: State(InventoryButton, Released); return true;
            default: return false;
        }
    }

    /// <summary>Presses the button of a shortcut letter.</summary>
    private void PressLetterButton(int letter)
    {
        // Only visual feedback. There is no case for 'p', so the options shortcut presses no
        // button.
        switch (letter)
        {
            case 'o': State(MapButton, Pressed); break;
            case 'c': case 'u': State(SpellsButton, Pressed); break;
            case 'i': State(InventoryButton, Pressed); break;
            case 'v': State(StatisticsButton, Pressed); break;
            case 'e': State(BarEffectsButton, Pressed); break;
        }
    }

    /// <summary>The free-memory notices.</summary>
    private void Memory()
    {
        _world.Notice(this.Text(MemoryNotice));
        // The format text is turned into Latin-1 bytes, filled with the free memory as a double
        // word, and decoded back to text.
        _world.Notice(Encoding.Latin1.GetString(
            PrintfFormatter.Format(Encoding.Latin1.GetBytes(this.Text(MemoryFormat)), FormatArgument.DoubleWord(Do.FreeMemory()))));
    }

    /// <summary>Opens the character's command menu while in combat.</summary>
    private void CommandMenu(Action? close)
    {
        // Checked before `close` runs, so with cursor source 4 or higher the window stays open and
        // nothing happens.
        if (_world.Engine.Input.CursorSource >= 4)
        {
            return;
        }
        close?.Invoke();
        if (_world.Registers.Mode != 0)
        {
            _world.CombatInput.CommandMenu();
        }
    }

    /// <summary>
    /// Needs combat mode and a cursor below 4. It announces the order with the cursor member's name
    /// and then queues `command` (`Guard` 1 or `WaitCommand` 2) through `Delay` for that member.
    /// </summary>
    private void Command(int format, int command)
    {
        short cursor = _world.Engine.Input.CursorSource;
        if (_world.Registers.Mode == 0 || cursor >= 4)
        {
            return;
        }
        _world.Notice(PrintfFormatter.Format(this.Text(format),
            NameOf(_world.CombatRecords.Combatant(cursor))));
        _world.Flow.Order.Delay(cursor, command);
    }

    /// <summary>
    /// Does nothing unless `Lenient` is set. Key 0x1454 sets the 32-bit little-endian value at the
    /// start of `CharacterOf(i)` to `TopExperience` for each of the first four object entries whose
    /// kind is `Combatant`, then refreshes. The bit 0x20 form of the key calls `ForceLevels`
    /// instead.
    /// </summary>
    private void Cheat(int key, Action? close)
    {
        if (!_world.CombatInput.Lenient)
        {
            return;
        }
        close?.Invoke();
        if (key == 0x1454)
        {
            CombatRecords records = _world.CombatRecords;
            for (int i = 0; i < 4; i++)
            {
                if (_world.Objects.Entry(i).Item1 == ObjectKind.Combatant)
                {
                    BinaryPrimitives.WriteInt32LittleEndian(records.CharacterOf(i), TopExperience);
                }
            }
            _world.Flow.End.Refresh();
        }
        else
        {
            Do.ForceLevels();
        }
    }

    /// <summary>
    /// Flips `AnimationMode` between 0 and 1. Any nonzero value first becomes 0. The notice and
    /// camera steps follow the new value: 4, 4, 16, 16 when on, and 16 on all four when off.
    /// </summary>
    private void ToggleAnimations()
    {
        CombatState state = _world.CombatState;
        state.AnimationMode = (short)(state.AnimationMode == 0 ? 1 : 0);
        _world.Notice(this.Text(state.AnimationMode != 0 ? AnimationsOnNotice : AnimationsOffNotice));
        if (state.AnimationMode != 0)
        {
            _world.Camera.SetSteps(4, 4, 16, 16);
        }
        else
        {
            _world.Camera.SetSteps(16, 16, 16, 16);
        }
    }

    /// <summary>
    /// Works only with a cursor member below 4 and `SceneMode` exactly 1. The view is centred on
    /// that member before and after three highlight calls for the registered selected actor.
    /// </summary>
    private void Centre()
    {
        short cursor = _world.Engine.Input.CursorSource;
        if (cursor >= 4 || _world.SceneMode != 1)
        {
            return;
        }
        _world.Engine.View.CenterOn(cursor, 1);
        for (int i = 0; i < 3; i++)
        {
            Do.Highlight(_world.Registers.SelectedActor);
        }
        _world.Engine.View.CenterOn(cursor, 1);
    }

    /// <summary>
    /// Gated by `Lenient`. It reports the region, the selected actor's cached tile, and the tile
    /// under the pointer.
    /// </summary>
    private void Pointer()
    {
        if (!_world.CombatInput.Lenient)
        {
            return;
        }
        (int x, int y) = Do.Pointer();
        (ushort plotX, ushort plotY) = _world.Actors.CachedPosition(_world.Registers.SelectedActor);
        Viewport view = _world.Engine.View;
        // Plot positions shift right by `TileShift`, so 200 gives tile 12. Screen positions add
        // the view origin and divide by 16, so view X 100 plus pointer 60 gives 160/16 = 10.
        _world.Notice(PrintfFormatter.Format(this.Text(PointerFormat),
            _world.Region, (short)(plotX >> TileShift), (short)(plotY >> TileShift),
            (short)((short)(view.X + x) / 16), (short)((short)(view.Y + y) / 16)));
    }

    private void Save(Action? close)
    {
        // Saving is refused during combat with a notice, and the window stays open. `Load` below
        // has no such check.
        if (_world.Registers.Mode != 0)
        {
            _world.Notice(this.Text(NoSaveNotice));
            return;
        }
        PressCommandButton();
        close?.Invoke();
        Do.SaveGame();
    }

    private void Load(Action? close)
    {
        PressCommandButton();
        close?.Invoke();
        Do.LoadGame();
    }

    /// <summary>
    /// The command button is pressed only as feedback while the command bar is open.
    /// </summary>
    private void PressCommandButton()
    {
        if (_world.CommandBar.IsOpen)
        {
            State(CommandButton, Pressed);
        }
    }

    private void ToggleMusic()
    {
        // Flips music between 0 and 1 and keeps the sound setting. The notice reads `MusicSetting`
        // after `Apply`.
        _services.Audio.Apply(_services.Audio.MusicSetting == 0 ? 1 : 0,
            _services.Audio.SoundSetting);
        _world.Notice(this.Text(_services.Audio.MusicSetting != 0 ? MusicOnNotice : MusicOffNotice));
    }

    /// <summary>
    /// Flips the sound setting and keeps music. When music is enabled, the confirmation track plays
    /// only if sound ends up on. The "on" notice is shown even when sound was just turned off. When
    /// music is disabled, the "sound off" notice appears instead.
    /// </summary>
    private void ToggleEffects()
    {
        _services.Audio.Apply(_services.Audio.MusicSetting,
            _services.Audio.SoundSetting == 0 ? 1 : 0);
        if (_services.Music.Enabled)
        {
            if (_services.Audio.SoundSetting != 0)
            {
                _services.Sound.PlayTrack(EffectsTrack, _services.Audio.EffectsVolume);
            }
            _world.Notice(this.Text(EffectsOnNotice));
        }
        else
        {
            _world.Notice(this.Text(SoundOffNotice));
        }
    }

    private void Letter(int key, Action? close)
    {
        // ORs in bit 0x20 and keeps the low byte, so a key word whose low byte is 0x49 ('I')
        // becomes 0x69 ('i'), and both cases match.
        int letter = (key | LowerCase) & LetterMask;
        switch (letter)
        {
            case 'o':
            case 'p':
                // Map and options open only when `SceneMode` is nonzero. The other letters open in
                // any mode.
                if (_world.SceneMode != 0)
                {
                    OpenMemberScreen(letter, close);
                }
                break;
            case 'c': case 'e': case 'i': case 'u': case 'v':
                OpenMemberScreen(letter, close);
                break;
        }
    }

    private void OpenMemberScreen(int letter, Action? close)
    {
        // With cursor source 4 or higher, no button changes and no screen opens.
        if (_world.Engine.Input.CursorSource >= 4)
        {
            return;
        }
        bool keepWindow = false;
        if (_services.Active() != null)
        {
            // With a window shown, the old screen's box button is released and the letter's button
            // is pressed. This is presented before `close`, so the change is visible while the
            // next screen loads.
            keepWindow = ReleaseShownScreenButton();
            PressLetterButton(letter);
            Present();
        }
        close?.Invoke();
        // Chooses the member: the member the shown screen displayed if a character screen was up,
        // otherwise the scene's selected actor.
        short member = keepWindow ? Selected : _world.Registers.SelectedActor;
        switch (letter)
        {
            case 'v':
                _world.Screens.OpenStatistics(member);
                break;
            case 'i':
                _world.Screens.OpenInventory(member, NoSecondOwner);
                break;
            case 'c': case 'u':
                Do.Spells(member);
                break;
            case 'e':
                Do.Effects(member);
                break;
            case 'o':
                _world.Automap.Open();
                break;
            case 'p':
                Do.Options();
                break;
        }
    }

    /// <summary>A portrait click: an empty slot offers New, Add and Cancel; a member offers Edit or Name, Remove, and Classes or Cancel.</summary>
    public int Portrait(GuiMessage message, Action? close)
    {
        // The portrait is selected and highlighted for every message. Only messages with word 9 at
        // least 8 go on to the menu.
        _world.HudText.SelectPortrait(message.ControlId);
        if (message[9] < 8)
        {
            Present();
            return 0;
        }
        short member = Selected;
        int x, y;
        // Inventory popups sit in a column at X 13, one row per member, for example member 2 gives
        // Y 2·48+39 = 135. Other screens use a 2×2 grid, for example member 3 gives X 105 and Y
        // 90+40 = 130.
        if (_world.Screens.Open == CharacterScreen.Inventory)
        {
            x = InventoryColumn;
            y = member * InventoryRowStep + InventoryRow;
        }
        else
        {
            x = (member & 1) != 0 ? OddColumn : EvenColumn;
            y = (member > 1 ? LowerRow : UpperRow) + RowMargin;
        }
        // Both coordinates are then adjusted by `PopupPlacement` within the given limits and spans
        // before use.
        x = PopupPlacement.Horizontal(x, LeftLimit, LeftSpan);
        y = PopupPlacement.Vertical(y, 0, TopSpan);
        // Word 16 of the character record being zero marks the slot as empty.
        if (CombatRecords.Word(_world.CombatRecords.Character(member), 16) == 0)
        {
            return EmptySlot(member, x, y, close);
        }
        return Member(member, x, y, close);
    }

    private int EmptySlot(short member, int x, int y, Action? close)
    {
        // Empty slots cannot be filled while the screen reports a party mode; only a notice is
        // shown.
        if (_services.Screen.PartyMode() != 0)
        {
            _world.Notice(this.Text(PartyModeNotice));
            return 0;
        }
        int pick = _services.Menu(x, y, this.Text(InactiveTitle), 1, [this.Text(NewLabel), this.Text(AddLabel), this.Text(CancelLabelOffset)]);
        switch (pick)
        {
            case 1:
                // "New" creates a character unless the roster is full. If it is full, a second
                // menu offers adding from the roster instead, and its choice 1 does so.
                if (!Do.RosterComplete())
                {
                    close?.Invoke();
                    Do.CreateCharacter(member);
                }
                else if (_services.Menu(MenuPlaceX, MenuPlaceY, this.Text(FullTitle), 1, [this.Text(FullLabel), this.Text(CancelLabelOffset), null]) == 1)
                {
                    close?.Invoke();
                    Do.AddFromRoster(member);
                }
                break;
            case 2:
                close?.Invoke();
                Do.AddFromRoster(member);
                break;
            default:
                // Cancel, or any other result, restores the help callback and input mode, since no
                // other screen took over.
                RestoreScreen();
                break;
        }
        Present();
        return 0;
    }

    private int Member(short member, int x, int y, Action? close)
    {
        CombatRecords records = _world.CombatRecords;
        Span<byte> combat = records.Combatant(member);
        Span<byte> rpg = records.Character(member);
        // "Classes" is offered only when signed byte 36 of the character record is at least 2 and
        // byte 24 equals 1. Otherwise the third entry is Cancel.
        bool classed = (sbyte)rpg[36] >= MinimumClassLevel && rpg[24] == 1;
        int pick = _services.Menu(
            x, y, NameOf(combat), 1,
            [this.Text(combat[28] != 0 ? NameLabel : EditLabel),
             _services.Screen.PartyMode() != 0 ? null : this.Text(RemoveLabel),
             this.Text(classed ? ClassesLabel : CancelLabelOffset)]);
        switch (pick)
        {
            case 1:
                // A zero byte 28 opens the full editor. Any other value copies the stored name
                // into the status strip's name box and focuses it, and the rename is committed
                // later by `CommitName`.
                if ((sbyte)combat[28] == 0)
                {
                    close?.Invoke();
                    Do.EditCharacter(member);
                }
                else
                {
                    if (_services.Active() is { } window)
                    {
                        _services.Screen.Gui.SetEditText(window, NameControl,
                            Encoding.Latin1.GetBytes(NameOf(combat)));
                        _services.Screen.Gui.FocusEdit(window, NameControl);
                    }
                    Present();
                }
                break;
            case 2:
                Remove(member, x, y);
                // Returns straight away because `Remove` restores and presents the screen itself.
                return 0;
            case 3:
                // The third entry read Cancel when `classed` was false, so that choice just
                // restores the screen.
                if (classed)
                {
                    close?.Invoke();
                    Do.Classes(member);
                }
                else
                {
                    RestoreScreen();
                }
                break;
            default:
                RestoreScreen();
                break;
        }
        Present();
        return 0;
    }

    private void Remove(short member, int x, int y)
    {
        // The portrait click flag is cleared before any confirmation menu opens.
        _world.Screens.PortraitClickRunning = false;
        CombatRecords records = _world.CombatRecords;
        // Removing the selected actor first tries to move the selection to the lowest other filled
        // slot. The cursor source is set to that slot while `SelectMember` runs, then reset to
        // whatever `SelectedActor` holds afterwards.
        if (member == _world.Registers.SelectedActor)
        {
            for (int i = 0; i < 4; i++)
            {
                if (member != i && CombatRecords.Word(records.Character(i), 16) != 0)
                {
                    _world.Engine.Input.CursorSource = (short)i;
                    _world.Flow.End.SelectMember(i, false);
                    _world.Engine.Input.CursorSource = _world.Registers.SelectedActor;
                    break;
                }
            }
        }
        // If the selected actor is still this member after that attempt, no member is removed.
        // Only a one-choice notice menu appears before the screen is restored.
        if (member == _world.Registers.SelectedActor)
        {
            _services.Menu(x, y, this.Text(LastMemberTitle), 1, [this.Text(LastMemberLabel), null, null]);
            RestoreScreen();
            Present();
            return;
        }
        if (_services.Menu(x, y, this.Text(RemoveTitle), 1, [this.Text(RemoveYes), this.Text(RemoveNo), this.Text(CancelLabelOffset)]) == 1)
        {
            // Only choice 1 removes. After removal the window is re-shown because the menu covered
            // it.
            Do.RemoveMember();
            RestoreScreen();
            GuiOpenWindow? shown = _services.Active();
            if (shown != null)
            {
                _services.Screen.Gui.ShowWindow(shown);
            }
        }
        Present();
    }

    /// <summary>The status strip's input: the name editor, the screen buttons, the exit and party buttons, the leader portraits and the computer toggles.</summary>
    public int Strip(GuiMessage message, Action? close)
    {
        switch (message.ControlId)
        {
            case NameControl:
                CommitName();
                break;
            // The four box buttons replace the shown screen with theirs for the same member.
            case StatisticsButton or InventoryButton or SpellsButton or BarEffectsButton:
                SwitchScreen(message.ControlId, close);
                break;
            // Behaves like the window-close path of `Quit`: the same pass over the four slots,
            // then the title screen or the scene.
            case ExitButton:
                close?.Invoke();
                ReviveMembers();
                if (_world.SceneMode == 0)
                {
                    Do.Title(0);
                }
                else
                {
                    LeaveScreens();
                }
                break;
            case PartyButton:
                close?.Invoke();
                ReviveMembers();
                Do.OpenCommandBar();
                break;
            // Ranges of four consecutive control IDs, one per party slot, matched by subtracting
            // the first ID.
            case >= FirstRowPortrait and <= LastRowPortrait:
                SelectLeader(message.ControlId);
                break;
            case >= FirstToggle and <= LastToggle:
                ToggleComputer(message.ControlId);
                break;
        }
        return 0;
    }

    /// <summary>Commits the typed name of the selected member and redraws the header.</summary>
    private void CommitName()
    {
        short member = Selected;
        CombatRecords records = _world.CombatRecords;
        // Does nothing for an empty slot or when no window is active.
        if (CombatRecords.Word(records.Character(member), 16) == 0 || _services.Active() is not { } window)
        {
            return;
        }
        // The buffer has 16 bytes, but at most 15 are read, so it stays terminated for `CString`.
        byte[] typed = new byte[16];
        _services.Screen.Gui.GetEditText(window, NameControl, typed, 15);
        string name = GameText.CString(typed);
        Span<byte> combat = records.Combatant(member);
        Span<byte> stored = combat.Slice(40, 18);
        // Compares at most 15 characters. The stored field is rewritten only on a difference: its
        // first 15 bytes are cleared and the new name copied in, for example "Kor" leaves bytes
        // 3–14 zero. Bytes 15–17 are never touched.
        if (string.CompareOrdinal(name, 0, GameText.CString(stored), 0, 15) != 0)
        {
            byte[] field = Encoding.Latin1.GetBytes(name.Length > 15 ? name[..15] : name);
            stored[..15].Clear();
            field.CopyTo(stored);
        }
        // The header is redrawn from the stored record even when nothing changed.
        _world.HudText.DrawHeader(_services.Screen.Canvas(window), HeaderControl, NameOf(combat));
    }

    private void SelectLeader(int control)
    {
        int member = control - FirstRowPortrait;
        CombatRecords records = _world.CombatRecords;
        // In combat, only the member whose turn holds the cursor can be chosen. Any other portrait
        // gives a wait notice.
        if (_world.Registers.Mode != 0 && member != _world.Engine.Input.CursorSource)
        {
            _world.Notice(this.Text(WaitNotice));
            return;
        }
        // Empty slots are ignored, and so are members whose signed byte 28 is above 1.
        if (CombatRecords.Word(records.Character(member), 16) == 0 ||
            (sbyte)records.Combatant(member)[28] > 1)
        {
            return;
        }
        // Releases the old leader's portrait button and presses the new one, based on
        // `SelectedActor` before and after `SelectMember`. The description then names the new
        // leader.
        State(FirstRowPortrait + _world.Registers.SelectedActor, Released);
        _world.Engine.Input.CursorSource = (short)member;
        _world.Flow.End.SelectMember(member, false);
        State(FirstRowPortrait + _world.Registers.SelectedActor, Pressed);
        Span<byte> header = records.Combatant(_world.Registers.SelectedActor);
        IWindowCanvas? canvas = Canvas;
        if (canvas != null)
        {
            _world.HudText.DrawDescription(canvas, DescriptionControl,
                PrintfFormatter.Format(this.Text(LeaderFormat), NameOf(header)));
        }
        Present();
    }

    private void ToggleComputer(int control)
    {
        int member = control - FirstToggle;
        CombatRecords records = _world.CombatRecords;
        if (CombatRecords.Word(records.Character(member), 16) == 0)
        {
            return;
        }
        Span<byte> combat = records.Combatant(member);
        string label;
        // Bit `Fixed` of combatant byte 33 blocks the toggle and only shows a notice. Otherwise
        // bit `Computer` is flipped, and the toggle button's state follows it. For example, 0x60
        // stays unchanged, while 0x20 becomes 0x00 and the button is released.
        if ((combat[33] & Fixed) != 0)
        {
            label = this.Text(FixedText);
        }
        else if ((combat[33] & Computer) != 0)
        {
            combat[33] &= unchecked((byte)~Computer);
            State(control, Released);
            label = this.Text(ComputerOffText);
        }
        else
        {
            combat[33] |= Computer;
            State(control, Pressed);
            label = this.Text(ComputerOnText);
        }
        IWindowCanvas? canvas = Canvas;
        if (canvas != null)
        {
            _world.HudText.DrawDescription(canvas, DescriptionControl, label);
        }
        Present();
    }

    /// <summary>The screen toggle buttons open their box windows, replacing the shown screen (<see cref="OpenScreen"/>).</summary>
    private void SwitchScreen(int control, Action? close)
    {
        // Same release-then-press sequence as `ReleaseShownScreenButton` followed by pressing the
        // clicked control. Buttons are only touched while a window is active.
        if (_services.Active() != null)
        {
            switch (Screen)
            {
                case Shown.Statistics: State(StatisticsButton, Released); break;
                case Shown.Spells: State(SpellsButton, Released); break;
                case Shown.Effects: State(BarEffectsButton, Released); break;
                case Shown.Inventory: State(InventoryButton, Released); break;
            }
            State(control, Pressed);
        }
        Present();
        close?.Invoke();
        // The trade flag is cleared before any screen opens, so an inventory opened here is never
        // treated as coming from a trade.
        _world.ItemTrade.InventoryFromTrade = false;
        OpenScreen(control, Selected);
    }

    /// <summary>
    /// Opens the screen of a box button for the given member. Any other control ID opens nothing.
    /// </summary>
    private void OpenScreen(int control, short member)
    {
        switch (control)
        {
            case StatisticsButton: _world.Screens.OpenStatistics(member); break;
            case InventoryButton: _world.Screens.OpenInventory(member, NoSecondOwner); break;
            case SpellsButton: Do.Spells(member); break;
            case BarEffectsButton: Do.Effects(member); break;
        }
    }

    private const int LetterSpells = 99;
    private const int LetterEffects = 101;
    private const int LetterInventory = 105;
    private const int LetterMap = 111;
    private const int LetterOptions = 112;
    private const int LetterSpellsToo = 117;
    private const int LetterStatistics = 118;
    private const int LetterRest = 109;
    /// <summary>
    /// Together with `LowerCase`, `Letter` reduces a key word to one lower-case character code.
    /// </summary>
    private const int LetterMask = 255;
    private const int LowerCase = 32;
    /// <summary>
    /// Values from here on named as notices, formats, titles, labels or text are offsets into the
    /// interface data's text, read through `Text`.
    /// </summary>
    private const int MemoryNotice = 7186;
    private const int MemoryFormat = 7216;
    private const int PointerFormat = 7167;
    private const int GuardFormat = 7235;
    private const int WaitFormat = 7246;
    private const int NoSaveNotice = 7256;
    private const int MusicOnNotice = 7281;
    private const int MusicOffNotice = 7290;
    private const int EffectsOnNotice = 7300;
    private const int SoundOffNotice = 7317;
    private const int AnimationsOnNotice = 7335;
    private const int AnimationsOffNotice = 7349;
    private const int QuitTitle = 7375;
    private const int QuitCombatTitle = 7364;
    private const int QuitSaveLabel = 7392;
    private const int QuitLabel = 7397;
    /// <summary>
    /// Fixed spot of the quit menu and the roster-full menu, which are not tied to a portrait.
    /// </summary>
    private const int MenuPlaceX = 92;
    private const int MenuPlaceY = 71;
    /// <summary>
    /// Written as a little-endian 32-bit value by `Cheat`.
    /// </summary>
    private const int TopExperience = 10_000_000;
    /// <summary>
    /// Added to the 16-bit registers clock, which wraps.
    /// </summary>
    private const int ClockStep = 1000;
    /// <summary>
    /// Plot coordinates carry 16 units per tile, so a shift of 4 gives the tile index.
    /// </summary>
    private const int TileShift = 4;
    private const int Guard = 1;
    private const int WaitCommand = 2;
    private const int EffectsTrack = 71;
    private const int CommandButton = 10302;
    private const int CancelLabelOffset = 7039;
    /// <summary>
    /// Popup grid for portraits on screens other than inventory: odd slots use the right column,
    /// and slots 2 and 3 use the lower row plus the margin.
    /// </summary>
    private const int OddColumn = 105;
    private const int EvenColumn = 54;
    private const int LowerRow = 90;
    private const int UpperRow = 30;
    private const int RowMargin = 40;
    /// <summary>
    /// Inventory popups use one column, starting at this row, 48 units apart per slot.
    /// </summary>
    private const int InventoryColumn = 13;
    private const int InventoryRow = 39;
    private const int InventoryRowStep = 48;
    private const int LeftLimit = 34;
    private const int LeftSpan = 146;
    private const int TopSpan = 68;
    private const int MenuX = 92;
    private const int MenuY = 71;
    private const int RightButtons = 8;
    private const int NameControl = 4003;
    private const int InactiveTitle = 6849;
    private const int NewLabel = 7031;
    private const int AddLabel = 7035;
    private const int CancelLabel = 7039;
    private const int PartyModeNotice = 7005;
    private const int FullTitle = 7046;
    private const int FullLabel = 7066;
    private const int NameLabel = 7079;
    private const int EditLabel = 7089;
    private const int RemoveLabel = 7094;
    private const int ClassesLabel = 7099;
    private const int LastMemberTitle = 7104;
    private const int LastMemberLabel = 7125;
    private const int RemoveTitle = 7130;
    private const int RemoveYes = 7151;
    private const int RemoveNo = 7155;
    private const int FirstClassLevel = 36;
    /// <summary>
    /// Lowest signed value of character byte 36 that offers the Classes entry.
    /// </summary>
    private const int MinimumClassLevel = 2;
    public const int NameBox = 4003;
    /// <summary>
    /// One ID per slot, so control minus `FirstRowPortrait` gives slot 0–3. The same holds for the
    /// toggle range.
    /// </summary>
    public const int FirstRowPortrait = 11309;
    public const int LastRowPortrait = 11312;
    public const int FirstToggle = 11313;
    public const int LastToggle = 11316;
    public const int PartyButton = 11308;
    public const int ExitButton = 10308;
    public const int HeaderControl = 11318;
    private const int NameFieldLength = 15;
    /// <summary>
    /// Bit in combatant byte 33 that `ToggleComputer` flips.
    /// </summary>
    private const int Computer = 32;
    /// <summary>
    /// Bit in combatant byte 33 that, when set, stops the computer bit from being toggled.
    /// </summary>
    private const int Fixed = 64;
    private const int CombatLeader = 4;
    private const int HeaderLimit = 15;
    private const int StatusLimit = 1;
    private const int WaitNotice = 6901;
    private const int LeaderFormat = 6819;
    private const int FixedText = 6931;
    private const int ComputerOffText = 6958;
    private const int ComputerOnText = 6982;
}
