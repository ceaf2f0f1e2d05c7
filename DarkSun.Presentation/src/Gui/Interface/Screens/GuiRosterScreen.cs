using System.Text;
using DarkSun.Core.Characters;
using DarkSun.Core.Frontend;
using DarkSun.Core.World;

namespace DarkSun.Presentation.Gui.Interface.Screens;

/// <summary>
/// <c>GUI_Roster</c> with <c>gui_add_char</c>, <c>gui_remove_char</c>, and
/// <c>event_previous_members</c>: the GUI's owner of the party-roster window,
/// occupying the children library's frontend service seams with the GUI's
/// windows, controls, and menus.
///
/// The roster code's button and label calls all treat the window as absent, so
/// <see cref="GuiWindow"/> is the seam: nil until a caller has shown the template,
/// cleared when it closes. One deliberate deviation, shared with the journals: the
/// screen holds its own showing flag rather than reading that field back, because
/// <c>GuiStack</c> keeps no window's managed record once its working record is
/// cleared and the field therefore stays false through every action the handler
/// performs mid-message. The flag is true exactly while this screen's window is
/// open, which is what the source's nil test established.
/// </summary>
public sealed class GuiRosterScreen : IRosterScreen
{
    /// <summary>
    /// <c>GUI_Roster</c>, the party roster.
    /// </summary>
    public const int Template = 3024;

    /// <summary>
    /// <c>gui_roster_window_x</c>.
    /// </summary>
    public const int WindowX = 0;

    /// <summary>
    /// <c>gui_roster_window_y</c>.
    /// </summary>
    public const int WindowY = 10;

    /// <summary>
    /// <c>GUI_ROSTER_CUR_MODE</c>: the input mode the roster window runs under.
    /// </summary>
    public const int InputMode = 4;

    private readonly GuiStack _stack;
    private readonly GameWorld _world;
    private readonly ISavedCharacterFile _file;
    /// <summary>
    /// Arguments are x, y, title, cancel-allowed as 1 or 0, then the labels.
    /// </summary>
    private readonly Func<int, int, string, int, string[], int> _menu;
    private readonly Action _leave;

    public GuiRosterScreen(GuiStack stack, GameWorld world, GuiInterfaceCharacters characters,
        Func<int, int, string, int, string[], int> menu, Action leave)
    {
        _stack = stack ?? throw new ArgumentNullException(nameof(stack));
        _world = world ?? throw new ArgumentNullException(nameof(world));
        // Characters is only read during construction, so it is checked but not kept.
        ArgumentNullException.ThrowIfNull(characters);
        _menu = menu ?? throw new ArgumentNullException(nameof(menu));
        _leave = leave ?? throw new ArgumentNullException(nameof(leave));

        _file = characters.File;
        // One export instance serves both the add path and the removal's character export.
        var export = new SlotSpellChunks(world, characters.Chunks);
        Roster = new DarkSun.Core.Frontend.CharacterRoster(world, this, characters.File);
        Add = new RosterMemberAdd(world, Roster, this, characters.File, export);
        var placement = characters.Placement;
        // Create and PartyPlace are only assigned when placement is supplied.
        if (placement is not null)
        {
            Add.Create = placement.Create;
            Add.PartyPlace = placement.PartyPlace;
        }
        // Built after Roster and Add because it takes both; Removal likewise needs Roster.
        Window = new RosterWindow(world, Roster, this, Add);
        Removal = new PartyRemoval(world, Roster, this, new CharacterExport(world, characters.File,
            characters.Chunks, export));
    }

    /// <summary>The party roster, the sprites, and the frame-art drawing.</summary>
    public DarkSun.Core.Frontend.CharacterRoster Roster { get; }

    /// <summary>The party-roster window operation itself.</summary>
    public RosterWindow Window { get; }

    /// <summary>Adding a named character at the free slot.</summary>
    public RosterMemberAdd Add { get; }

    /// <summary>Removal through a Party Roster button's right-click.</summary>
    public PartyRemoval Removal { get; }

    /// <summary>The roster window while showing, otherwise <c>null</c>.</summary>
    public GuiOpenWindow? GuiWindow { get; private set; }

    /// <summary>
    /// <c>gui_check_roster</c>: the complete form's check, the saved party's
    /// nineteen retained records all present, which the roster's party-building
    /// action re-reads before adopting.
    /// </summary>
    public bool Complete()
    {
        // Opened before the loop and closed in finally, so a throwing read still closes the file.
        _file.Open();
        try
        {
            var present = 0;
            // Slots 1 through 19 are checked; slot 0 is not.
            for (var slot = 1; slot <= 19; slot++)
            {
                var id = _file.ReadId(slot);
                // A null or zero id counts as an empty slot.
                if (id is not null and not 0) present++;
            }
            // Complete only when all nineteen are present; 18 present returns false.
            return present == 19;
        }
        finally
        {
            _file.Close();
        }
    }

    /// <summary>
    /// <c>gui_show_roster</c>: place the roster into its window's party slot.
    /// </summary>
    /// <param name="slot">The window's party slot, 0..18.</param>
    public void Open(int slot) => Window.Open(slot);

    /// <summary>
    /// <c>gui_show_roster</c>'s tail: suspend the frontend scene, quiet input, and
    /// show the roster window at (<c>0</c>, <c>10</c>).
    /// </summary>
    void IRosterScreen.OpenWindow()
    {
        // The scene is suspended and input mode set before the window opens; Leave resumes the
        // scene after closing.
        _world.SuspendScene();
        _stack.SetInputMode(InputMode);
        // From here GuiWindow is non-null; the window-bound members do nothing until then.
        GuiWindow = _stack.OpenWindow(Template, WindowX, WindowY, Window.Handle);
        // Keyboard input follows the roster window while it is open.
        _stack.KeyTarget.Window = GuiWindow;
    }

    /// <summary>
    /// <c>GuiWindow::SetControlState</c> on the roster: the hit-list prune drives a
    /// button's open or closed state.
    /// </summary>
    void IRosterScreen.ControlState(int control, int state)
        => GuiWindow?.Controls.SetState(control, state);

    /// <summary>
    /// <c>GuiWindow::SetButtonText</c> on the roster: the right-click cycles the
    /// open button's label.
    /// </summary>
    void IRosterScreen.ButtonText(int control, string text)
        => GuiWindow?.SetButtonLabel(control, text, _stack.Services.Draw,
            _stack.Interaction.Target as GuiControlRecord, _stack.Errors);

    /// <summary>
    /// <c>GuiWindow::SetText</c> on the roster's name field: the TYPE primitive
    /// writes the typed name into the edit box.
    /// </summary>
    void IRosterScreen.SetNameField(string text)
    {
        var window = GuiWindow;
        // Does nothing while the window is closed; the name goes as Latin-1 bytes, unmappable
        // characters as '?'.
        if (window is null) return;
        _stack.Manager.SetEditText(window, 4004, Encoding.Latin1.GetBytes(text));
    }

    /// <summary>
    /// <c>TilePanel::WaitForRefresh</c>: the source's avoided busy-wait — never
    /// inside the machine's call graph, whose every pause is a yield.
    /// </summary>
    void IRosterScreen.Hold()
    {
    }

    /// <summary>
    /// <c>TilePanel::Refresh</c>: a present — forced or throttled, which the BGI
    /// host's presenter already chooses as it does every other window presentation.
    /// </summary>
    void IRosterScreen.Refresh(int force) => _stack.Display.Present();

    /// <summary>
    /// <c>CharacterPanel::DrawIcon</c>: the roster's member body graphics,
    /// decompressed from the palette sub-table inclusive of the leading word the
    /// body format adds, positioned by the translucent body blit.
    /// </summary>
    void IRosterScreen.DrawBitmap(int bitmap, int x, int y)
        => _stack.Inventory.Pieces.Draw(bitmap, x, y, 0);

    /// <summary>
    /// <c>TilePanel::Delay</c>: one present (the default framework when no sound
    /// segment is interrupting) and the source's tick wait — the dirty list the
    /// present empties is exactly the state its four empty-sequence checks test —
    /// which step the frontend's retained inputs and register the yield after its
    /// window iteration, so the inspection window's clock-owning pumping loop
    /// drains inside the win handler (the windows-ascii silent chain's shape).
    /// </summary>
    void IRosterScreen.Delay(int frames) => _stack.Delay(frames);

    /// <summary>
    /// <c>GuiWindow::Show</c>: the whole record's redraw — pages cleared, frame
    /// art, moved boxes, controls, and text, which includes the source's
    /// six-control draw context between the controls and their titles (empty for
    /// ids 3000 through 3025) — then the release's window absorption and present.
    /// </summary>
    void IRosterScreen.RedrawWindow()
    {
        // Read once into a local, so the null test and the show see the same window.
        var window = GuiWindow;
        if (window is not null)
            _stack.Manager.ShowWindow(window);
    }

    /// <summary>
    /// <c>GuiWindow::SetButtonIcon</c> on the open button: its image loads into
    /// page 2 (the image buffer) and the release's window-absorbing refresh.
    /// </summary>
    void IRosterScreen.SetControlIcon(int control, int icon)
        => GuiWindow?.SetButtonIcon(control, icon, _stack.Resources, _stack.Services.Draw, null,
            _stack.Errors);

    /// <summary>
    /// <c>GuiWindow::SetCallBackPaint</c> before controls on the open window: the
    /// paint hook the next show's whole-window redraw runs after the frame art —
    /// <see cref="CharacterRoster.Paint"/>, which consults liveness and so never
    /// opens a page without an open window.
    /// </summary>
    void IRosterScreen.SetPaintCallback()
    {
        var window = GuiWindow;
        if (window is null) return;
        // The callback paints at the shown window's X and Y, so a moved window paints at its new
        // position.
        GuiWindowCallbacks.SetBeforeControlsCallback(
            window, shown => Roster.Paint(shown.X, shown.Y));
    }

    /// <summary>
    /// The removal's ok/cancel image menu; "ok" reports <c>1</c>.
    /// </summary>
    int IRosterScreen.ButtonMenu(int x, int y, bool cancelAllowed, string title, string[] labels)
        => _menu(x, y, title, cancelAllowed ? 1 : 0, labels);

    /// <summary>
    /// <c>gui_hide_roster</c>: the single TOWN OK under the save's caller-size
    /// touch, the hide and release refresh, the release, the frontend scene
    /// resume, and the caller cleanup (<c>gui_push_load</c>'s retained-form
    /// reset).
    /// </summary>
    void IRosterScreen.Leave()
    {
        var window = GuiWindow;
        if (window is not null)
        {
            // Cleared before CloseWindow, so anything the close triggers already sees the screen
            // as absent.
            GuiWindow = null;
            _stack.Manager.CloseWindow(window);
        }
        // The scene resume and the caller's leave action run even when no window was open.
        _world.ResumeScene();
        _leave();
    }
}
