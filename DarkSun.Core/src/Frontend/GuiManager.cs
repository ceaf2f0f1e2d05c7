/*
 * Manages a stack of open windows: showing, hiding, activating, closing and repainting them, along
 * with their menu bars and nested submenus, edit boxes, buttons and drawing areas. All state is
 * shared through GuiManagerServices: the window list (index 0 is the front), the active window,
 * the Interaction record of what is under the pointer and what was pressed, and clip state that
 * includes a menu clip region. HandleMouse is the main entry point. It hit-tests through
 * FindUnderPoint and SearchEntries, redraws hover highlights with RedrawHovered and sends
 * notifications. It then routes presses to PressOn and releases to SelectMenuItem, an edit-box
 * click, ToggleButton or a notification. RepaintRegion narrows the desktop region and redraws
 * through RedrawWindows. RedrawWindows calls ShowWindow with the chain-redraw flag set, so the
 * stacking order and the active window stay as they are. Most methods return 0 on success and -1
 * on failure.
 */
namespace DarkSun.Core.Frontend;

/// <summary>
/// GUI window activation, deactivation, and closing.
/// </summary>
public sealed class GuiManager
{
    // Draw-mode words shared by button, window, and control painting.
    private const ushort ShownStateMask = 65504;
    /// <summary>
    /// ShowWindow clears the low five bits with the mask and ORs this in, so those bits hold one
    /// state value; HideWindow writes 4 into the same bits, and FindUnderPoint and RedrawWindows
    /// skip windows that carry 4.
    /// </summary>
    private const ushort ShownState = 8;
    private const ushort WindowStateMask = 65504;
    /// <summary>
    /// Serves both as "no item selected or hit" for menu indexes and as the failure result of most
    /// public methods.
    /// </summary>
    private const int NoEntry = -1;
    /// <summary>
    /// Item flag bits read by FinishSelection: bit 1 leaves the menus open, and bit 2 closes only
    /// the direct parent instead of the whole tree.
    /// </summary>
    private const ushort ItemKeepsPointerFlag = 1;
    private const ushort ItemClosesParentFlag = 2;
    private const int SelectedMode = 1;
    private const int NormalMode = 0;
    /// <summary>
    /// HandleMouse reads word 3 as x, word 4 as y (both signed) and word 6 as the button bits;
    /// Notify forwards exactly the first seven words.
    /// </summary>
    private const int PacketWords = 7;

    // Mouse packet masks.
    private const ushort PressMask = 2;
    /// <summary>
    /// These masks are tested against packet word 6; a press bit starts PressOn and a release bit
    /// starts the release dispatch.
    /// </summary>
    private const ushort ReleaseMask = 4;
    private const ushort RightPressMask = 8;
    private const ushort RightReleaseMask = 16;
    /// <summary>
    /// Sent as the event mask to the previous target on every packet, whether or not the target
    /// changed.
    /// </summary>
    private const ushort MoveMask = 8;
    /// <summary>
    /// On a button's status it marks a button whose release does not press it; as a notification
    /// mask it goes to the new target, and twice its value goes to the old one, when the target
    /// changes.
    /// </summary>
    private const ushort InertButtonStatus = 2;
    /// <summary>
    /// Covers status bits 2 and 4; a button with either bit set is passed over in hit testing.
    /// </summary>
    private const ushort DisabledButtonBits = 6;
    /// <summary>
    /// Only edit boxes with this flag can be hit or clicked.
    /// </summary>
    private const ushort SelectableBoxFlag = 2;

    // Title drawing geometry.
    private const int TitleY = 2;
    private const int TitleLeftMargin = 2;
    private const int WindowFrameMode = 2;
    private const int EntryDrawMode = 2;
    /// <summary>
    /// Entries with the top bit set are skipped in hit testing and drawing; on a pressed button's
    /// record, the same bit sets ButtonToggleResult to 0.
    /// </summary>
    private const ushort EntrySkipFlag = 32768;
    /// <summary>
    /// Index into Draw.Colors for the title ink.
    /// </summary>
    private const int TitleInkSlot = 5;

    /// <summary>
    /// Draws a named BUTN control, returning its identifier when pressed.
    /// </summary>
    public int DrawButton(GuiControls controls, int id, int mode)
    {
        ArgumentNullException.ThrowIfNull(controls);
        // The control is looked up by the BUTN tag and id; a missing control gives -1, otherwise
        // the result is whatever GuiControls.DrawButton returns, given the control now under the
        // pointer.
        GuiControlRecord? control = controls.Find("BUTN", id);
        return control is null ? NoEntry : controls.DrawButton(control, mode, ControlUnderPointer, Draw);
    }

    // -- Frontends ------------------------------------------------------

    public GuiManager(GuiManagerServices services)
    {
        // A null services bundle throws at once, so every member below can dereference Services
        // without checks.
        Services = services ?? throw new ArgumentNullException(nameof(services));
    }

    private GuiManagerServices Services { get; }
    private GuiDrawServices Draw => Services.Draw;
    private GuiInteraction Interaction => Services.Interaction;
    /// <summary>
    /// A read-only view of the same list that the methods below reorder through
    /// Services.Windows.Windows.
    /// </summary>
    private IReadOnlyList<GuiOpenWindow> WindowList => Services.Windows.Windows;

    /// <summary>The control recorded as the one under the pointer.</summary>
    private GuiControlRecord? ControlUnderPointer => Interaction.Target as GuiControlRecord;

    /// <summary>
    /// Maps a target back to the window's own control record, which the retained menus mutate.
    /// </summary>
    private static GuiControlRecord Live(GuiControlRecord control)
    {
        // The record is looked up again by Tag and Id in the controls of the window its Callback
        // points to. When Callback is not a window, or the lookup fails, the record passed in is
        // returned unchanged.
        return control.Callback is GuiOpenWindow window && window.Controls.Find(control.Tag, control.Id) is { } live
            ? live
            : control;
    }

    /// <summary>A window entry's control record.</summary>
    private static GuiControlRecord? ControlOf(GuiOpenWindow window, GuiWindowEntry entry)
    {
        // The entry id is cast to int for the lookup by tag and id.
        return window.Controls.Find(entry.Tag, (int)entry.Id);
    }

    private static bool SameObject(object? first, object? second)
    {
        // Two control records count as the same when tag, id and callback all match, even if they
        // are different instances. Anything else compares by reference, so menus, edit boxes and
        // windows must be the identical object.
        return first is GuiControlRecord a && second is GuiControlRecord b
            ? a.Tag == b.Tag && a.Id == b.Id && a.Callback == b.Callback
            : ReferenceEquals(first, second);
    }

    /// <summary>
    /// Each character becomes one Latin-1 byte, which is the form the text drawing and width calls
    /// take.
    /// </summary>
    private static byte[] Latin1(string text) => System.Text.Encoding.Latin1.GetBytes(text);

    // -- Edit boxes -----------------------------------------------------

    /// <summary>
    /// Moves focus, and the caret, onto a window's edit box.
    /// </summary>
    public int FocusEdit(GuiOpenWindow window, int id)
    {
        // Returns 0 whatever the highlight activation does.
        Services.Highlight.ActivateById(window, id, Services.Font, Draw, Services.Cursor.Page, Services.Errors);
        return 0;
    }

    /// <summary>
    /// Replaces an edit box's text, and redraws the box.
    /// </summary>
    public int SetEditText(GuiOpenWindow window, int id, ReadOnlySpan<byte> text)
    {
        ArgumentNullException.ThrowIfNull(window);
        // A missing edit box gives -1 before anything changes.
        GuiEbox? ebox = window.FindEbox(id, Services.Errors);
        if (ebox is null)
        {
            return NoEntry;
        }

        // The highlight is removed before the text is replaced; if SetText then fails, -1 is
        // returned with the highlight already gone.
        Services.Highlight.Remove(ebox);
        if (ebox.SetText(Services.Font, text) != 0)
        {
            return NoEntry;
        }

        ebox.MoveCaretWhenEqual(Services.Font, 0, 0);
        // The caret is drawn before the box redraw, and the redraw's result becomes the method's
        // result.
        Services.Highlight.DrawCaret(ebox, Services.Cursor.Page, Draw.Context, Draw.Shapes, Draw.Colors, Services.Errors);
        return ebox.Redraw(Draw, Services.Highlight, Services.Cursor.Page, Services.Errors);
    }

    /// <summary>
    /// Gets an edit box's text, capped by its record length.
    /// </summary>
    public int GetEditText(GuiOpenWindow window, int id, byte[] buffer, int length)
    {
        ArgumentNullException.ThrowIfNull(window);
        GuiEbox? ebox = window.FindEbox(id, Services.Errors);
        // A missing box gives -1; otherwise the box itself decides how many bytes it copies into
        // the buffer.
        return ebox is null ? NoEntry : ebox.GetText(buffer, length);
    }

    /// <summary>
    /// Hides a window, moving it behind the rest.
    /// </summary>
    public int HideWindow(GuiOpenWindow? window)
    {
        // A null window, or a failed deactivation, returns -1 before the flags or the stacking
        // order change.
        if (window is null || DeactivateWindow(window) != 0)
        {
            return NoEntry;
        }

        // Replaces the low five state bits with 4, the hidden state; ActivateWindow clears this
        // bit again.
        window.Flags = (ushort)((window.Flags & WindowStateMask) | 4);

        List<GuiOpenWindow> windows = Services.Windows.Windows;
        int position = windows.IndexOf(window);
        // The window moves to the back of the list: [A, B, C] with A hidden becomes [B, C, A]. A
        // window already last, or not in the list, is not moved.
        if (position >= 0 && position < windows.Count - 1)
        {
            windows.RemoveAt(position);
            windows.Add(window);
        }

        if (ReferenceEquals(Services.Windows.Active, window))
        {
            // The front window of the reordered list takes over as the active window.
            Services.Windows.Active = windows.Count > 0 ? windows[0] : null;
        }

        // Clips are recomputed for the new order before the area the window covered is repainted.
        Services.Clips.Recompute(Interaction.Flags);

        if (RepaintRegion(window.Clip) != 0)
        {
            return NoEntry;
        }

        // If the pointer was over this window, the hover target is dropped so that later packets
        // do not address a hidden window.
        if (ReferenceEquals(Interaction.HitWindow, window))
        {
            Interaction.Target = null;
            Interaction.TargetTag = null;
            Interaction.HitWindow = null;
        }

        return 0;
    }

    /// <summary>
    /// Redraws a menu bar, and the parts on its parents it overlaps.
    /// </summary>
    public int ChainRedraw(GuiMenu? menu)
    {
        // The menu clip is rebuilt from scratch: it is cleared first, then every menu in the open
        // chain is merged into it.
        if (Services.ClipState.MenuClip.Clear() == NoEntry)
        {
            return NoEntry;
        }

        GuiOpenWindow? active = Services.Windows.Active;
        // The walk goes from the given menu down through each selected item's submenu, and stops
        // at a menu with no selection or at an item with no submenu.
        for (GuiMenu? current = menu; current is not null;
             current = current.Selected != NoEntry ? current.GetItem(current.Selected, SelectedMode, out _)?.Submenu : null)
        {
            // Menu bounds are offset by the active window's position, or by zero when no window is
            // active.
            GuiRectangle bounds = GuiRectangles.Offset(current.Bounds, active?.X ?? 0, active?.Y ?? 0);
            if (GuiRegion.UnionRectangle(Services.ClipState.MenuClip, bounds, Services.ClipState.MenuClip) == NoEntry)
            {
                return NoEntry;
            }
        }

        // Despite the name, no drawing happens here; clips are recomputed once, after the whole
        // chain has been merged.
        Services.Clips.Recompute(Interaction.Flags);
        return 0;
    }

    /// <summary>
    /// Opens a menu with its items unselected.
    /// </summary>
    public int OpenMenu(GuiMenu? menu)
    {
        ArgumentNullException.ThrowIfNull(menu);

        // The menu clip is built only when it is still empty; a failure while building it gives
        // -1.
        if (Services.ClipState.MenuClip.IsEmpty() && ChainRedraw(menu) != 0)
        {
            return NoEntry;
        }

        // The panel and items are drawn between Suspend and Resume of the clip state.
        Services.ClipState.Suspend();

        // The neutral panel.
        GuiBevel.Draw(menu.Bounds.Left, menu.Bounds.Top, menu.Bounds.Right, menu.Bounds.Bottom, NormalMode,
            Draw.Colors, Draw.Shapes);

        // Every item is drawn in NormalMode; the menu's Selected index is not changed here.
        for (int index = 0; index < menu.Items.Count; index++)
        {
            menu.DrawItem(index, NormalMode, Interaction.Hover, Services.ScreenRight, Draw.Colors, Draw.Shapes, Draw.Text);
        }

        Services.ClipState.Resume();
        return 0;
    }

    /// <summary>
    /// Closes every submenu a window's menu bars are holding open.
    /// </summary>
    public int CloseAllMenus(GuiOpenWindow window)
    {
        ArgumentNullException.ThrowIfNull(window);

        // Only MENU entries that hold a GuiMenu are closed, and the first failure stops the loop
        // with -1.
        foreach (GuiWindowEntry entry in window.Entries)
        {
            if (entry.Tag == "MENU" && entry.Resource is GuiMenu menu && CloseMenu(menu) != 0)
            {
                return NoEntry;
            }
        }

        return 0;
    }

    /// <summary>
    /// Closes a menu, leaving its tip under the pointer at rest.
    /// </summary>
    public int CloseMenu(GuiMenu? menu)
    {
        ArgumentNullException.ThrowIfNull(menu);

        // The selection is saved before the loop below resets it, so the old item can be redrawn
        // at the end.
        int selected = menu.Selected;
        GuiMenu root = menu.Root ?? menu;
        GuiOpenWindow? window = root.Owner as GuiOpenWindow;

        // Descends to the deepest open submenu by following each selected item's submenu.
        GuiMenu deepest = menu;
        while (deepest.Selected != NoEntry && deepest.GetItem(deepest.Selected, SelectedMode, out _)?.Submenu is { } submenu)
        {
            deepest = submenu;
        }

        // Climbs back up one level per pass: it captures the child's screen region, moves to the
        // parent, clears the parent's selection and repaints that region. For example, with M
        // (item 2 open) holding S1 (item 0 open) holding S2, the first pass repaints S2 and clears
        // S1, and the second pass repaints S1 and clears M.
        while (!ReferenceEquals(deepest, menu))
        {
            GuiRegion bounds = new();
            bounds.SetToRectangle(deepest.Bounds);
            GuiRegion.Translate(bounds, window?.X ?? 0, window?.Y ?? 0, bounds);

            // A level whose Owner is not a menu ends the climb, so only menu-owned levels are
            // cleared.
            if (deepest.Owner is not GuiMenu parent)
            {
                break;
            }

            deepest = parent;
            deepest.Selected = NoEntry;
            // Bit 32768 of Interaction.Flags is set only while the chain is rebuilt and the region
            // repainted; the mask 32767 then clears it again.
            Interaction.Flags |= 32768;
            ChainRedraw(root);
            RepaintRegion(bounds);
            Interaction.Flags &= 32767;
        }

        Services.Clips.Recompute(Interaction.Flags);

        // Only closing a root menu marks that no menu is open.
        if (menu.Root is null)
        {
            Interaction.MenuOpen = 0;
        }

        // The old item is redrawn as normal unless Interaction shows the pointer over that same
        // item of this menu.
        if (selected != NoEntry
            && (!ReferenceEquals(Interaction.Target, menu) || Interaction.Index != selected))
        {
            Services.ClipState.Suspend();
            if (menu.DrawItem(selected, NormalMode, Interaction.Hover, Services.ScreenRight, Draw.Colors, Draw.Shapes, Draw.Text) != 0)
            {
                return NoEntry;
            }

            Services.ClipState.Resume();
        }

        return 0;
    }

    /// <summary>
    /// Shows where a menu item leads, opening a submenu under the item.
    /// </summary>
    public int SelectMenuItem(GuiMenu menu, int index)
    {
        ArgumentNullException.ThrowIfNull(menu);

        // Only the low 16 bits count, so 65535 also means no item; selecting nothing returns 0.
        if (unchecked((short)index) == NoEntry)
        {
            return 0;
        }

        GuiMenuItem? item = menu.GetItem(index, SelectedMode, out _);

        IGuiCursor cursor = Draw.Cursor;
        bool opensSubmenu = false;

        // With nothing selected yet, there is no open chain to close; only the cursor is erased.
        if (menu.Selected == NoEntry)
        {
            cursor.EraseIfPagesAgree();
        }
        else
        {
            // Choosing the item that is already selected closes whatever its submenu has open,
            // then finishes as a plain selection.
            if (menu.Selected == unchecked((short)index))
            {
                if (item?.Submenu is { Selected: not NoEntry } submenu)
                {
                    cursor.EraseIfPagesAgree();
                    CloseMenu(submenu);
                    cursor.DrawIfPagesAgree();
                }

                return FinishSelection(menu, item);
            }

            // Choosing a different item first closes this menu's whole open chain.
            cursor.EraseIfPagesAgree();
            if (CloseMenu(menu) != 0)
            {
                return NoEntry;
            }
        }

        // Only items with a non-zero SubmenuLink open anything; other items fall through to
        // FinishSelection.
        if (item is not null && item.SubmenuLink != 0)
        {
            menu.Selected = unchecked((short)index);

            GuiMenu root = menu.Root ?? menu;
            // The root is recorded as the open menu tree, and the menu clip is rebuilt from it
            // before the item and the submenu are drawn.
            Interaction.OpenRoot = root;

            if (ChainRedraw(root) != 0)
            {
                return NoEntry;
            }

            Services.ClipState.Suspend();
            menu.DrawItem(index, SelectedMode, Interaction.Hover, Services.ScreenRight, Draw.Colors, Draw.Shapes, Draw.Text);
            Services.ClipState.Resume();

            GuiMenu? submenu = item.Submenu;
            if (submenu is not null)
            {
                OpenMenu(submenu);
            }

            Interaction.MenuOpen = 1;
            opensSubmenu = true;
        }

        cursor.DrawIfPagesAgree();

        // Opening a submenu reports the item's command without closing anything; otherwise
        // FinishSelection may close the tree.
        return opensSubmenu ? CommandOf(item) : FinishSelection(menu, item);
    }

    /// <summary>
    /// Closes a finished submenu, resting the tip, and reports the item's command.
    /// </summary>
    private int FinishSelection(GuiMenu menu, GuiMenuItem? item)
    {
        // Only items in a submenu (one with a Root) that lack the keep-pointer flag close menus
        // here; root-bar items just report their command.
        if (menu.Root is not null && item is not null && (item.Flags & ItemKeepsPointerFlag) == 0)
        {
            // With the closes-parent flag, only the menu that owns this submenu is closed;
            // otherwise the whole tree from the root is closed.
            GuiMenu? parent = (item.Flags & ItemClosesParentFlag) != 0
                ? menu.Owner as GuiMenu
                : menu.Root;

            Draw.Cursor.EraseIfPagesAgree();

            if (parent is not null && CloseMenu(parent) != 0)
            {
                return NoEntry;
            }

            // The target is cleared first, so focus selection receives null at the current mouse
            // position.
            Interaction.Target = null;
            RedrawHovered(SelectedMode);

            Services.Pointer.SelectFocus(Interaction.Target as GuiControlRecord, Services.Cursor.MouseX, Services.Cursor.MouseY);
            Draw.Cursor.DrawIfPagesAgree();
        }

        return CommandOf(item);
    }

    /// <summary>A menu item's command, or zero when it is still open.</summary>
    private static int CommandOf(GuiMenuItem? item) => item is null || item.CommandId == 0 ? 0 : item.CommandId;

    /// <summary>
    /// Finds the menu item a key stands for, anywhere in a window's bars.
    /// </summary>
    public bool FindMenuHotkey(GuiOpenWindow window, GuiMenu menu, GuiMessage request, out GuiMessage result)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(menu);

        // The result starts as the request, and a search that fails leaves it that way.
        result = request;

        // While an item is selected, the search goes only into that item's open submenu and never
        // checks this level, so it ends at the deepest open menu.
        if (menu.Selected != NoEntry)
        {
            return menu.GetItem(menu.Selected, SelectedMode, out _)?.Submenu is { } submenu
                && FindMenuHotkey(window, submenu, request, out result);
        }

        // Word 6 of the message carries the key; both sides are folded so that case does not
        // matter.
        byte key = Fold((byte)request[6]);
        for (int index = 0; index < menu.Items.Count; index++)
        {
            GuiMenuItem item = menu.Items[index];
            // Items with hotkey 0 never match, and the first matching item wins.
            if (item.Hotkey != 0 && Fold(item.Hotkey) == key)
            {
                SelectMenuItem(menu, index);
                // The returned message is the request with word 1 replaced by the item's command,
                // and keyboard input is directed to the window.
                result = request.WithWord(1, item.CommandId);
                Services.KeyTarget.Window = window;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Finds the menu item a key stands for among a window's bars.
    /// </summary>
    public bool FindWindowMenuHotkey(GuiOpenWindow window, GuiMessage request, out GuiMessage result)
    {
        ArgumentNullException.ThrowIfNull(window);

        result = request;

        // Bars are tried in entry order, and the first bar that matches wins; on false, result
        // equals the request.
        foreach (GuiWindowEntry entry in window.Entries)
        {
            if (entry.Tag == "MENU"
                && entry.Resource is GuiMenu menu
                && FindMenuHotkey(window, menu, request, out result))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Folds a letter to capitals for hotkey matching, leaving other bytes unchanged.
    /// </summary>
    private static byte Fold(byte character) => character is >= (byte)'a' and <= (byte)'z'
        ? (byte)(character - ((byte)'a' - (byte)'A'))
        : character;

    /// <summary>
    /// Maps a live control record to the handler that Notify hands to GuiNotifications.Send; when
    /// it is unset, null is passed.
    /// </summary>
    public Func<GuiControlRecord, Action<GuiMessage>>? NotificationHandlers { get; set; }

    /// <summary>
    /// Dispatches a mouse packet: hit testing, cursor movement, drag updates,
    /// press and release handling, and notifications to control owners.
    /// </summary>
    /// <remarks>
    /// Returns the pressed control's identifier, or zero when nothing was
    /// pressed, for the platform main loop.
    /// </remarks>
    public int HandleMouse(ReadOnlySpan<ushort> packet)
    {
        // Packets shorter than seven words throw before any state changes.
        if (packet.Length < PacketWords)
        {
            throw new ArgumentException($"A mouse packet has {PacketWords} words.", nameof(packet));
        }

        IGuiMouseCursor cursor = Services.Cursor;
        // The display stays locked through hit testing and cursor drawing, and is unlocked before
        // notifications go out and on the early drag-reject exit.
        Interaction.DisplayLocked = 1;

        // Words are reinterpreted as signed, so 65535 becomes -1.
        short x = unchecked((short)packet[3]);
        short y = unchecked((short)packet[4]);
        ushort flags = packet[6];
        int pressed = 0;

        // Hit testing.
        cursor.MouseX = x;
        cursor.MouseY = y;

        // The previous target is captured first, because FindUnderPoint overwrites
        // Interaction.HitWindow.
        string? oldTag = Interaction.TargetTag;
        object? old = Interaction.Target;
        short oldIndex = Interaction.Index;
        GuiOpenWindow? oldWindow = Interaction.HitWindow;

        FindUnderPoint(x, y, out object? hit, out int index);

        // A dragged APFM control follows the cursor and snaps to its grid.
        short cursorX = x;
        short cursorY = y;
        // A drawing area is dragged only while Pointer.HoverId is non-zero. Its own HoverId
        // selects the mode: 1 snaps to the grid, 2 runs DragCallback, and any other value leaves
        // the point as it is.
        if (hit is GuiControlRecord dragged && dragged.Tag == "APFM" && Services.Pointer.HoverId != 0)
        {
            // The drop point is the pointer's position relative to the inner area plus the drag
            // offset. With x = 150, Inner.Left = 100 and DragOffsetX = 5, dropX is 55.
            int dropX = (short)(x - dragged.Inner.Left + dragged.DragOffsetX);
            int dropY = (short)(y - dragged.Inner.Top + dragged.DragOffsetY);
            int adjustedX = x;
            int adjustedY = y;
            bool rejected = false;

            switch (dragged.HoverId)
            {
                case 1:
                    rejected = GuiCoordinates.SnapToGrid(dropX, dropY, out adjustedX, out adjustedY) != 0;
                    break;
                case 2 when dragged.DragCallback is { } drag:
                    rejected = drag(dropX, dropY, ref adjustedX, ref adjustedY) != 0;
                    break;
            }

            // A rejected drop returns -1 without moving the cursor or changing the hover state.
            if (rejected)
            {
                Interaction.DisplayLocked = 0;
                return NoEntry;
            }

            // Reposition when the point still hits the same control.
            FindUnderPoint(x, y, out object? adjustedHit, out int adjustedIndex);
            if (SameObject(adjustedHit, hit) || adjustedIndex == index)
            {
                cursorX = (short)(adjustedX - dragged.DragOffsetX + dragged.Inner.Left);
                cursorY = (short)(adjustedY - dragged.DragOffsetY + dragged.Inner.Top);
            }
        }

        // The drawn cursor can differ from MouseX and MouseY, which keep the raw point.
        cursor.X = cursorX;
        cursor.Y = cursorY;

        // Without page flipping, or when the shown and work pages agree, the cursor is erased;
        // otherwise the flipped page is repainted.
        if (cursor.PageFlipping == 0 || cursor.ShownPage == cursor.WorkPage)
        {
            cursor.Erase();
        }
        else
        {
            cursor.RepaintPageFlipped();
        }

        // This must run before Target is overwritten, so that RedrawHovered repaints the old
        // target as normal.
        if (!SameObject(Interaction.Target, hit) || Interaction.Index != index)
        {
            RedrawHovered(0); // NormalMode
        }

        Interaction.Target = hit;
        Interaction.Index = unchecked((short)index);
        Interaction.TargetTag = hit is not null ? TagOf(hit) : null;

        // The new target is drawn selected only when something was hit and either the target or
        // the index changed.
        if (Interaction.Target is not null || Interaction.Index != NoEntry)
        {
            if (!SameObject(Interaction.Target, old) || Interaction.Index != oldIndex)
            {
                RedrawHovered(1); // SelectedMode
            }
        }

        // Focus goes to the window's own record of the control, resolved through Live.
        Services.Pointer.SelectFocus(Interaction.Target is GuiControlRecord target ? Live(target) : null, x, y);

        if (cursor.PageFlipping == 0 || cursor.ShownPage == cursor.WorkPage)
        {
            cursor.Draw();
        }

        Interaction.DisplayLocked = 0;

        // Notify reaches only control records, so menus, edit boxes and windows never receive
        // these events.
        Notify(oldTag, old, oldWindow, MoveMask, packet);

        // Leave and enter notifications compare only targets, not menu indexes.
        if (!SameObject(old, Interaction.Target))
        {
            Notify(oldTag, old, oldWindow, InertButtonStatus * 2, packet);
            Notify(Interaction.TargetTag, Interaction.Target, Interaction.HitWindow, InertButtonStatus, packet);
        }

        // Press handling.
        if ((flags & (PressMask | RightPressMask)) != 0
            && Interaction.Target is { } pressed0
            && PressOn(pressed0, flags, packet) != 0)
        {
            return NoEntry;
        }

        // Release handling.
        if ((flags & (ReleaseMask | RightReleaseMask)) == 0)
        {
            return pressed;
        }

        // Any release activates the window under the pointer before the target is handled.
        ActivateWindow(Interaction.HitWindow);

        switch (Interaction.Target)
        {
            case null:
                return pressed;
            case GuiMenu menu:
                // Releasing over a menu selects the item under the pointer and returns its
                // command.
                pressed = SelectMenuItem(menu, Interaction.Index);
                break;
            case GuiEbox ebox:
                // Only selectable boxes take the click; a failed click returns -1.
                if ((ebox.Flags & SelectableBoxFlag) != 0 && ebox.Click(cursor.MouseX, cursor.MouseY, Services.Font, Draw, Services.Highlight, cursor.Page, Services.Errors) != 0)
                {
                    return NoEntry;
                }

                break;
            // A button fires only when the release lands on the same button and index where the
            // press began, and the button is not inert.
            case GuiControlRecord { Tag: "BUTN" } button when
                 SameObject(Interaction.PressedButton, Interaction.Target) &&
                 Interaction.PressedButtonIndex == Interaction.Index &&
                 (Live(button).Status & InertButtonStatus) == 0:
                GuiControlRecord live = Live(button);
                if (ToggleButton(live, SelectedMode) != 0)
                {
                    return NoEntry;
                }

                // The record is resolved again after the toggle, and its id becomes the return
                // value.
                live = Live(live);
                pressed = live.Id;
                Interaction.ButtonToggleResult = (short)((live.Flags & EntrySkipFlag) == 0 ? 1 : 0);
                break;
            case GuiControlRecord { Tag: "APFM" } control:
                // Drawing areas get mask 128 for a right release and 32 for a left one; both are
                // sent when both bits are set.
                if ((flags & RightReleaseMask) != 0)
                {
                    Notify(Interaction.TargetTag, control, Interaction.HitWindow, 128, packet);
                }

                if ((flags & ReleaseMask) != 0)
                {
                    Notify(Interaction.TargetTag, control, Interaction.HitWindow, 32, packet);
                }

                break;
        }

        // The press record is cleared once a release over a target has been handled; a release
        // over nothing returns earlier and keeps it.
        Interaction.PressWindow = null;
        Interaction.PressTarget = null;
        Interaction.PressTag = null;
        Interaction.PressIndex = NoEntry;

        // Keyboard input follows the window under the pointer.
        Services.KeyTarget.Window = Interaction.HitWindow;
        return pressed;
    }

    /// <summary>
    /// Presses on a control, toggling buttons and notifying drawing areas.
    /// </summary>
    /// <remarks>Returns non-zero on failure.</remarks>
    private int PressOn(object pressed, ushort bits, ReadOnlySpan<ushort> packet)
    {
        // Every press records its window, target, tag and index, which the release path then
        // compares.
        Interaction.PressWindow = Interaction.HitWindow;
        Interaction.PressTarget = pressed;
        Interaction.PressTag = TagOf(pressed);
        Interaction.PressIndex = Interaction.Index;

        if (pressed is GuiControlRecord control)
        {
            switch (control.Tag)
            {
                case "BUTN":
                    // The button is remembered for the release match, then toggled with argument 0
                    // and shown through its live record.
                    Interaction.PressedButton = pressed;
                    Interaction.PressedButtonIndex = Interaction.Index;
                    return ToggleButton(Live(control), 0);
                case "APFM":
                    GuiControlRecord target = control;
                    // Drawing areas get mask 256 for a right press and 64 for a left one, and both
                    // can fire from one packet.
                    if ((bits & RightPressMask) != 0)
                    {
                        Notify(Interaction.TargetTag, target, Interaction.HitWindow, 256, packet);
                    }

                    if ((bits & PressMask) != 0)
                    {
                        Notify(Interaction.TargetTag, target, Interaction.HitWindow, 64, packet);
                    }

                    break;
            }
        }

        return 0;
    }

    private int ToggleButton(GuiControlRecord button, int argument)
    {
        // Only buttons whose Callback is a window are toggled; any other button reports 0. Each
        // call gets a new FramePainter.
        return button.Callback is GuiOpenWindow window
            ? window.Controls.ToggleOnRelease(
                button,
                argument,
                Draw.Cursor,
                new FramePainter(window.Controls, Draw))
            : 0;
    }

    private void Notify(string? tag, object? control, GuiOpenWindow? window, ushort mask, ReadOnlySpan<ushort> packet)
    {
        // Only control records with a known tag are notified. The event goes to the live record,
        // with window id 0 when no window is given and with the packet cut to seven words.
        if (control is GuiControlRecord owner && tag is not null)
        {
            GuiControlRecord live = Live(owner);
            GuiNotifications.Send(tag, live, window?.Id ?? 0, mask, packet[..PacketWords], NotificationHandlers?.Invoke(live));
        }
    }

    /// <summary>The structure tag of a hit target.</summary>
    private static string TagOf(object target) => target switch
    {
        GuiControlRecord control => control.Tag,
        GuiMenu => "MENU",
        GuiEbox => "EBOX",
        _ => "WIND"
    };

    // -- Window display -------------------------------------------------

    public Func<int, int>? RefreshHook { get; set; }

    /// <summary>
    /// Redraws the item currently under the pointer.
    /// </summary>
    public int RedrawHovered(int mode)
    {
        // Menus redraw the hovered item only when an index is set, and any mode other than 1 is
        // drawn as normal. Buttons are drawn through their window's controls with the mode as
        // given. Other targets draw nothing, and the result is always 0.
        switch (Interaction.Target)
        {
            case GuiMenu menu:
                if (Interaction.Index != NoEntry)
                {
                    Services.ClipState.Suspend();
                    menu.DrawItem(Interaction.Index, mode == SelectedMode ? SelectedMode : NormalMode, Interaction.Hover,
                        Services.ScreenRight, Draw.Colors, Draw.Shapes, Draw.Text);
                    Services.ClipState.Resume();
                }

                break;
            case GuiControlRecord { Tag: "BUTN" } button:
                GuiControlRecord live = Live(button);
                if (live.Callback is GuiOpenWindow window)
                {
                    window.Controls.DrawButton(live, mode, ControlUnderPointer, Draw);
                }

                break;
        }

        return 0;
    }

    /// <summary>
    /// Lets the platform present a redrawn window set.
    /// </summary>
    /// <remarks>
    /// Non-zero vetoes the refresh.
    /// </remarks>
    public int RefreshDisplay()
    {
        // A veto before presenting returns -1 without presenting.
        if (RefreshHook is { } vetoed && vetoed(0) != 0)
        {
            return NoEntry;
        }

        Services.Cursor.RedrawPending = 1;
        Services.Display.Present();

        // A veto after presenting still returns -1, although the display has already been
        // presented.
        return RefreshHook is { } veto && veto(1) != 0 ? NoEntry : 0;
    }

    /// <summary>
    /// The operating position of an edit box or named control.
    /// </summary>
    public static int ControlRectangle(object control, out GuiRectangle rectangle)
    {
        // The rectangle is in window coordinates; SearchEntries offsets it by the window's
        // position. Other targets get a cleared rectangle, and the result is always 0.
        switch (control)
        {
            case GuiEbox ebox:
                rectangle = ebox.TextArea;
                break;
            case GuiControlRecord { Tag: "BUTN" or "APFM" } record:
                rectangle = record.Rectangle;
                break;
            default:
                GuiRectangles.Clear(out rectangle);
                break;
        }

        return 0;
    }

    /// <summary>
    /// The control under a point, and the menu item under it.
    /// </summary>
    public int FindUnderPoint(int x, int y, out object? hit, out int index)
    {
        // The hit is reset, so a point over nothing leaves HitWindow and hit null and the index at
        // -1.
        Interaction.HitWindow = null;
        hit = null;
        index = NoEntry;

        List<GuiOpenWindow> windows = Services.Windows.Windows;
        // Windows are searched from front to back.
        for (int position = 0; position < windows.Count; position++)
        {
            // A window with flag 256 ends the search after itself. In [A, B] with A flagged, only
            // A is ever tested.
            if (position != 0 && (windows[position - 1].Flags & 256) != 0)
            {
                break;
            }

            GuiOpenWindow window = windows[position];
            // Hidden windows, those carrying state 4, are skipped.
            if ((window.Flags & 4) != 0)
            {
                continue;
            }

            bool inWindow = window.Clip.Contains(x, y);
            bool inMenus = Services.ClipState.MenuClip.Contains(x, y);
            // A window counts when the point lies in its clip or in the menu clip, because open
            // menus can reach outside the window.
            if (!inWindow && !inMenus)
            {
                continue;
            }

            Interaction.HitWindow = window;
            // The window itself is the fallback hit until one of its entries claims the point.
            hit = window;

            int result = SearchEntries(window, x, y, inWindow, inMenus, ref hit, ref index);
            // SearchEntries returns 0 once an entry claims the point and 1 to keep searching.
            if (result != 1)
            {
                return result;
            }
        }

        return 0;
    }

    /// <summary>
    /// Searches a window's entries for the one holding a point.
    /// </summary>
    private int SearchEntries(GuiOpenWindow window, int x, int y, bool inWindow, bool inMenus, ref object? hit, ref int index)
    {
        foreach (GuiWindowEntry entry in window.Entries)
        {
            object? control = ResourceOf(window, entry);
            // Null resources, entries with the skip flag, ACCL entries and buttons with disabled
            // status bits are passed over.
            if (control is null
                || (entry.Flags & EntrySkipFlag) != 0
                || (entry.Tag == "ACCL"
                    || (control is GuiControlRecord { Tag: "BUTN" } button && (button.Status & DisabledButtonBits) != 0)))
            {
                continue;
            }

            // A menu bar above the content answers before its contents.
            if (inMenus && entry.Tag == "MENU" && control is GuiMenu menu)
            {
                GuiMenu? hitMenu = null;
                int hitIndex;
                // HitTest receives the window's position and sets both the menu that was hit and
                // the item index; the index is copied out even on a miss.
                menu.HitTest(x, y, window.X, window.Y, ref hitMenu, out hitIndex);

                index = hitIndex;
                if (hitMenu is not null)
                {
                    hit = hitMenu;
                }

                // A hit on a submenu or on any item ends the search.
                if (!ReferenceEquals(hit, window) || index != NoEntry)
                {
                    return 0;
                }

                continue;
            }

            // Entries other than menus need the point inside the window's own clip.
            if (!inWindow)
            {
                continue;
            }

            ControlRectangle(control, out GuiRectangle operating);
            operating = GuiRectangles.Offset(operating, window.X, window.Y);
            if (!GuiRectangles.Contains(operating, x, y))
            {
                continue;
            }

            // An edit box counts only when selectable.
            if (control is GuiEbox ebox && (ebox.Flags & SelectableBoxFlag) == 0)
            {
                continue;
            }

            // Only the part of the control that lies in the window's clip counts, so a covered
            // portion does not take the hit.
            if (!window.Clip.Touches(operating))
            {
                continue;
            }

            GuiRegion visible = new();
            GuiRegion.IntersectRectangle(window.Clip, operating, visible);
            if (visible.Contains(x, y))
            {
                hit = control;
                // A drawing area records the hit but lets the search go on, so a later entry can
                // claim the point instead.
                if (entry.Tag != "APFM")
                {
                    return 0;
                }
            }
        }

        return 1;
    }

    /// <summary>
    /// The resource an entry refers to, with the window's own control
    /// record standing for the buttons and drawing areas stored there.
    /// </summary>
    private static object? ResourceOf(GuiOpenWindow window, GuiWindowEntry entry)
    {
        // Buttons and drawing areas resolve to the window's control records; other tags use the
        // entry's resource.
        return entry.Tag is "BUTN" or "APFM"
            ? ControlOf(window, entry)
            : entry.Resource;
    }

    /// <summary>
    /// Shows a window, brought to the front.
    /// </summary>
    public int ShowWindow(GuiOpenWindow? window)
    {
        if (window is null)
        {
            return NoEntry;
        }

        List<GuiOpenWindow> windows = Services.Windows.Windows;

        // Unless a chain redraw is running, the window moves to the front and becomes active. A
        // window that is not in the list is not inserted.
        if ((Interaction.Flags & GuiInteraction.ChainRedrawFlag) == 0
            && windows.Count > 0
            && !ReferenceEquals(windows[0], window)
            && windows.Remove(window))
        {
            windows.Insert(0, window);
        }

        if ((Interaction.Flags & GuiInteraction.ChainRedrawFlag) == 0)
        {
            Services.Windows.Active = window;
        }

        // The draw context is saved here and restored on every exit that follows.
        SavedDrawContext saved = new();
        Draw.Context.Save(saved);

        // Drawing is clipped to the window, with the window's position as the origin, so
        // everything below uses window coordinates.
        Draw.Context.LoadClip(window.Clip);
        Draw.Context.SetOrigin(window.X, window.Y);

        Services.Clips.Recompute(Interaction.Flags);
        // The window is marked with the shown state value 8.
        window.Flags = (ushort)((window.Flags & ShownStateMask) | ShownState);

        // A non-zero before-controls callback aborts with -1 before anything is drawn.
        if (window.BeforeControlsCallback is { } before && before(window) != 0)
        {
            Draw.Context.Restore(saved);
            return NoEntry;
        }

        Draw.Cursor.EraseIfPagesAgree();

        GuiControlRecord? body = window.Body;
        // DrawFrame can hand back a different body record, which is stored before its result is
        // checked.
        int frameResult = window.Controls.DrawFrame(window.Body, WindowFrameMode, Draw.Colors, Draw.Shapes, Draw.Text, out body);
        window.Body = body;
        if (frameResult != 0)
        {
            Draw.Context.Restore(saved);
            return NoEntry;
        }

        if (window.Title.Length != 0)
        {
            DrawTitle(window);
        }

        GuiManager.FramePainter framePainter = new(window.Controls, Draw);

        // Entries are drawn in list order, and those with the skip flag are left out.
        foreach (GuiWindowEntry entry in window.Entries)
        {
            if ((entry.Flags & EntrySkipFlag) != 0)
            {
                continue;
            }

            switch (entry.Tag)
            {
                case "MENU":
                    if (entry.Resource is GuiMenu menu)
                    {
                        OpenMenu(menu);
                    }

                    break;
                case "BUTN":
                    if (ControlOf(window, entry) is { } button)
                    {
                        window.Controls.DrawButton(button, EntryDrawMode, ControlUnderPointer, Draw);
                    }

                    break;
                case "APFM":
                    if (ControlOf(window, entry) is { } drawingArea)
                    {
                        window.Controls.DrawControl(drawingArea, framePainter);
                    }

                    break;
                case "EBOX":
                    if (entry.Resource is GuiEbox ebox)
                    {
                        ebox.Draw(Draw, Services.Highlight, Services.Cursor.Page, Services.Errors);
                    }

                    break;
            }
        }

        // A non-zero after-controls callback aborts with -1 once all controls are drawn.
        if (window.AfterControlsCallback is { } after && after(window) != 0)
        {
            Draw.Context.Restore(saved);
            return NoEntry;
        }

        Draw.Cursor.DrawIfPagesAgree();

        Draw.Context.Restore(saved);
        Services.Display.Present();

        return 0;
    }

    /// <summary>
    /// Draws a window's title in the frame's bar.
    /// </summary>
    private void DrawTitle(GuiOpenWindow window)
    {
        Draw.Text.SelectUiFont();

        byte[] title = Latin1(window.Title);
        short width = unchecked((short)Draw.Text.TextWidth(title));

        int x;
        // Body flag 2 puts the title on the left, flag 8 on the right, and anything else centres
        // it. For example, with a frame from 10 to 210 and a width of 60, the right-aligned x is
        // 210 - 62 - 10 = 138, the centred x is 100 - 30 = 70, and the left-aligned x is 2.
        if ((window.Body.Flags & 2) != 0)
        {
            x = TitleLeftMargin;
        }
        else if ((window.Body.Flags & 8) != 0)
        {
            x = unchecked((short)(unchecked((short)(window.Frame.Right - (width + TitleLeftMargin)))
                                  - window.Frame.Left));
        }
        else
        {
            x = unchecked((short)((unchecked((short)(window.Frame.Right - window.Frame.Left))) >> 1))
                - (width >> 1);
        }

        // The ink comes from colour slot 5.
        Draw.Text.DrawText(x, TitleY, 253, Draw.Colors[TitleInkSlot], title);
    }

    /// <summary>
    /// Redraws every visible window, in stacking order.
    /// </summary>
    public int RedrawWindows()
    {
        // The flag stops ShowWindow from reordering the list or changing the active window while
        // this loop walks it by index.
        Interaction.Flags |= GuiInteraction.ChainRedrawFlag;

        for (int position = 0; position < Services.Windows.Windows.Count; position++)
        {
            GuiOpenWindow window = Services.Windows.Windows[position];
            if ((window.Flags & 4) == 0 && ShowWindow(window) != 0)
            {
                // The mask 64511 clears bit 1024 of Interaction.Flags, on the failure exit and on
                // the normal one.
                Interaction.Flags &= 64511;
                return NoEntry;
            }
        }

        Interaction.Flags &= 64511;
        return 0;
    }

    /// <summary>
    /// Repaints the windows showing an exposed desktop region.
    /// </summary>
    public int RepaintRegion(GuiRegion region)
    {
        GuiRegion saved = new();
        // The desktop region is swapped for the exposed region while every window is redrawn, then
        // put back with clips recomputed, whether or not the redraw failed.
        GuiRegion.Copy(Services.ClipState.Desktop, saved);

        GuiRegion.Copy(region, Services.ClipState.Desktop);
        Services.Clips.Recompute(Interaction.Flags);

        if (RedrawWindows() == NoEntry)
        {
            GuiRegion.Copy(saved, Services.ClipState.Desktop);
            Services.Clips.Recompute(Interaction.Flags);
            return NoEntry;
        }

        GuiRegion.Copy(saved, Services.ClipState.Desktop);
        Services.Clips.Recompute(Interaction.Flags);
        return 0;
    }

    /// <summary>
    /// Closes a window, handing every bitmap its drawing holds to a callback.
    /// </summary>
    /// <remarks>
    /// A null callback releases the managed references to the collector.
    /// </remarks>
    public int CloseWindow(GuiOpenWindow? window, Action<object>? free = null)
    {
        if (window is null)
        {
            return NoEntry;
        }

        // A window holding a saved surface deletes it.
        if ((window.Flags & 16384) != 0)
        {
            Services.Surfaces.DeleteSurface(window.SavedSurface);
        }

        // Remove it from the stacking order.
        List<GuiOpenWindow> windows = Services.Windows.Windows;
        // The front window is removed directly; a window further back is removed with List.Remove
        // unless the list holds exactly one window.
        if (windows.Count > 0 && ReferenceEquals(windows[0], window))
        {
            windows.RemoveAt(0);
        }
        else if (windows.Count != 1)
        {
            windows.Remove(window);
        }

        // Clips are recomputed before any resources are released.
        Services.Clips.Recompute(Interaction.Flags);

        // Release the entries the window drawing holds on to.
        foreach (GuiWindowEntry entry in window.Entries)
        {
            switch (entry.Tag)
            {
                case "MENU":
                    // A failure while freeing submenus returns -1 at once, before the later
                    // entries and the body are released.
                    if (entry.Resource is GuiMenu menu && menu.FreeSubmenus() != 0)
                    {
                        return NoEntry;
                    }

                    break;
                case "BUTN":
                {
                    if (ControlOf(window, entry) is not { } button)
                    {
                        break;
                    }

                    // A button's bitmaps are always passed to ReleaseBitmaps; its icon goes to the
                    // callback only when one is given.
                    window.Controls.ReleaseBitmaps(button, free);
                    if (button.Icon is { } icon && free is not null)
                    {
                        free(icon);
                    }

                    break;
                }
                case "APFM":
                    if (ControlOf(window, entry) is { } drawingArea)
                    {
                        window.Controls.ReleaseBitmaps(drawingArea, free);
                    }

                    break;
                case "EBOX":
                    (entry.Resource as GuiEbox)?.Destroy(Services.Highlight, free);
                    break;
            }
        }

        // The window body's bitmaps are released last.
        window.Controls.ReleaseBitmaps(window.Body, free);

        if (ReferenceEquals(Services.Windows.Active, window))
        {
            Services.Windows.Active = null;
        }

        if (ReferenceEquals(Services.KeyTarget.Window, window))
        {
            Services.KeyTarget.Window = null;
        }

        // The highlight's box and target are cleared for every closed window, whichever window
        // they belonged to.
        Services.Highlight.Box = null;
        Services.Highlight.Target = null;

        if (ReferenceEquals(Interaction.HitWindow, window))
        {
            Interaction.Target = null;
            Interaction.TargetTag = null;
            Interaction.HitWindow = null;
        }

        return 0;
    }

    /// <summary>
    /// Activates a window, deactivating the previously active one.
    /// </summary>
    public int ActivateWindow(GuiOpenWindow? window)
    {
        // A different window deactivates the old one first; if that fails, -1 is returned and
        // Active is left unchanged.
        if (!ReferenceEquals(Services.Windows.Active, window))
        {
            GuiOpenWindow? previous = Services.Windows.Active;
            if (previous is not null && DeactivateWindow(previous) != 0)
            {
                return NoEntry;
            }

            Services.Windows.Active = window;
        }

        // A null window clears the active window after deactivating the previous one, and returns
        // 0.
        if (window is null)
        {
            return 0;
        }

        // The mask 65531 clears state bit 4, so a hidden window is no longer treated as hidden.
        window.Flags &= 65531;
        Draw.Context.SetOrigin(window.X, window.Y);
        Draw.Context.LoadClip(window.Clip);

        // Each edit box ends its highlight, and each menu bar closes whatever the pointer's target
        // does not need.
        foreach (GuiWindowEntry entry in window.Entries)
        {
            switch (entry.Tag)
            {
                case "EBOX":
                    if (entry.Resource is GuiEbox ebox && Services.Highlight.End(ebox) != 0)
                    {
                        return NoEntry;
                    }

                    break;
                case "MENU":
                    if (entry.Resource is GuiMenu menu && CloseOpenMenuOnActivation(menu) != 0)
                    {
                        return NoEntry;
                    }

                    break;
            }
        }

        return 0;
    }

    /// <summary>
    /// Closes an open submenu that the activation's target says to close.
    /// </summary>
    private int CloseOpenMenuOnActivation(GuiMenu menu)
    {
        // This is null when the pointer is not over a menu or is over a root bar, because only
        // submenus have a Root.
        GuiMenu? targetRoot = (Interaction.Target as GuiMenu)?.Root;

        if (targetRoot is null)
        {
            // With the target outside any submenu, a bar with nothing open needs no work.
            if (menu.Selected == NoEntry)
            {
                return 0;
            }

            // When the open item is also the hovered index, only that item's submenu is closed; an
            // item without a submenu link is left alone.
            if (menu.Selected == Interaction.Index)
            {
                GuiMenuItem? item = menu.GetItem(Interaction.Index, SelectedMode, out _);
                if (item is null)
                {
                    return NoEntry;
                }

                if (item.SubmenuLink == 0)
                {
                    return 0;
                }

                Draw.Cursor.EraseIfPagesAgree();
                if (item.Submenu is { } submenu && CloseMenu(submenu) != 0)
                {
                    return NoEntry;
                }

                Draw.Cursor.DrawIfPagesAgree();
                return 0;
            }
        }
        else if (ReferenceEquals(targetRoot, menu))
        {
            // A target inside this bar's own submenu tree keeps the bar open.
            return 0;
        }

        // In every other case, including a target in another bar's tree, the whole bar is closed.
        Draw.Cursor.EraseIfPagesAgree();
        if (CloseMenu(menu) != 0)
        {
            return NoEntry;
        }

        Draw.Cursor.DrawIfPagesAgree();
        return 0;
    }

    /// <summary>
    /// Deactivates a window, ending its edit box and closing its menus.
    /// </summary>
    public int DeactivateWindow(GuiOpenWindow? window)
    {
        if (window is null)
        {
            return 0;
        }

        foreach (GuiWindowEntry entry in window.Entries)
        {
            switch (entry.Tag)
            {
                case "EBOX":
                    // Each edit box in the window ends its highlight.
                    if (entry.Resource is GuiEbox ebox && Services.Highlight.End(ebox) != 0)
                    {
                        return NoEntry;
                    }

                    break;
                case "MENU":
                    Draw.Cursor.EraseIfPagesAgree();
                    // Menus are closed on the currently active window, not on the window passed
                    // in. From ActivateWindow the two are the same, because Active changes only
                    // afterwards. This runs once for each MENU entry.
                    GuiOpenWindow? active = Services.Windows.Active;
                    if (active is not null && CloseAllMenus(active) != 0)
                    {
                        return NoEntry;
                    }

                    Draw.Cursor.DrawIfPagesAgree();
                    break;
            }
        }

        return 0;
    }
    /// <summary>
    /// Repaints a control's own frame through its draw cache.
    /// </summary>
    private sealed class FramePainter : IGuiControlPainter
    {
        /// <summary>
        /// The painter holds the window's controls and draw services, which are used for frame
        /// drawing.
        /// </summary>
        private readonly GuiControls controls;
        private readonly GuiDrawServices services;

        public FramePainter(GuiControls controls, GuiDrawServices draw)
        {
            this.controls = controls;
            services = draw;
        }

        /// <summary>
        /// Controls are never initialised through this painter; any such call throws.
        /// </summary>
        public bool Initialize(GuiControlRecord control) =>
            throw new NotSupportedException("The window show only draws.");

        /// <summary>
        /// Reports true when DrawFrame returns non-zero.
        /// </summary>
        public bool Draw(GuiControlRecord control, int mode) =>
            controls.DrawFrame(control, mode, services.Colors, services.Shapes, services.Text) != 0;
    }
}
