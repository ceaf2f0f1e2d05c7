using System;
using DarkSun.Core.Frontend;
using DarkSun.Core.World.Inventory;

namespace DarkSun.Core.World.PartyScreens;

/// <summary>
/// The spell screen beneath a portrait, as opened from the portrait box. ALGORITHM:
/// FUN_1863_250a @ 1863:250a.
/// </summary>
public sealed class SpellScreenOpener
{
    private Action<int>? _validate;
    private const int FatalNoWindow = 12610;
    private const int LastListControl = 11247;

    // The controls this screen reshuffles around.
    private const int PartyButton = 11308;
    private const int SpellsButton = 11305;
    private const int ModeRow = 11309;

    private const int Shown = 0;
    private const int Hidden = 1;

    private const int KindNames = 4672;   // Words ids.
    private const int GroupNames = 12538;
    private const int ToggleHint = 12623;
    private const int LevelHint = 12648;
    private const int DisciplineHint = 12667;
    private const int EmptyText = 12562;

    // PriestSpells, WizardSpells, and PsionicPowers are in SpellScreenState.
    private const byte PsionicKind = 3;

    // The four party slots.
    private const int Members = 4;

    private readonly GameWorld _world;
    private readonly ScreenOpenServices _services;
    private readonly ScreenHandles _handles;

    /// <param name="validate">Given a member index, this makes sure their spell state is in order.
    /// Null is the spell screen tabs' validation.</param>
    public SpellScreenOpener(GameWorld world, ScreenOpenServices services,
                             ScreenHandles handles, Action<int>? validate = null)
    {
        // Kept as given; a null is resolved to a fresh SpellScreenTabs on each Open.
        _validate = validate; // DS:8DCE
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _services = services ?? throw new ArgumentNullException(nameof(services));
        _handles = handles ?? throw new ArgumentNullException(nameof(handles));
    }

    /// <summary>
    /// The screen's window once it has been opened. FUN_1863:250a builds it the first time only
    /// (2430); after that it is reshown as it stands.
    /// </summary>
    public GuiOpenWindow? GuiWindow { get; private set; }

    /// <summary>
    /// Drops the window, so that the next open builds it again. 2445.
    /// </summary>
    public void Forget() => GuiWindow = null;

    private PartsData Data => _world.InterfaceData
        ?? throw new InvalidOperationException("The interface data is not loaded (LoadExecutableTables).");

    // ALGORITHM: FUN_1863_250a @ 1863:250a
    public void Open(short slot)
    {
        GameWorld game = _world;
        SpellScreenState state = game.SpellScreenState;

        if (_services.PartyMode() != 0)
        {// 255f: a <b>first</b> click in the party
            if (game.ScreenWindow.Controls != null)
            {
                GuiOpenWindow? pc = GuiWindow;
                pc?.Controls.SetState(11300 + slot, 5); // 2585 FUN_1ffe_0959: this one driven
            }
            // In party mode the given slot only marks its old portrait; the screen then opens for
            // the member at CursorSource.
            slot = game.Engine.Input.CursorSource; // 259f
        }
        game.Inventory.State.SelectedActor = slot;
        game.Screens.ActiveActor = slot;
        game.Screens.PortraitClickRunning = false;
        // The scene is suspended and the backdrop drawn before the window is built or shown.
        game.SuspendScene();
        _services.Input.FlushInput();
        _services.DrawBackdrop();
        _services.SetInputMode(4);
        // The window is built once. Later opens only rebind the message callback, and a nonzero
        // result from that is fatal.
        if (GuiWindow == null)
        {
            GuiWindow = _services.OpenWindow(11500, 0, 9, _handles.Message);
            if (GuiWindow == null) return;
            game.SpellWindow.Window = _services.Canvas(GuiWindow); // 2485 FUN_1ffe_0fec
            game.HudText.Window = game.SpellWindow.Window;
            game.SpellWindow.Dispatcher = _services.Dispatcher; // 2494: DS:4306 = DS:0cf0
            game.ScreenWindow.Controls = GuiWindow.Controls;
            game.ScreenWindow.Left = GuiWindow.X;
            game.ScreenWindow.Top = GuiWindow.Y;
        }
        else if (GuiWindowCallbacks.SetMessageCallback(GuiWindow, _handles.Message) != 0)
        {
            ScreenOpening.Fatal(_services, FatalNoWindow);
        }

        GuiOpenWindow win = GuiWindow;

        // 51d8: 8 is DS:30ae, the spell screen's own art.
        game.ScreenWindow.Frames = _services.LoadPieces(8);
        GuiWindowCallbacks.SetAfterControlsCallback(win, _handles.AfterControls);
        GuiWindowCallbacks.SetBeforeControlsCallback(win, _handles.BeforeControls);
        ScreenOpening.HelpControls(win.Controls, game); // 52a1: loop over 3e6.
        // Controls 11213 to 11246 get the list callback. 11247 is left out: it is the group
        // picture control that SpellScreenView sets itself.
        for (int c = 11213; c < LastListControl; c++) // 2aeb: 3e2
            GuiControls.SetControlData(win.Controls, c, _handles.ListButton, 0x66);

        // 266f validate each member.
        Action<int> validate = _validate ?? new SpellScreenTabs(game).Validate;
        for (int m = 0; m < Members; m++)
            validate(m);
        // As ushort, a negative slot also falls back to member 0 for the state reads below. The
        // portrait marked later still uses slot itself.
        int selected = (ushort)slot < Members ? slot : 0; // 26ce: compare to 4, the fallback.
        // Here the group picture is drawn only for a wizard level above zero as a signed byte.
        if ((sbyte)state.WizardLevel[selected] > 0) game.SpellScreenView.DrawGroupPicture();

        if (state.PriestLevel[selected] != 0 && state.WizardLevel[selected] != 0) // 26a2
            state.BothKinds = 1;
        // 26ef: kind is a signed byte.
        sbyte kind = (sbyte)state.Kind[selected];
        if (kind == SpellScreenState.PriestSpells) game.HudText.LevelOrPicks = (sbyte)state.PriestLevel[selected];
        if (kind == SpellScreenState.WizardSpells) game.HudText.LevelOrPicks = (sbyte)state.WizardLevel[selected];

        if (kind != 0)
        {
            // 2723 — what the two spell buttons now label, with Words ids computed by the binary.
            ScreenOpening.Label(_services, win, 11319, Data.Text(Data.Word((ushort)(KindNames + (kind << 2)))));
            ScreenOpening.State(win, 11319, 0);
            ScreenOpening.State(win, 11320, 0);
            game.HudHelp.FirstPowerHelp = Data.Text(ToggleHint);
            if  (kind == SpellScreenState.PsionicPowers)
            {// 2961: the psionic discipline
                // The group byte is read as signed; group 2 reads id 12546.
                ScreenOpening.Label(_services, win, 11320, Data.Text(Data.Word((ushort)(GroupNames + ((sbyte)state.PowerGroup[selected] << 2)))));
                game.HudHelp.SecondPowerHelp = Data.Text(DisciplineHint);
            }
            else
            {// 29fc: a spell level
                game.HudText.DrawLevel();
                game.HudHelp.SecondPowerHelp = Data.Text(LevelHint);
            }
        }
        else
        {// 2804: no kind of its own, the empty-text id instead, disabled
            state.Listed = 0;
            ScreenOpening.Label(_services, win, 11319, Data.Text(EmptyText));
            ScreenOpening.Label(_services, win, 11320, Data.Text(EmptyText));
            ScreenOpening.State(win, 11319, 1);
            ScreenOpening.State(win, 11320, 1);
            game.HudHelp.FirstPowerHelp = null;
            game.HudHelp.SecondPowerHelp = null;
        }

        // 2a73: the spells button, this portrait and the mode button marked; the party button off outside scene mode 2
        ScreenOpening.State(win, SpellsButton, 4);
        ScreenOpening.State(win, 11300 + slot, 4);
        ScreenOpening.State(win, ModeRow + _services.ModeButton(), 4);
        // Outside scene mode 2 the party button is disabled.
        if (game.SceneMode != 2) ScreenOpening.State(win, PartyButton, 1);

        _services.Gui.ShowWindow(win); // 2acf blitted as DS:112a
        _services.Dispatcher.SetIdleCallback(ScreenOpening.Help(game)); // 2af4: DS:4aaa = DS:2cbc
        game.SpellWindow.GroupPictureArmed = false;
        // Cleared on every open, so a target left from before cannot cast on the first portrait
        // click.
        game.Inventory.State.PortraitTarget = 0;
        _services.Display.Present();
        _services.SelectCursor(6001, 1); // 2b1f FUN_24c9c_2b52: the skull cursor
    }
}
