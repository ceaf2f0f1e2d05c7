/*
 * Drives the text, menu and input-dialog windows for one attached TextWindow state. Each window is
 * opened lazily from a template, gets its paint and message callbacks, and the object tracks
 * whether a response is still pending. Show, ShowMenu and ShowDialog all attach the state first
 * and share TextPart, which loads the buffered text and keeps the scroll arrows current. The
 * message handlers turn clicks and keys into scrolling, menu paging, a chosen slot or a dismissal,
 * and Finish then turns the chosen slot into a 1-based item number. Close tears down all three
 * windows and clears the shared portrait, selection and global-handler state.
 */
using System;
using System.Linq;
using System.Text;
using DarkSun.Core.Frontend;

namespace DarkSun.Presentation.Gui;

/// <summary>Manages GUI text windows, menu windows and portrait handling.</summary>
public sealed class GuiTextWindow
{
    /// <summary>
    /// Template and control ids passed to the window opener and the control lookups. If a window
    /// lacks one of these ids, ButtonState reports a missing button.
    /// </summary>
    public const int TextTemplate = 3007;
    public const int MenuTemplate = 3008;
    public const int DialogTemplate = 3500;
    public const int LowerTop = 140;
    public const int TextBox = 4002;
    public const int ScrollUp = 2093;
    public const int ScrollDown = 2094;
    public const int PageUp = 2095;
    public const int PageDown = 2096;
    /// <summary>
    /// Menu item buttons use consecutive ids starting here, so slot n is FirstItem + n.
    /// </summary>
    public const int FirstItem = 2076;
    public const int TextButton = 12300;
    public const int PanelPicture = 15;

    /// <summary>
    /// A resource index that PanelSource reads, not a window template, even though it has the same
    /// value as TextTemplate.
    /// </summary>
    private const int PanelBitmap = 3007;
    private const int InputMode = 1;
    private const int GlyphBody = 254;
    private const int MenuTitleX = 6;
    private const int MenuTitleY = 4;
    /// <summary>
    /// MenuPaint labels ten consecutive item buttons, while paging and the PageDown test count five
    /// lines per page.
    /// </summary>
    private const int ItemSlots = 10;
    private const int LineStep = 1;
    private const int PageLines = 5;
    private const int Flashes = 3;
    private const int ButtonDrawMode = 2;
    private const int EditCapacity = 79;
    /// <summary>
    /// Keyboard words compared with message.KeyWord in MenuKey and Key. KeyOne to KeyFive carry 2
    /// to 6 in the high byte, which MenuKey turns into slots 0 to 4.
    /// </summary>
    private const int WordN = 0x314E;
    private const int WordLowerN = 0x316E;
    private const int WordY = 0x1559;
    private const int WordLowerY = 0x1579;
    private const int KeyOne = 0x0231;
    private const int KeyTwo = 0x0332;
    private const int KeyThree = 0x0433;
    private const int KeyFour = 0x0534;
    private const int KeyFive = 0x0635;
    private const int WordSpace = 0x3920;
    /// <summary>
    /// ButtonState repaints a button at once only when the window's flags share a bit with this
    /// mask.
    /// </summary>
    private const int RedrawFlags = 0x18;
    private const int BusyCursor = 6001;

    private readonly GuiStack _stack;
    private readonly TextWindowArt _art;
    private readonly IGuiTextWindowHost _host;
    private readonly DarkSun.Core.World.Inventory.PieceBitmaps _panel;
    /// <summary>
    /// Set by Attach. Until then State throws, while MenuPaint returns without drawing.
    /// </summary>
    private TextWindow? _state;
    /// <summary>
    /// Each window field stays null until its window is opened. Close resets all of them, and
    /// CloseEmptyMenu also resets _menu.
    /// </summary>
    private GuiOpenWindow? _text;
    private GuiOpenWindow? _menu;
    private GuiOpenWindow? _dialog;
    /// <summary>
    /// The picture number whose bitmap is cached in _portraitBitmap. DrawPortrait reloads only when
    /// the cache is empty or a different number is asked for.
    /// </summary>
    private int _portrait;
    private GuiBitmap? _portraitBitmap;

    public GuiTextWindow(
        GuiStack stack,
        TextWindowArt art,
        IGuiTextWindowHost host)
    {
        _stack = stack
            ?? throw new ArgumentNullException(nameof(stack));
        _art = art ?? throw new ArgumentNullException(nameof(art));
        _host = host
            ?? throw new ArgumentNullException(nameof(host));
        _panel = new DarkSun.Core.World.Inventory.PieceBitmaps(
            new PanelSource(stack));
        // Sets the caption ink on the shared text settings once, for every window this object
        // opens.
        stack.Text.CaptionInk = GlyphBody;
    }

    /// <summary>
    /// -1 means no slot is chosen. Otherwise it is a slot on the current menu page, not an absolute
    /// item index.
    /// </summary>
    public int Selected { get; private set; } = -1;
    public bool Waiting { get; private set; }
    public bool DialogAccepted { get; private set; }
    /// <summary>
    /// Set by close events in TextMessage and MenuMessage and never cleared by this class.
    /// </summary>
    public bool CloseRequested { get; private set; }
    public GuiOpenWindow? TextWindowOpen => _text;
    public GuiOpenWindow? MenuWindowOpen => _menu;
    public GuiOpenWindow? DialogWindowOpen => _dialog;
    public bool Open => _text is not null
        || _menu is not null
        || _dialog is not null;
    public TextWindow State => _state
        ?? throw new InvalidOperationException(
            "The text window is not attached.");

    public void Attach(TextWindow state)
    {
        _state = state
            ?? throw new ArgumentNullException(nameof(state));
    }

    /// <summary>
    /// First closes a menu left open by an earlier state that has no items. It then waits only if
    /// the buffer holds text.
    /// </summary>
    public void Show(TextWindow state)
    {
        Attach(state);
        CloseEmptyMenu(state);
        Waiting = HasText(state);
        TextPart(state, true);
        Tail();
    }

    public void ShowMenu(TextWindow state)
    {
        Attach(state);
        Waiting = true;
        Selected = -1;
        TextPart(state, false);
        if (_menu is null)
        {
            _stack.SetInputMode(InputMode);
            _menu = OpenWindow(MenuTemplate, 0, LowerTop, MenuMessage);
        }

        GuiOpenWindow? menu = _menu;
        if (menu is not null)
        {
            // PageDown gets state 1 when all items fit on one page (five or fewer). PageUp is set
            // to 1 here unconditionally, and Page recomputes both later.
            ButtonState(
                menu,
                PageDown,
                state.Items.Count <= PageLines ? 1 : 0);
            ButtonState(menu, PageUp, 1);
            _stack.Dispatcher.SetGlobalHandler(MenuMessage);
            GuiWindowCallbacks.SetAfterControlsCallback(
                menu,
                _ => MenuPaint());
            GuiWindowCallbacks.SetBeforeControlsCallback(
                menu,
                PanelPaint);
            ShowWindow(menu);
        }

        Tail();
    }

    public void ShowDialog(TextWindow state)
    {
        Attach(state);
        DialogAccepted = false;
        CloseEmptyMenu(state);
        TextPart(state, true);
        Waiting = true;
        // DialogMessage looks up _dialog only when a message arrives, so the handler can be
        // created before the window is opened.
        Func<GuiMessage, int> message = DialogMessage();
        if (_dialog is null)
        {
            _stack.SetInputMode(InputMode);
            _dialog = OpenWindow(
                DialogTemplate,
                0,
                LowerTop,
                message);
            GuiOpenWindow? window = _dialog;
            if (window is not null)
            {
                GuiWindowCallbacks.SetBeforeControlsCallback(
                    window,
                    PanelPaint);
                _stack.Dispatcher.SetGlobalHandler(message);
                DrawPortrait(_portrait);
                GuiWindowCallbacks.SetAfterControlsCallback(
                    window,
                    _ => PortraitPaint());
            }
        }

        GuiOpenWindow? dialog = _dialog;
        if (dialog is not null)
        {
            // Resets edit control 4500 and gives it focus. DialogLine reads from this same
            // control.
            _stack.Manager.SetEditText(
                dialog,
                4500,
                default);
            _stack.Manager.FocusEdit(dialog, 4500);
            ShowWindow(dialog);
            // Text-window messages go to the dialog handler instead. That handler is built around
            // a delegate that calls TextMessage while a text window exists.
            if (_text is not null)
            {
                GuiWindowCallbacks.SetMessageCallback(
                    _text,
                    message);
            }
        }

        Tail();
    }

    /// <summary>
    /// Reads at most 79 bytes from control 4500 into an 80-byte buffer and cuts at the first zero
    /// byte. For example, two letters followed by a zero give two bytes, and with no zero all 79
    /// are returned. With no dialog the buffer stays zeroed, so the result is empty.
    /// </summary>
    public byte[] DialogLine()
    {
        byte[] buffer = new byte[80];
        if (_dialog is not null)
        {
            _stack.Manager.GetEditText(
                _dialog,
                4500,
                buffer,
                EditCapacity);
        }

        int length = Array.IndexOf(buffer, (byte)0);
        return buffer[..(length < 0 ? EditCapacity : length)];
    }

    public void Picture(int picture)
    {
        DrawPortrait(picture);
    }

    public void TitleChanged()
    {
        // Acts only while a menu window is open.
        GuiOpenWindow? menu = _menu;
        if (menu is not null)
        {
            ShowWindow(menu);
        }
    }

    public int Finish()
    {
        // Returns 0 when nothing was selected or no menu is open.
        if (Selected < 0 || _menu is not { } menu)
        {
            return 0;
        }

        TextWindow state = State;
        // Flashes the chosen button three times, alternating states 4 and 5 with a screen refresh
        // after each, before the selection is used up.
        for (int index = 0; index < 3; index++)
        {
            ButtonState(menu, FirstItem + Selected, 4);
            _host.Refresh();
            ButtonState(menu, FirstItem + Selected, 5);
            _host.Refresh();
        }

        Dismiss();
        // Turns the page-relative slot into a 1-based item number: slot 2 with MenuTop 5 gives 8.
        int result = Selected + state.MenuTop + 1;
        Selected = -1;
        return result;
    }

    /// <summary>
    /// Sets the slot directly, without the range check or button press that Select applies.
    /// </summary>
    public void Answer(int slot)
    {
        Selected = slot;
    }

    public void Close()
    {
        Dismiss();
        // Closes the dialog, then the menu, then the text window, skipping any that are not open.
        foreach (GuiOpenWindow? window in new[]
        {
            _dialog,
            _menu,
            _text,
        })
        {
            if (window is not null)
            {
                _stack.Manager.CloseWindow(window, null);
            }
        }

        _dialog = null;
        _menu = null;
        _text = null;
        _portraitBitmap = null;
        Selected = -1;
        // Removes the global handler so that none of this object's message methods receive input
        // after the close.
        _stack.Dispatcher.SetGlobalHandler(null);
        _host.RedrawBehind();
        _stack.Manager.RefreshDisplay();
        _host.Refresh();
    }

    public void RedrawWindows()
    {
        if (Open)
        {
            WithoutCursor(() => _stack.Manager.RedrawWindows());
        }
    }

    private static bool HasText(TextWindow state)
    {
        return state.Buffer.Count > 0;
    }

    /// <summary>
    /// Closes the menu only when the state now has zero items. It then redraws the area behind and
    /// repaints the remaining windows.
    /// </summary>
    private void CloseEmptyMenu(TextWindow state)
    {
        if (state.Items.Count != 0 || _menu is not { } menu)
        {
            return;
        }

        _stack.Manager.CloseWindow(menu, null);
        _menu = null;
        _host.RedrawBehind();
        WithoutCursor(() => _stack.Manager.RedrawWindows());
    }

    /// <summary>
    /// Opens a window from the template at x, y with the cursor hidden. The result is null when the
    /// opener returns nothing, and every caller checks for that.
    /// </summary>
    private GuiOpenWindow? OpenWindow(
        int template,
        int x,
        int y,
        Func<GuiMessage, int> callback)
    {
        GuiOpenWindow? opened = null;
        WithoutCursor(() =>
        {
            opened = _stack.Opener.Open(
                template,
                x,
                y,
                callback);
        });
        return opened;
    }

    private void ShowWindow(GuiOpenWindow window)
    {
        WithoutCursor(() => _stack.Manager.ShowWindow(window));
    }

    private void WithoutCursor(Action draw)
    {
        _stack.WithoutCursor(draw);
    }

    /// <summary>
    /// Every Show method ends here: refresh the screen, then select the BusyCursor image.
    /// </summary>
    private void Tail()
    {
        _host.Refresh();
        _stack.CursorImages.Select(BusyCursor, 1);
    }

    /// <summary>
    /// On first use, opens the text window if the state has text. It then loads the buffer into the
    /// TextBox control, sets the scroll arrows and shows the window. The portrait flag changes only
    /// the order of the callback setup and whether the portrait is drawn at once; both branches
    /// install the same two callbacks.
    /// </summary>
    private void TextPart(TextWindow state, bool portrait)
    {
        if (_text is null && HasText(state))
        {
            _stack.SetInputMode(InputMode);
            _text = OpenWindow(
                TextTemplate,
                0,
                0,
                TextMessage);
            GuiOpenWindow? window = _text;
            if (window is not null)
            {
                if (portrait)
                {
                    GuiWindowCallbacks.SetBeforeControlsCallback(
                        window,
                        PanelPaint);
                    _stack.Dispatcher.SetIdleCallback(null);
                    DrawPortrait(_portrait);
                    GuiWindowCallbacks.SetAfterControlsCallback(
                        window,
                        _ => PortraitPaint());
                }
                else
                {
                    _stack.Dispatcher.SetIdleCallback(null);
                    GuiWindowCallbacks.SetAfterControlsCallback(
                        window,
                        _ => PortraitPaint());
                    GuiWindowCallbacks.SetBeforeControlsCallback(
                        window,
                        PanelPaint);
                }
            }
        }

        GuiOpenWindow? text = _text;
        // Stops here if the window could not be opened or the buffer is empty, so Waiting keeps
        // whatever value the caller set.
        if (text is null || !HasText(state))
        {
            return;
        }

        Waiting = true;
        _stack.Dispatcher.SetGlobalHandler(TextMessage);
        _stack.Manager.SetEditText(
            text,
            TextBox,
            state.Buffer.ToArray());
        GuiEbox? box = text.FindEbox(TextBox, _stack.Errors);
        if (box is not null)
        {
            box.VisibleRange(out int _, out int last);
            ArrowStates(text, box, last);
        }
        ShowWindow(text);

        // While an input dialog is open, both the text window's callback and the global handler go
        // to the dialog handler. A nonzero return from the callback setter is recorded as an error
        // message.
        if (_dialog is not null)
        {
            Func<GuiMessage, int> message = DialogMessage();
            if (GuiWindowCallbacks.SetMessageCallback(text, message) != 0)
            {
                _stack.Errors.Message = "text window callback";
            }

            _stack.Dispatcher.SetGlobalHandler(message);
        }
    }

    /// <summary>
    /// ScrollUp gets state 1 when the selected line is 0. ScrollDown gets state 1 once the last
    /// visible line reaches the final line. The test compares unsigned 16-bit values, so for an
    /// empty box Count - 1 becomes 65535.
    /// </summary>
    private void ArrowStates(
        GuiOpenWindow window,
        GuiEbox box,
        int last)
    {
        ButtonState(
            window,
            ScrollUp,
            box.SelectedLine == 0 ? 1 : 0);
        ButtonState(
            window,
            ScrollDown,
            (ushort)(box.LineHeights.Count - 1) <= (ushort)last
                ? 1
                : 0);
    }

    /// <summary>
    /// Ends the wait without closing any window; Close does the teardown.
    /// </summary>
    public void Dismiss()
    {
        Waiting = false;
    }

    /// <summary>
    /// Returns -1 for a close event and 0 otherwise, and flushes pending input after every other
    /// event.
    /// </summary>
    public int TextMessage(GuiMessage message)
    {
        switch (message.Event)
        {
            case GuiEvent.Close:
                Dismiss();
                CloseRequested = true;
                return -1;

            case GuiEvent.Control:
                _stack.SetInputMode(InputMode);
                if (_text is { } text)
                {
                    GuiEbox? box = text.FindEbox(TextBox, _stack.Errors);
                    switch (message.ControlId)
                    {
                        case ScrollUp:
                            if (box is not null)
                            {
                                ScrollTextUp(text, box, PageLines);
                            }

                            break;
                        case ScrollDown:
                            if (box is not null)
                            {
                                ScrollTextDown(text, box, PageLines);
                            }

                            break;
                        // The text button, like Space, Enter and Escape in Key, ends the wait only
                        // when no menu is open. A menu wait is ended by Finish.
                        case TextButton:
                            if (_menu is null)
                            {
                                Dismiss();
                            }

                            break;
                    }
                }

                break;

            case GuiEvent.Key:
                Key(message.KeyWord);
                break;
        }

        _stack.Input.FlushInput();
        return 0;
    }

    private void Key(int word)
    {
        if (_text is not { } text
            || text.FindEbox(TextBox, _stack.Errors) is not { } box)
        {
            return;
        }

        box.VisibleRange(out int first, out int last);
        switch (word)
        {
            case WordSpace:
            case BiosKey.Enter:
            case BiosKey.Escape:
                if (_menu is null)
                {
                    Dismiss();
                }

                break;
            case BiosKey.PageDown:
                ScrollTextDown(text, box, PageLines);
                break;
            case BiosKey.Down:
                ScrollTextDown(text, box, 1);
                break;
            case BiosKey.PageUp:
                ScrollTextUp(text, box, PageLines);
                break;
            case BiosKey.Up:
                ScrollTextUp(text, box, 1);
                break;
            case BiosKey.Home:
                Scroll(box, first);
                ArrowStates(text, box, last);
                _host.Refresh();
                break;
            case BiosKey.End:
                Scroll(box, last - (box.LineHeights.Count - 1));
                ArrowStates(text, box, last);
                _host.Refresh();
                break;
        }
    }

    /// <summary>
    /// Calls Scroll with +1 once per line, so positive counts move the view up. ScrollTextDown
    /// passes a negative count instead.
    /// </summary>
    private void ScrollTextUp(
        GuiOpenWindow window,
        GuiEbox box,
        int lines)
    {
        for (int index = 0; index < lines; index++)
        {
            Scroll(box, 1);
        }

        TextArrows(window, box);
    }

    private void ScrollTextDown(
        GuiOpenWindow window,
        GuiEbox box,
        int lines)
    {
        // Scrolls down only while the line count exceeds the last visible line (compared as
        // unsigned 16-bit values). The arrows are updated either way.
        box.VisibleRange(out _, out int last);
        if ((ushort)box.LineHeights.Count > (ushort)last)
        {
            Scroll(box, -lines);
        }

        TextArrows(window, box);
    }

    private void TextArrows(GuiOpenWindow window, GuiEbox box)
    {
        box.VisibleRange(out int _, out int last);
        ArrowStates(window, box, last);
        _host.Refresh();
    }

    /// <summary>
    /// Every scroll goes through the box's ScrollBack, drawing into the cursor page with the shared
    /// draw services and highlight.
    /// </summary>
    private void Scroll(GuiEbox box, int count)
    {
        box.ScrollBack(
            count,
            _stack.Services.Draw,
            _stack.Highlight,
            _stack.Cursor.Page,
            _stack.Errors);
    }

    /// <summary>
    /// Item buttons FirstItem to FirstItem+5 select slots 0 to 5 without pressing them. The scroll
    /// ids scroll the text box when one exists, and the page ids move the menu one page. Returns -1
    /// for a close event or for a key that selected an item, and 0 otherwise.
    /// </summary>
    public int MenuMessage(GuiMessage message)
    {
        int output = 0;
        switch (message.Event)
        {
            case GuiEvent.Close:
                CloseRequested = true;
                return -1;

            case GuiEvent.Control:
                int id = message.ControlId;
                if (id is >= FirstItem and <= FirstItem + 5)
                {
                    Select(id - FirstItem, false);
                }
                else if (id == ScrollUp
                    && TextBoxOf() is { } up)
                {
                    // TextBoxOf returns a box only when _text is set, so _text is non-null here.
                    ScrollTextUp(_text!, up, PageLines);
                }
                else if (id == ScrollDown
                    && TextBoxOf() is { } down)
                {
                    ScrollTextDown(_text!, down, PageLines);
                }
                else if (id == PageUp)
                {
                    Page(-1);
                }
                else if (id == PageDown)
                {
                    Page(1);
                }

                break;

            case GuiEvent.Key:
                output = MenuKey(message.KeyWord);
                break;
        }

        _stack.Input.FlushInput();
        return output;
    }

    private GuiEbox? TextBoxOf()
    {
        return _text?.FindEbox(TextBox, _stack.Errors);
    }

    private int MenuKey(int word)
    {
        TextWindow state = State;
        bool many = state.Items.Count > PageLines;
        switch (word)
        {
            case KeyOne:
            case KeyTwo:
            case KeyThree:
            case KeyFour:
            case KeyFive:
                // (word >> 8) - 2 maps KeyOne's high byte 0x02 to slot 0 and KeyFive's 0x06 to
                // slot 4.
                Select((word >> 8) - 2, true);
                return -1;
            case WordY:
            case WordLowerY:
                // Y selects slot 0 and N selects slot 1, but only for a yes/no state. Otherwise
                // the key falls through and 0 is returned.
                if (state.IsYesNo)
                {
                    Select(0, true);
                    return -1;
                }

                break;
            case WordN:
            case WordLowerN:
                if (state.IsYesNo)
                {
                    Select(1, true);
                    return -1;
                }

                break;
            case BiosKey.Down:
            case BiosKey.PageDown:
                // With more than five items, Down and Up page the menu. Otherwise, and always for
                // PageDown and PageUp, they scroll the text box by one line or by five.
                if (word == BiosKey.Down && many)
                {
                    Page(1);
                }
                else if (TextBoxOf() is { } endBox && _text is { } endText)
                {
                    ScrollTextDown(
                        endText,
                        endBox,
                        word == BiosKey.Down ? 1 : PageLines);
                }

                break;
            case BiosKey.Up:
            case BiosKey.PageUp:
                if (word == BiosKey.Up && many)
                {
                    Page(-1);
                }
                else if (TextBoxOf() is { } homeBox && _text is { } homeText)
                {
                    ScrollTextUp(
                        homeText,
                        homeBox,
                        word == BiosKey.Up ? 1 : PageLines);
                }

                break;
        }

        return 0;
    }

    /// <summary>
    /// Ignores a slot past the last item from MenuTop, and does nothing when no menu is open. A
    /// keyboard choice (pressed) also sets the button to state 4.
    /// </summary>
    private void Select(int slot, bool pressed)
    {
        TextWindow state = State;
        if (slot + state.MenuTop >= state.Items.Count
            || _menu is not { } menu)
        {
            return;
        }

        if (pressed)
        {
            ButtonState(menu, FirstItem + slot, 4);
        }

        Selected = slot;
    }

    /// <summary>
    /// Moves the state one page, then recomputes both page buttons and repaints the labels.
    /// PageDown gets state 1 once Items.Count - 5 &lt;= MenuPage; for example, with 12 items that
    /// happens when MenuPage reaches 7. PageUp gets state 1 when MenuTop is 0.
    /// </summary>
    private void Page(int direction)
    {
        if (_menu is not { } menu)
        {
            return;
        }

        TextWindow state = State;
        state.PageMenu(direction);
        ButtonState(
            menu,
            PageDown,
            state.Items.Count - PageLines <= state.MenuPage ? 1 : 0);
        ButtonState(
            menu,
            PageUp,
            state.MenuTop == 0 ? 1 : 0);
        MenuPaint();
    }

    private Func<GuiMessage, int> DialogMessage()
    {
        return message => DialogCallback().Handle(message);
    }

    /// <summary>
    /// Built anew for each message, and throws if the dialog is no longer open. The first delegate,
    /// when StringDialogCallback invokes it, sets DialogAccepted.
    /// </summary>
    private StringDialogCallback DialogCallback()
    {
        GuiOpenWindow window = _dialog
            ?? throw new InvalidOperationException(
                "The input dialog is not open.");
        return new StringDialogCallback(
            () => DialogAccepted = true,
            _stack.Inventory.StringDialog(
                window,
                message => _text is null ? 0 : TextMessage(message)));
    }

    /// <summary>
    /// Runs before a window's controls are drawn and paints the panel bitmap at the window's
    /// origin.
    /// </summary>
    private int PanelPaint(GuiOpenWindow window)
    {
        _panel.Draw(
            PanelPicture,
            window.X,
            window.Y,
            DrawMode.Source);
        return 0;
    }

    private int PortraitPaint()
    {
        DrawPortrait(_portrait);
        return 0;
    }

    /// <summary>
    /// Writes the upper-cased title at (6, 4). It then labels ten item buttons starting at MenuTop:
    /// filled slots get the item text and state 0, and slots past the end get an empty label and
    /// state 1.
    /// </summary>
    private int MenuPaint()
    {
        if (_menu is not { } menu || _state is not { } state)
        {
            return 0;
        }

        byte[] title = state.Title;
        // Converts ASCII a to z (97 to 122) to capitals by subtracting 32 from each byte of the
        // array returned by Title.
        for (int index = 0; index < title.Length; index++)
        {
            byte value = title[index];
            if (value is >= 97 and <= 122)
            {
                title[index] -= 32;
            }
        }

        GuiWindowText.Write(
            menu,
            MenuTitleX,
            MenuTitleY,
            "%C%C%C%s",
            _stack.Text,
            (int)FontCommand.SystemFont,
            255,
            GlyphBody,
            47,
            20,
            17,
            Encoding.Latin1.GetString(title));
        _stack.SetInputMode(InputMode);
        for (int slot = 0; slot < ItemSlots; slot++)
        {
            int id = FirstItem + slot;
            if (slot + state.MenuTop < state.Items.Count)
            {
                byte[] item = state.Items[state.MenuTop + slot];
                menu.SetButtonLabel(
                    id,
                    Encoding.Latin1.GetString(item),
                    _stack.Services.Draw,
                    _stack.Services.Interaction.Target as GuiControlRecord,
                    _stack.Errors);
                ButtonState(menu, id, 0);
            }
            else
            {
                menu.SetButtonLabel(
                    id,
                    string.Empty,
                    _stack.Services.Draw,
                    _stack.Services.Interaction.Target as GuiControlRecord,
                    _stack.Errors);
                ButtonState(menu, id, 1);
            }
        }

        return 0;
    }

    /// <summary>
    /// Picture 0 shows the empty portrait while a text window exists. Without one, nothing is
    /// cached, _portrait resets to 0 and nothing is drawn. Otherwise _portrait changes only when a
    /// bitmap was obtained.
    /// </summary>
    private void DrawPortrait(int picture)
    {
        if (_portraitBitmap is null || _portrait != picture)
        {
            _portraitBitmap = null;
            if (picture == 0)
            {
                if (_text is not null)
                {
                    _portraitBitmap = _art.EmptyPortrait;
                }
                else
                {
                    _portrait = 0;
                }
            }
            else
            {
                _portraitBitmap = _art.Portrait(picture);
            }

            if (_portraitBitmap is not null)
            {
                _portrait = picture;
            }
        }

        // Draws only if PortraitPlacement gives a position for the current layout and a bitmap is
        // cached. It then presents the display.
        if (PortraitPlacement.Where(_text is not null, false) is not var
            (x, y)
            || _portraitBitmap is not { } bitmap)
        {
            return;
        }

        WithoutCursor(() => _stack.Drawing.DrawBitmap(
            _stack.Cursor.Page,
            x,
            y,
            DrawMode.Source,
            bitmap,
            (uint)PortraitPlacement.Frame(picture)));
        _stack.Display.Present();
    }

    /// <summary>
    /// Sets the control's state and reports a missing button when the set fails. The button is
    /// redrawn immediately only for windows flagged by RedrawFlags.
    /// </summary>
    private void ButtonState(
        GuiOpenWindow window,
        int id,
        int state)
    {
        if (window.Controls.SetState(id, state) != 0)
        {
            _stack.Errors.ReportMissingButton(id);
            return;
        }

        if ((window.Flags & RedrawFlags) == 0
            || window.Controls.Button(id) is not { } button)
        {
            return;
        }

        GuiDrawServices draw = _stack.Services.Draw;
        // The draw context is saved and restored around the button draw so the window's clip and
        // origin do not affect later drawing.
        SavedDrawContext saved = new();
        draw.Context.Save(saved);
        draw.Context.LoadClip(window.Clip);
        draw.Context.SetOrigin(window.X, window.Y);
        window.Controls.DrawButton(
            button,
            ButtonDrawMode,
            _stack.Services.Interaction.Target as GuiControlRecord,
            draw);
        draw.Context.Restore(saved);
    }

    /// <summary>
    /// Supplies PieceBitmaps with the panel bitmap only for index PanelPicture; any other index
    /// gives null.
    /// </summary>
    private sealed class PanelSource(GuiStack stack)
        : DarkSun.Core.World.Inventory.IPieceBitmapSource
    {
        public DarkSun.Core.World.Inventory.IPieceBitmap? Read(int index)
        {
            return index == PanelPicture
                ? stack.Inventory.Resources.ReadBitmap(
                    PanelBitmap,
                    false)
                : null;
        }
    }
}
