/*
 * Opens the effect screen for one party slot. The slot becomes both the selected and the active
 * actor, and the scene is suspended before the backdrop is drawn. The GUI window is created on the
 * first Open, or the first one after Forget. Later opens reuse it and only re-hook its message
 * callback. Each open then reloads the button frames, hooks the callbacks and the list buttons,
 * and presses the screen's buttons. Last, it shows the window with the help idle callback.
 */
using System;
using System.Text;
using DarkSun.Core.Frontend;
using DarkSun.Core.World.Inventory;

namespace DarkSun.Core.World.PartyScreens;

/// <summary>
/// Opens the effect screen for a party member.
/// </summary>
public sealed class EffectScreenOpener
{
    // The window's control table: the thirty-five list buttons end here.
    private const int LastListControl = 11247;

    private const int PartyButton = 11308;
    private const int SpellsButton = 11305;
    private const int EffectsButton = 11306;
    private const int ModeRow = 11309;
    private const int ScreenTextColor = 47;

    private readonly EffectScreen _screen;
    private readonly ScreenOpenServices _services;
    private readonly ScreenHandles _handles;

    public EffectScreenOpener(EffectScreen screen, ScreenOpenServices services, ScreenHandles handles)
    {
        _screen = screen ?? throw new ArgumentNullException(nameof(screen));
        _services = services ?? throw new ArgumentNullException(nameof(services));
        _handles = handles ?? throw new ArgumentNullException(nameof(handles));
    }

    /// <summary>The window, opened once and kept.</summary>
    public GuiOpenWindow? GuiWindow { get; private set; }

    /// <summary>Lets go of the window.</summary>
    public void Forget()
    {
        GuiWindow = null;
    }

    public void Open(short slot)
    {
        var world = _screen.World;
        world.Inventory.State.SelectedActor = slot;
        world.Screens.ActiveActor = slot;
        world.Screens.PortraitClickRunning = false;
        world.SuspendScene();
        _services.DrawBackdrop();
        _services.SetInputMode(ScreenOpening.InputMode);

        // Only a fresh window sets the effect screen's canvas, the HUD text's window, and the
        // shared screen window's controls and origin. Later opens keep those values from the first
        // open.
        if (GuiWindow is null)
        {
            GuiWindow = _services.OpenWindow(11500, 0, 9, _handles.Message);
            if (GuiWindow is null)
            {
                return;
            }

            _screen.Window = _services.Canvas(GuiWindow);
            world.HudText.Window = _screen.Window;
            world.ScreenWindow.Controls = GuiWindow.Controls;
            world.ScreenWindow.Left = GuiWindow.X;
            world.ScreenWindow.Top = GuiWindow.Y;
        }
        else if (GuiWindowCallbacks.SetMessageCallback(GuiWindow, _handles.Message) != 0)
        {
            // On a reused window only the message callback is re-hooked. A nonzero result goes to
            // ScreenOpening.Fatal with 8993.
            ScreenOpening.Fatal(_services, 8993);
        }

        var open = GuiWindow;

        _screen.Window?.SetTextColor(ScreenTextColor);
        // EffectScreen draws its button, enter and leave frames from this piece set.
        // EffectScreen.Close sets it to null, so it is loaded again on every open.
        world.ScreenWindow.Frames = _services.LoadPieces(8);

        GuiWindowCallbacks.SetAfterControlsCallback(open, _handles.AfterControls);
        GuiWindowCallbacks.SetBeforeControlsCallback(open, _handles.BeforeControls);

        // Controls 11213 through 11247 inclusive make 35 buttons, matching EffectScreen.ListSize.
        // ButtonCallback turns a control id back into a button index, so 11215 becomes button 2.
        for (int button = EffectScreen.FirstControl; button <= LastListControl; button++)
        {
            GuiControls.SetControlData(open.Controls, button, _handles.ListButton, 102);
        }

        ScreenOpening.HelpControls(open.Controls, world);
        // The party and spells buttons are enabled only outside combat.
        if (!world.Registers.InCombat)
        {
            ScreenOpening.State(open, PartyButton, GuiButtonState.Enable);
            ScreenOpening.State(open, SpellsButton, GuiButtonState.Enable);
        }

        world.HudText.DrawHeader(_screen.Window, 11318, Name(world, slot));

        ScreenOpening.State(open, EffectsButton, GuiButtonState.Press);
        // Portrait controls start at 11300, so slot 2 presses 11302. EffectScreen.Message routes
        // 11300 to 11303 to the portrait handler.
        ScreenOpening.State(open, EffectScreen.FirstPortrait + slot, GuiButtonState.Press);
        ScreenOpening.State(open, ModeRow + _services.ModeButton(), GuiButtonState.Press);

        ScreenOpening.State(open, 11319, GuiButtonState.Enable);
        ScreenOpening.State(open, 11320, GuiButtonState.Enable);
        ScreenOpening.Label(_services, open, 11319, string.Empty);
        ScreenOpening.Label(_services, open, 11320, string.Empty);

        _services.Gui.ShowWindow(open);
        _services.Dispatcher.SetIdleCallback(ScreenOpening.Help(world));
        _services.EnableDisplay();
        _services.Display.Present();
        _services.SelectCursor(6001, 1);
    }

    /// <summary>The member's name, up to eighteen bytes of the combat record.</summary>
    private static string Name(GameWorld world, short slot)
    {
        // Takes bytes 40 to 57 of the combatant record and cuts them at the first zero byte. With
        // no zero byte, all eighteen bytes are decoded as Latin-1.
        var name = world.CombatRecords.Combatant(slot).Slice(40, 18);
        int end = name.IndexOf((byte)0);
        return Encoding.Latin1.GetString(end < 0 ? name : name[..end]);
    }
}
