using DarkSun.Core.World;
using DarkSun.Core.World.Inventory;

namespace DarkSun.Core.Frontend;

/// <summary>
/// The Saved Characters window (<c>ADD_PARTY.C</c>): ten saved characters at a time, Ready/Busy icons, Add to bring the
/// selected one into the party, Delete to remove a saved character.
/// </summary>
public sealed class RosterWindow(GameWorld world, CharacterRoster roster, IRosterScreen screen, RosterMemberAdd add)
{
    /// <summary>Control and artwork ids from the window's .INC.</summary>
    public const int AddControl = 2057, ExitControl = 2058, DeleteControl = 2097, PageUpControl = 2093, PageUpArrow = 10314, PageDownControl = 2094, PageDownArrow = 10315;

    /// <summary>The last row of a page: <c>last_row()</c> in <c>ADD_PARTY.C</c>.</summary>
    private const int LastRow = 9, LastRowControl = 2059 + LastRow;

    /// <summary>How far one page turn moves: <c>page_size</c> in <c>ADD_PARTY.C</c>.</summary>
    private const int PageSize = 10;

    /// <summary>The pause that lets a pressed button be seen: <c>delay(15)</c> in <c>ADD_PARTY.C</c>.</summary>
    private const int Pause = 15;

    /// <summary>
    /// Text ids looked up in the interface data: the empty-list notice and the delete menu's title
    /// and choices.
    /// </summary>
    private const int NoCharacters = 919, DeleteTitle = 946, Yes = 966, No = 970, Cancel = 973;

    /// <summary><c>sp_menu(92, 71, ...)</c>: the delete confirmation beside the roster's Delete button.</summary>
    private const int DeleteMenuX = 0x5c, DeleteMenuY = 0x47;

    /// <summary>The two controls given their icons when the window opens, and those icons.</summary>
    private const int FirstSelectControl = 2056, SecondSelectControl = 2057, FirstIcon = 6036, SecondIcon = 6037;

    /// <summary>
    /// Opens the window (<c>call_add_party</c>): the roster is put in restore mode and filled, the window is drawn and its rows shown.
    /// </summary>
    /// <remarks>
    /// <c>ADD_PARTY.C</c>:80-83 first checks <c>restore_data_scrolled[0] == '\0'</c> and issues "Please save your character before
    /// attempting to access the Saved Characters window!"; the port skips that because it has no a-drive scroll to scan at startup
    /// (COMPLIANCE 13.6.2 NO-SAVE).
    /// </remarks>
    public void Open(int slot)
    {
        // RosterMemberAdd.Add reads this as the party slot to fill.
        world.Inventory.State.SelectedActor = (short)slot;
        roster.Mode = 1;
        roster.Selected = 0;
        roster.Build(20);
        screen.Hold();
        screen.OpenWindow();
        screen.SetControlIcon(FirstSelectControl, FirstIcon);
        screen.SetControlIcon(SecondSelectControl, SecondIcon);
        ShowRows();
        // This can leave Selected at -1 when every listed character is already in the party, and
        // the check below then closes the window.
        roster.SelectFirstOutsideParty();
        screen.SetPaintCallback();
        screen.RedrawWindow();
        screen.Refresh(1);
        world.ItemUse.Presentation.SetPrompt(6001, 1);
        // -1 means there is no character to offer, so the window gives the notice and leaves right
        // after opening.
        if (roster.Selected == -1)
        {
            NothingToChoose();
        }
    }

    /// <summary>The window's reaction to messages (<c>func3</c> in <c>ADD_PARTY.C</c>): controls and keys are handled, the rest passed on.</summary>
    public int Handle(GuiMessage message)
    {
        switch (message.Event)
        {
            case GuiEvent.Key:
            {
                Key(message.KeyWord);
                return WindowResult.Continue;
            }
            case GuiEvent.Control:
            {
                Control(message.ControlId);
                return WindowResult.Continue;
            }
        }

        // Any other event is reported as not handled so the caller passes it on.
        return WindowResult.NotHandled;
    }

    /// <summary>Escape leaves, Enter adds, and the arrow keys move the cursor up and down.</summary>
    private void Key(int key)
    {
        switch (key)
        {
            case BiosKey.Escape:
                Exit();
                break;
            case BiosKey.Enter:
                Add();
                break;
            case BiosKey.Up:
                MoveUp();
                break;
            case BiosKey.Down:
                MoveDown();
                break;
        }
    }

    private void Control(int control)
    {
        switch (control)
        {
            case AddControl:
                Add();
                break;
            case ExitControl:
                Exit();
                break;
            case DeleteControl:
                Delete();
                break;
            // Row controls 2059..2068 stand for page rows 0..9.
            case >= 2059 and <= LastRowControl:
                Choose(control);
                break;
            case PageUpControl or PageUpArrow:
                ScrollPage(-PageSize);
                break;
            case PageDownControl or PageDownArrow:
                ScrollPage(PageSize);
                break;
        }
    }

    /// <summary><c>move_down</c> (<c>ADD_PARTY.C</c>): the cursor drops; at the bottom of the page the page turns.</summary>
    private void MoveDown()
    {
        do
        {
            // The absolute index is Top + Selected. With Count 15, Top 10 and Selected 4 the
            // cursor is on the last character, so it goes back to the top instead of moving.
            if (roster.Selected + roster.Top >= roster.Count - 1)
            {
                FromTheTop();
                return;
            }

            ReleaseSelected();
            if (roster.Selected >= LastRow)
            {
                int position = roster.Selected + roster.Top;
                Page += PageSize;
                // The page is clamped so the last page is full: Count 15 turns to page 5, not 10.
                // With Count 8 the clamp gives -2, which is then held at 0.
                if (roster.Count - PageSize < Page)
                {
                    Page = (short)(roster.Count - PageSize);
                    if (Page < 0)
                    {
                        Page = 0;
                    }
                }
                roster.Top = Page;
                roster.Selected = (short)(position + 1 - roster.Top);
                ShowRows();
                roster.SelectFirstOutsideParty();
                screen.Refresh(1);
                return;
            }
            roster.Selected++;
        }
        while (roster.IsInParty(roster.Selected));
        PressSelected();
        screen.Refresh(1);
    }

    /// <summary><c>move_up</c> (<c>ADD_PARTY.C</c>): the cursor lifts; at the top of the page the page turns.</summary>
    private void MoveUp()
    {
        do
        {
            // Up from the very first character does not wrap to the end of the list; it resets to
            // the top.
            if (roster.Top + roster.Selected == 0)
            {
                FromTheTop();
                return;
            }

            ReleaseSelected();
            if (roster.Selected <= 0)
            {
                int position = roster.Selected + roster.Top;
                // The page floors at 0; the list never scrolls above its first character.
                Page -= PageSize;
                if (Page < 0)
                {
                    Page = 0;
                }
                roster.Top = Page;
                roster.Selected = (short)(position - 1 - roster.Top);
                ShowRows();
                roster.SelectFirstOutsideParty();
                screen.Refresh(1);
                return;
            }
            roster.Selected--;
        }
        while (roster.IsInParty(roster.Selected));
        PressSelected();
        screen.Refresh(1);
    }

    /// <summary><c>from_the_top</c> (<c>ADD_PARTY.C</c>): the cursor and the list go back to the first row.</summary>
    private void FromTheTop()
    {
        roster.Selected = 0;
        roster.Top = 0;
        ShowRows();
        roster.SelectFirstOutsideParty();
        screen.Refresh(1);
    }

    /// <summary>
    /// Turns the page by <paramref name="delta"/> characters (<c>page_up</c>/<c>page_down</c>, <c>ADD_PARTY.C</c>): stopped at either
    /// end of the list and the first row of the new page is chosen.
    /// </summary>
    private void ScrollPage(int delta)
    {
        Page += (short)delta;
        // Paging down with Count 23 from page 10 gives 20, which is clamped to 13. With Count 7
        // the clamp is Max(-3, 0) = 0. Paging up from 5 gives -5, which is held at 0.
        if (delta < 0 ? Page < 0 : roster.Count - PageSize < Page)
        {
            Page = delta < 0 ? (short)0 : (short)Math.Max(roster.Count - PageSize, 0);
        }
        // roster.Top follows Page, and Page is the only place the turn is kept between calls.
        roster.Top = Page;
        ShowRows();
        roster.SelectFirstOutsideParty();
    }

    /// <summary>
    /// Chooses the saved character a row shows: the previously chosen row is raised, the clicked one depressed and remembered.
    /// </summary>
    private void Choose(int control)
    {
        // The old row's control is raised (5) before the clicked one is pressed (4), so only one
        // row looks pressed.
        screen.ControlState((short)(roster.Selected + 2059), 5);
        screen.ControlState(control, 4);
        roster.Selected = (short)(control - 2059);
        roster.Choose(roster.Selected);
        screen.Refresh(1);
    }

    /// <summary>
    /// The Add button (<c>add_to_party_control</c>): depress, act, delay, raise, refresh, leave. Enter from the keyboard runs the
    /// same code. With nothing in the list there is no character to take, and the reason is given instead.
    /// </summary>
    private void Add()
    {
        // -1 means nothing can be chosen, so the notice replaces the add.
        if (roster.Selected == -1)
        {
            NothingToChoose();
            return;
        }
        screen.ControlState(AddControl, 4);
        screen.Refresh(1);
        // The add runs while the button is drawn pressed, and the pause comes after it.
        add.Add();
        screen.Delay(Pause);
        screen.ControlState(AddControl, 5);
        screen.Refresh(1);
        // The window always closes after one character has been added.
        screen.Leave();
    }

    /// <summary>Exit: press and raise the button, leave (<c>leave_add_party_window</c>).</summary>
    private void Exit()
    {
        screen.ControlState(ExitControl, 4);
        screen.Refresh(1);
        screen.Delay(Pause);
        screen.ControlState(ExitControl, 5);
        screen.Refresh(1);
        screen.Leave();
    }

    /// <summary>
    /// The Delete button (<c>delete_character_control</c>): the named confirmation, and on Yes the saved character is deleted, the
    /// roster rebuilt and the rows redrawn (<see cref="CharacterRoster.DeleteSaved"/>).
    /// </summary>
    private void Delete()
    {
        screen.ControlState(DeleteControl, 4);
        screen.Refresh(1);
        // Only the first choice (Yes, result 1) deletes. No and Cancel leave the roster untouched.
        if (screen.ButtonMenu(DeleteMenuX, DeleteMenuY, true, Data.Text(DeleteTitle), [Data.Text(Yes), Data.Text(No), Data.Text(Cancel)]) == 1)
        {
            roster.DeleteSaved();
            roster.Build(20);
            ShowRows();
            roster.SelectFirstOutsideParty();
        }
        screen.ControlState(DeleteControl, 5);
        screen.RedrawWindow();
        screen.Refresh(1);
        // Deleting the last selectable character closes the window.
        if (roster.Selected == -1)
        {
            NothingToChoose();
        }
    }

    private void ShowRows()
    {
        // All ten rows, 0 through LastRow, are redrawn every time, however many characters the
        // list holds.
        for (int index = 0; index <= LastRow; index++)
        {
            roster.ShowRow(index);
        }
    }

    /// <summary><c>if (!is_in_party(which_button)) raise</c> (<c>ADD_PARTY.C</c>): in-party buttons keep their appearance when the cursor leaves them.</summary>
    private void ReleaseSelected()
    {
        if (!roster.IsInParty(roster.Selected))
        {
            screen.ControlState((short)(roster.Selected + 2059), 5);
        }
    }

    private void PressSelected()
    {
        screen.ControlState((short)(roster.Selected + 2059), 4);
        // The roster's choice follows the keyboard cursor as well as mouse clicks.
        roster.Choose(roster.Selected);
    }

    /// <summary>
    /// Tells the player there is nothing to do, then closes (<c>leave_window(&amp;add_party_window)</c>).
    /// </summary>
    private void NothingToChoose()
    {
        world.Notice(Data.Text(NoCharacters));
        screen.Leave();
    }

    private PartsData Data => world.InterfaceData ?? throw new InvalidOperationException("The interface data is not loaded (LoadExecutableTables).");

    /// <summary>Which character is the window's first row (<c>scroll_test</c> in <c>ADD_PARTY.C</c>, which the port makes a page).</summary>
    public short Page { get; set; }
}
