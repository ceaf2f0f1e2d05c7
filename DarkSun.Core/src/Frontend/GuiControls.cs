/*
 * Keeps a window's controls as a list of records, finds them by type tag and number or by
 * reference, and replaces a record with a modified copy whenever a control changes. Buttons
 * ("BUTN") and form controls ("APFM") change state through bits in Flags and Status.
 * InitializeButton sizes a button, loads its bitmaps and icon, and works out where its icon and
 * label go. DrawButton later uses those positions and calls DrawFrame, which draws the bevels,
 * caption and check mark. Methods that take a record find its slot by reference, so callers must
 * pass the record currently in the list. Coordinates are cut to 16 bits, and results are 0 for
 * success and -1 for failure.
 */
using System.Text;

namespace DarkSun.Core.Frontend;

/// <summary>
/// The window control list. The engine keeps the controls a window was
/// built with in a list; this class is the host's model of that list.
/// </summary>
public sealed class GuiControls
{
    /// <summary>
    /// Resource type passed to LoadBitmap for both of a control's bitmaps. It is four characters
    /// long, including the trailing space.
    /// </summary>
    private const string ControlBitmapTag = "BMP ";
    /// <summary>
    /// Both mark bits together: RoundButtonFlag (4) | SquareButtonFlag (8) = 12.
    /// </summary>
    private const ushort RoundOrSquare = 12;
    /// <summary>
    /// DrawButton compares the low five bits of the window's flags with this value. A window whose
    /// bits give anything below 8 is not drawn.
    /// </summary>
    public const int ShownWindowState = 8;
    /// <summary>
    /// Indexes into GuiColors that DrawButton uses to pick the ink for a button's label.
    /// </summary>
    private const int SlotDark = 0;
    private const int SlotSelected = 4;
    private const int SlotNormal = 5;
    private const int SlotDisabled = 6;
    private const int SlotPressed = 9;
    /// <summary>
    /// Most caption characters kept by SetCaption and shown by ShownCaption.
    /// </summary>
    public const int CaptionLength = 24;
    /// <summary>
    /// Passed as the third argument of every DrawText call here, for captions and button labels
    /// alike.
    /// </summary>
    public const int CaptionInkIndex = 253;
    /// <summary>
    /// CaptionFlag, FrameFlag, InsetFlag and the two button bits are tested against DrawFlags.
    /// AltColorsFlag, HighlightFlag and CheckedFlag are tested against Flags.
    /// </summary>
    public const ushort CaptionFlag = 16;
    public const ushort FrameFlag = 1;
    public const ushort InsetFlag = 2;
    public const ushort RoundButtonFlag = 4;
    public const ushort SquareButtonFlag = 8;
    public const ushort AltColorsFlag = 8192;
    public const ushort HighlightFlag = 16384;
    public const ushort CheckedFlag = 32768;
    /// <summary>
    /// DrawButton treats mode 2 as a redraw: it works out the hover state itself and hides the
    /// cursor around each piece it paints.
    /// </summary>
    public const int RedrawMode = 2;
    /// <summary>
    /// SetState uses these values to set or clear CheckedFlag, and GetButtonState reports them.
    /// </summary>
    public const int ButtonSetState = 2;
    public const int ButtonClearState = 3;
    /// <summary>
    /// Status bit set by SetState(1). While it is set, ToggleOnRelease ignores the button and
    /// DrawButton uses the inactive ink and icon frame 2.
    /// </summary>
    public const ushort InertStatus = 2;
    public const ushort DisabledStatus = 8;

    /// <summary>
    /// Order matters: Find and FindIndex return the first match, and ControlAt returns the last.
    /// </summary>
    private readonly List<GuiControlRecord> _controls;

    public GuiControls(IEnumerable<GuiControlRecord> controls)
    {
        ArgumentNullException.ThrowIfNull(controls);
        // ToList makes a list owned by this instance, so later changes to the source sequence are
        // not seen. The records themselves are shared with the caller.
        _controls = controls.ToList();
    }

    /// <summary>
    /// Every control in the window, in the order they were given.
    /// </summary>
    public IReadOnlyList<GuiControlRecord> All => _controls;

    /// <summary>
    /// Raised after a button's state changed, with the button's number
    /// and the new state.
    /// </summary>
    public Action<int, int>? StateChanged { get; set; }

    /// <summary>
    /// Find a control of the given type by its number.
    /// </summary>
    public GuiControlRecord? Find(string tag, int id) =>
        _controls.FirstOrDefault(c => c.Tag == tag && c.Id == id);

    /// <summary>
    /// Find a button by its number (<c>GetButton</c>'s lookup).
    /// </summary>
    public GuiControlRecord? Button(int id) => Find("BUTN", id);

    /// <summary>
    /// Change a button's state and notify the host. Returns -1 when there
    /// is no button with that number.
    /// </summary>
    public int SetState(int id, int state)
    {
        // Matches the first button with this number. States 0 and 1 clear or set both InertStatus
        // and HighlightFlag, 2 and 3 change CheckedFlag, and 4 and 5 change status bit 0, which
        // DrawButton shows as pressed.
        var index = _controls.FindIndex(c => c.Tag == "BUTN" && c.Id == id);
        if (index < 0)
        {
            return -1;
        }
        var control = _controls[index];
        var flags = control.Flags;
        var status = control.Status;
        // Any other state leaves both fields as they are, but the record is still rewritten, the
        // event is still raised and 0 is returned.
        switch (state)
        {
            case 0:
                status = (ushort)(status & ~InertStatus);
                flags = (ushort)(flags & ~HighlightFlag);
                break;
            case 1:
                status |= InertStatus;
                flags |= HighlightFlag;
                break;
            case ButtonSetState:
                flags |= CheckedFlag;
                break;
            case ButtonClearState:
                flags = (ushort)(flags & ~CheckedFlag);
                break;
            case 4:
                status |= 1;
                break;
            case 5:
                status = (ushort)(status & ~1);
                break;
        }
        // The entry is replaced by a new record, so references the caller held to the old one no
        // longer pass IndexOfRecord.
        _controls[index] = control with { Flags = flags, Status = status };
        // Raised after the list is updated, so a handler that reads the list sees the new bits.
        StateChanged?.Invoke(id, state);
        return 0;
    }

    /// <summary>
    /// The control at a point, looking backwards from the most recently
    /// added one.
    /// </summary>
    public GuiControlRecord? ControlAt(int x, int y, string tag = "BUTN") =>
        _controls.LastOrDefault(c => c.Tag == tag && c.Contains(x, y));

    /// <summary>
    /// Draw a control's bitmap, frame, inset, caption and mark, keeping
    /// the inner rectangle it works out in the window's list.
    /// </summary>
    public int DrawFrame(GuiControlRecord control, int mode, GuiColors colors, IGuiWidgetPainter shapes, IGuiTextPainter text)
    {
        ArgumentNullException.ThrowIfNull(control);
        // The slot is looked up before drawing, so a record that is not in the list throws before
        // anything is painted.
        var index = IndexOfRecord(control);
        var result = DrawFrame(control, mode, colors, shapes, text, out var drawn);
        // Stores the record as drawn, which carries the Inner rectangle when the control is inset.
        _controls[index] = drawn;
        return result;
    }

    /// <summary>
    /// Draw a control's bitmap, frame, inset, caption and mark, returning
    /// the record with the inner rectangle it works out.
    /// </summary>
    public int DrawFrame(GuiControlRecord control, int mode, GuiColors colors, IGuiWidgetPainter shapes, IGuiTextPainter text, out GuiControlRecord drawn)
    {
        ArgumentNullException.ThrowIfNull(control);
        ArgumentNullException.ThrowIfNull(colors);
        ArgumentNullException.ThrowIfNull(shapes);
        ArgumentNullException.ThrowIfNull(text);

        // Right and bottom are inclusive: Left 10 and Width 20 give right 29.
        var left = (short)control.Left;
        var top = (short)control.Top;
        var right = (short)(control.Left + control.Width - 1);
        var bottom = (short)(control.Top + control.Height - 1);
        var flags = control.DrawFlags;

        if (control.BitmapId != 0)
        {
            // Draws the Bitmap that InitializeBitmaps put in the record, at the top-left corner
            // with frame 0.
            shapes.DrawBitmap(left, top, 0, control.Bitmap, 0);
        }
        if ((flags & FrameFlag) != 0)
        {
            GuiBevel.Draw(left, top, right, bottom, 0, colors, shapes);
        }
        if ((flags & InsetFlag) != 0)
        {
            var outer = new GuiRectangle(left, top, right, bottom);
            if ((flags & FrameFlag) != 0)
            {
                // With a frame, the inset starts 3 pixels inside it and also below the caption
                // when there is one. For example, top 10 with a caption font height of 8 puts the
                // inset top at 21. Without a frame, the inset uses the control's full rectangle.
                var caption = (flags & CaptionFlag) != 0 ? top + 3 + shapes.CaptionFontHeight : top + 3;
                outer = new GuiRectangle((short)(left + 3), (short)caption, (short)(right - 3), (short)(bottom - 3));
            }
            GuiBevel.Draw(outer.Left, outer.Top, outer.Right, outer.Bottom, 2, colors, shapes);
            // The inner area lies 3 pixels inside the inset bevel: an inset running from 13 to 50
            // gives an inner area from 16 to 47.
            var inner = new GuiRectangle((short)(outer.Left + 3), (short)(outer.Top + 3), (short)(outer.Right - 3), (short)(outer.Bottom - 3));
            control = control with { Inner = inner };
        }
        if ((flags & CaptionFlag) != 0)
        {
            // DrawCaption checks CaptionFlag again itself, so calling it directly is also guarded.
            DrawCaption(control, colors, text);
        }
        if ((flags & (RoundButtonFlag | SquareButtonFlag)) != 0)
        {
            // The mark is a 7-by-7 figure drawn at the control's top-left corner, in colours that
            // depend on mode.
            DrawButtonMark(control, left, top, mode, colors, shapes);
        }
        drawn = control;
        // Always reports success.
        return 0;
    }

    /// <summary>
    /// Give the bitmaps a control was built with back to the resource
    /// system.
    /// </summary>
    public int ReleaseBitmaps(GuiControlRecord control, Action<object>? free)
    {
        ArgumentNullException.ThrowIfNull(control);
        // Each bitmap that is not null is passed to free. The record keeps both references and the
        // list is not changed, so a null free makes this a no-op.
        if (control.Bitmap is { } normal)
        {
            free?.Invoke(normal);
        }
        if (control.SecondBitmap is { } other)
        {
            free?.Invoke(other);
        }
        return 0;
    }

    /// <summary>
    /// Draw a round or square button's mark, which shows whether the
    /// button is checked.
    /// </summary>
    private static void DrawButtonMark(GuiControlRecord control, int left, int top, int mode, GuiColors colors, IGuiWidgetPainter shapes)
    {
        // Colours come from Flags. Without AltColorsFlag, ink is slot 6 and dark is slot 5; with
        // it, ink is slot 0 and dark is slot 6.
        var flags = control.Flags;
        int ink, dark;
        if ((flags & AltColorsFlag) == 0)
        {
            ink = colors[6];
            dark = colors[5];
        }
        else
        {
            ink = colors[0];
            dark = colors[6];
        }
        // A highlighted button's border uses ink. Otherwise modes 0 and 3 use dark and every other
        // mode uses slot 4. For example, a plain button drawn in mode 1 gets a border of
        // colors[4].
        var border = (flags & HighlightFlag) != 0
            ? ink
            : (mode == 0 || mode == 3) ? dark : colors[4];
        // A checked mark is filled with the border colour, and an unchecked one with slot 2, or
        // slot 1 with AltColorsFlag.
        var mark = (flags & CheckedFlag) != 0 ? border : (flags & AltColorsFlag) == 0 ? colors[2] : colors[1];

        // Round: lines and corner points trace an octagon in the box from 0 to 6, and a 3-by-3
        // block from 2 to 4 is filled with the mark colour.
        if ((control.DrawFlags & RoundButtonFlag) != 0)
        {
            shapes.Line(Plus(left, 2), top, Plus(left, 4), top, border);
            shapes.Point(Plus(left, 5), Plus(top, 1), border);
            shapes.Line(Plus(left, 6), Plus(top, 2), Plus(left, 6), Plus(top, 4), border);
            shapes.Point(Plus(left, 5), Plus(top, 5), border);
            shapes.Line(Plus(left, 4), Plus(top, 6), Plus(left, 2), Plus(top, 6), border);
            shapes.Point(Plus(left, 1), Plus(top, 5), border);
            shapes.Line(left, Plus(top, 4), left, Plus(top, 2), border);
            shapes.Point(Plus(left, 1), Plus(top, 1), border);
            shapes.FillRect(Plus(left, 2), Plus(top, 2), Plus(left, 4), Plus(top, 4), mark);
        }
        else if ((control.DrawFlags & SquareButtonFlag) != 0)
        {
            // Square: a 7-by-7 outline with two diagonals drawn in the mark colour, so the cross
            // appears whether or not the button is checked.
            shapes.FrameRect(left, top, Plus(left, 6), Plus(top, 6), border);
            shapes.Line(Plus(left, 1), Plus(top, 1), Plus(left, 5), Plus(top, 5), mark);
            shapes.Line(Plus(left, 5), Plus(top, 1), Plus(left, 1), Plus(top, 5), mark);
        }
    }

    /// <summary>
    /// Wraps the sum to 16 bits, so 32767 + 1 gives -32768.
    /// </summary>
    private static int Plus(int value, int delta) => (short)(value + delta);

    /// <summary>
    /// Change one control's record, returning the changed record.
    /// </summary>
    public GuiControlRecord Update(GuiControlRecord control, Func<GuiControlRecord, GuiControlRecord> change)
    {
        ArgumentNullException.ThrowIfNull(control);
        ArgumentNullException.ThrowIfNull(change);
        // The lookup runs before change is called, so a record that is not in the list throws
        // without calling it. If change throws, the list is left as it was.
        var index = IndexOfRecord(control);
        var changed = change(control);
        _controls[index] = changed;
        return changed;
    }

    /// <summary>
    /// Add a control to the window's list.
    /// </summary>
    public void Add(GuiControlRecord control)
    {
        ArgumentNullException.ThrowIfNull(control);
        // Appended at the end, so ControlAt picks it over earlier controls that cover the same
        // point.
        _controls.Add(control);
    }

    /// <summary>
    /// Save a button's state in the given place.
    /// </summary>
    public int GetButtonState(int id, ref int state, GuiErrorState errors)
    {
        ArgumentNullException.ThrowIfNull(errors);
        // Only the first button with this number is checked. When there is none, state keeps its
        // previous value.
        var control = Button(id);
        if (control == null)
        {
            errors.ReportMissingButton(id);
            return -1;
        }
        // Reports only CheckedFlag: clear gives 3 and set gives 2.
        state = (control.Flags & CheckedFlag) == 0 ? ButtonClearState : ButtonSetState;
        return 0;
    }

    /// <summary>
    /// Change a button that was pressed an instant ago: its state turned
    /// around, and the button drawn again in the state it is now in.
    /// </summary>
    public int ToggleOnRelease(GuiControlRecord? underMouse, int argument, IGuiCursor cursor, IGuiControlPainter painter)
    {
        ArgumentNullException.ThrowIfNull(cursor);
        ArgumentNullException.ThrowIfNull(painter);
        // Nothing happens when there is no control under the mouse, the control is inert or
        // disabled, or the low 16 bits of argument are not 1. An argument of 65537 counts as 1.
        if (underMouse == null || (underMouse.Status & InertStatus) != 0 || (short)argument != 1 || (underMouse.Status & DisabledStatus) != 0)
        {
            return 0;
        }
        // underMouse must be the record currently in the list, or IndexOfRecord throws.
        var index = IndexOfRecord(underMouse);
        // XOR flips CheckedFlag, so every accepted release toggles it.
        var changed = underMouse with { Flags = (ushort)(underMouse.Flags ^ CheckedFlag) };
        _controls[index] = changed;
        // Only round and square buttons are repainted here, with the cursor hidden around the
        // painter's call. A true result from the painter means failure, and -1 is returned at
        // once.
        if ((changed.DrawFlags & (RoundButtonFlag | SquareButtonFlag)) != 0)
        {
            cursor.EraseIfPagesAgree();
            if (painter.Draw(changed, 1))
            {
                return -1;
            }
            cursor.DrawIfPagesAgree();
        }
        return 0;
    }

    /// <summary>
    /// Store a value with a control and set the given bits in its status.
    /// </summary>
    public void SetControlData(int id, uint value, int flagMask) => SetControlData(this, id, value, flagMask);

    /// <summary>
    /// Store a value with a control and set the given bits in its status.
    /// </summary>
    public static void SetControlData(GuiControls? window, int id, uint value, int flagMask)
    {
        // A null window is ignored. Otherwise the value is stored, and ChangeStatus with operation
        // 1 sets the mask bits. Both steps look up the first "APFM" with this number, and their -1
        // results are not checked.
        if (window == null)
        {
            return;
        }
        window.SetUserData(id, value);
        window.ChangeStatus(id, flagMask, 1);
    }

    /// <summary>
    /// Press a button for a while and let it go again.
    /// </summary>
    public void CycleButton(int id, int flag)
    {
        // A nonzero flag sets and then clears status bit 0 (states 4 and 5). Zero sets and then
        // clears InertStatus and HighlightFlag (states 1 and 0), which leaves both clear even if
        // they were set before. StateChanged fires twice, and nothing is painted here.
        if (flag != 0)
        {
            SetState(id, 4);
            SetState(id, 5);
        }
        else
        {
            SetState(id, 1);
            SetState(id, 0);
        }
    }

    /// <summary>
    /// Place a control at a point in its window, remember its callback and
    /// rectangle, and let the painter set it up. Returns -1 when that fails.
    /// </summary>
    public int Place(GuiControlRecord control, object callback, int left, int top, IGuiControlPainter painter)
    {
        ArgumentNullException.ThrowIfNull(control);
        ArgumentNullException.ThrowIfNull(painter);
        // The slot is found before the record is changed, so the original reference must be the
        // one in the list.
        var index = IndexOfRecord(control);
        var placed = control with { Callback = callback, Left = (short)left, Top = (short)top };
        // StoredRectangle is inclusive: Left 5 and Width 10 give right 14.
        placed = placed with
        {
            StoredRectangle = new GuiRectangle(placed.Left, placed.Top, (short)(placed.Left + placed.Width - 1), (short)(placed.Top + placed.Height - 1))
        };
        // Stored before Initialize runs, so the placed record stays in the list even when the
        // painter reports failure.
        _controls[index] = placed;
        return painter.Initialize(placed) ? -1 : 0;
    }

    /// <summary>
    /// Have the painter draw a control in full.
    /// </summary>
    public int DrawControl(GuiControlRecord control, IGuiControlPainter painter)
    {
        ArgumentNullException.ThrowIfNull(control);
        ArgumentNullException.ThrowIfNull(painter);
        // Mode 3 is a full draw. The list is not changed.
        return painter.Draw(control, 3) ? -1 : 0;
    }

    /// <summary>
    /// The rectangle of a form control. Returns -1 when there is no form
    /// control with that number.
    /// </summary>
    public int GetRectangle(int id, out GuiRectangle rectangle)
    {
        // Set to default first, so a caller still gets a value when no form control matches.
        rectangle = default;
        var control = Find("APFM", id);
        if (control == null)
        {
            return -1;
        }
        rectangle = control.Rectangle;
        return 0;
    }

    /// <summary>
    /// Store a value with a form control.
    /// </summary>
    public int SetUserData(int id, uint value)
    {
        var index = FindIndex("APFM", id);
        if (index < 0)
        {
            return -1;
        }
        _controls[index] = _controls[index] with { UserData = value };
        return 0;
    }

    /// <summary>
    /// Set (1), clear (2) or reset (3) bits in a form control's status.
    /// </summary>
    public int ChangeStatus(int id, int mask, int operation)
    {
        // Operations 1 and 2 OR the mask in or clear it out, and the result is cut to 16 bits, so
        // mask bits above 15 have no effect. Operation 3 zeroes the status. Any other operation
        // rewrites the record unchanged and returns 0.
        var index = FindIndex("APFM", id);
        if (index < 0)
        {
            return -1;
        }
        var control = _controls[index];
        var status = control.Status;
        switch (operation)
        {
            case 1:
                status = (ushort)(status | mask);
                break;
            case 2:
                status = (ushort)(status & ~mask);
                break;
            case 3:
                status = 0;
                break;
        }
        _controls[index] = control with { Status = status };
        return 0;
    }

    /// <summary>
    /// Index of the first control with this tag and number, or -1.
    /// </summary>
    private int FindIndex(string tag, int id) =>
        _controls.FindIndex(c => c.Tag == tag && c.Id == id);

    /// <summary>
    /// Load the bitmaps a control names and keep them in the window's list.
    /// </summary>
    public int InitializeBitmaps(GuiControlRecord control, IGuiResources resources, GuiErrorState errors)
    {
        ArgumentNullException.ThrowIfNull(control);
        var index = IndexOfRecord(control);
        var result = InitializeBitmaps(control, resources, errors, out var updated);
        // The updated record is stored even when loading failed, so whatever was loaded (a null,
        // or a bitmap that could not be prepared) stays in the list.
        _controls[index] = updated;
        return result;
    }

    /// <summary>
    /// Load the bitmaps a control names, returning the record that holds
    /// them. Returns -1 when one is missing or can't be prepared.
    /// </summary>
    public static int InitializeBitmaps(GuiControlRecord control, IGuiResources resources, GuiErrorState errors, out GuiControlRecord updated)
    {
        ArgumentNullException.ThrowIfNull(control);
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(errors);
        // updated starts as the input record, so a control that names no bitmaps comes back
        // unchanged.
        updated = control;
        if (control.BitmapId != 0)
        {
            var bitmap = resources.LoadBitmap(ControlBitmapTag, control.BitmapId);
            // The load result is put in the record before the null check, so updated shows the
            // attempt even on failure.
            control = control with { Bitmap = bitmap };
            updated = control;
            if (bitmap == null)
            {
                // The number is cut to 16 bits for the message: 70000 becomes "BMP 4464". A failed
                // Prepare returns -1 without setting a message.
                errors.Message = $"BMP {(ushort)control.BitmapId}";
                return -1;
            }
            if (resources.Prepare(bitmap) != 0)
            {
                return -1;
            }
        }
        if (control.SecondBitmapId != 0)
        {
            var second = resources.LoadBitmap(ControlBitmapTag, control.SecondBitmapId);
            // Built from control, which already holds the first Bitmap, so both loads appear in
            // updated. The second bitmap is tried even when BitmapId is 0.
            updated = control with { SecondBitmap = second };
            if (second == null)
            {
                errors.Message = $"BMP {(ushort)control.SecondBitmapId}";
                return -1;
            }
            if (resources.Prepare(second) != 0)
            {
                return -1;
            }
        }
        return 0;
    }

    /// <summary>
    /// Set a button up in its window: its size, its bitmaps and icon, and
    /// where its icon and label go.
    /// </summary>
    public int InitializeButton(GuiControlRecord control, GuiOpenWindow window, int left, int top, IGuiResources resources, IGuiMenuMetrics metrics, GuiErrorState errors)
    {
        ArgumentNullException.ThrowIfNull(control);
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(metrics);
        ArgumentNullException.ThrowIfNull(errors);
        // Looked up before any change, so the caller's reference must be the record in the list.
        var index = IndexOfRecord(control);
        var label = LabelBytes(control);
        var hasLabel = label.Length != 0;
        var marked = (control.DrawFlags & RoundOrSquare) != 0;
        left = (short)left;
        top = (short)top;
        short right, bottom;
        // A round or square button gets a fixed 7-pixel box. With a label, the box widens by the
        // width of two spaces plus the text. For example, left 10, a space 4 pixels wide and text
        // 30 pixels wide give right 10 + 6 + 8 + 30 = 54.
        if (marked)
        {
            right = (short)(left + 6);
            if (hasLabel)
            {
                right = (short)(right + (short)(metrics.GlyphWidth(32) * 2) + (short)metrics.TextWidth(label));
            }
            bottom = (short)(top + 6);
        }
        else
        {
            right = (short)(left + control.Width - 1);
            bottom = (short)(top + control.Height - 1);
        }
        // The window becomes the Callback that DrawButton later reads, and StoredRectangle is
        // cleared.
        control = control with { Callback = window, Left = (short)left, Top = (short)top, StoredRectangle = null };
        if (marked)
        {
            // Width and height become pixel counts: right 54 and left 10 give width 45, and the
            // box is always 7 pixels high.
            control = control with { Width = (short)(right - left + 1), Height = (short)(bottom - top + 1), StoredRectangle = null };
        }
        // Stored first because the instance InitializeBitmaps finds the slot by reference to this
        // exact record. It then replaces the entry, so it is read back below.
        _controls[index] = control;
        if (InitializeBitmaps(control, resources, errors) != 0)
        {
            return -1;
        }
        control = _controls[index];
        if (control.IconId != 0)
        {
            var icon = resources.LoadBitmap("ICON", control.IconId);
            control = control with { Icon = icon };
            // Stored before the null check, as with the bitmaps, so a failed load still leaves the
            // attempt in the list.
            _controls[index] = control;
            if (icon == null)
            {
                errors.Message = $"ICON {(ushort)control.IconId}";
                return -1;
            }
            if (resources.Prepare(icon) != 0)
            {
                return -1;
            }
        }
        // width is one less than the pixel count. Left 10 and right 54 give width 44 and centreX
        // 10 + 22 - 1 = 31; an odd width of 45 also gives 31, then one less, 30.
        var width = (short)(right - left);
        var centreX = (short)(left + (width >> 1) - 1);
        if ((width & 1) != 0)
        {
            centreX--;
        }
        var centreY = (short)(top + ((short)(bottom - top) >> 1));
        // The usable area starts 2 pixels in. A frame and an inset each take 1 more, and having
        // both takes 2 beyond that, so left 10 with both gives innerLeft 16.
        var innerLeft = (short)(left + 2);
        var innerRight = (short)(right - 2);
        var innerTop = (short)(top + 2);
        var innerBottom = (short)(bottom - 2);
        var framed = (control.DrawFlags & FrameFlag) != 0;
        var inset = (control.DrawFlags & InsetFlag) != 0;
        if (framed)
        {
            (innerLeft, innerRight, innerTop, innerBottom) = Shrink(innerLeft, innerRight, innerTop, innerBottom, 1);
        }
        if (inset)
        {
            (innerLeft, innerRight, innerTop, innerBottom) = Shrink(innerLeft, innerRight, innerTop, innerBottom, 1);
        }
        if (framed && inset)
        {
            (innerLeft, innerRight, innerTop, innerBottom) = Shrink(innerLeft, innerRight, innerTop, innerBottom, 2);
        }
        // Status bits 8-9 give the icon's horizontal alignment and bits 10-11 its vertical
        // alignment. PlaceIcon turns each into a position.
        if (control.IconId != 0)
        {
            var icon = control.Icon;
            control = control with
            {
                IconX = PlaceIcon((control.Status >> 8) & 3, left, innerLeft, innerRight, centreX, metrics.BitmapWidth(icon, 0)),
                IconY = PlaceIcon((control.Status >> 10) & 3, top, innerTop, innerBottom, centreY, metrics.BitmapHeight(icon, 0))
            };
        }
        if (hasLabel)
        {
            // Next to a mark, the label starts after the box plus at most 4 pixels. It is raised
            // by half the font height from row 3, so it centres on the mark's middle row.
            if (marked)
            {
                var spacing = (short)(metrics.GlyphWidth(32) * 2);
                control = control with
                {
                    LabelX = (short)(left + 6 + (spacing >= 4 ? 4 : spacing)),
                    LabelY = (short)(top + 3 - (metrics.FontHeight >> 1))
                };
            }
            else
            {
                // Other buttons take the label's alignment from status bits 4-5 (horizontal) and
                // 6-7 (vertical).
                var labelWidth = (short)metrics.TextWidth(label);
                control = control with
                {
                    LabelX = PlaceLabel((control.Status >> 4) & 3, left, innerLeft, innerRight, centreX, labelWidth),
                    LabelY = PlaceLabel((control.Status >> 6) & 3, top, innerTop, innerBottom, centreY, (short)metrics.FontHeight)
                };
            }
        }
        _controls[index] = control;
        return 0;
    }

    /// <summary>
    /// Draw a button with its frame, icon and label in its window. Nothing
    /// is drawn while the window is not shown.
    /// </summary>
    public int DrawButton(GuiControlRecord control, int mode, GuiControlRecord? underMouse, GuiDrawServices draw)
    {
        ArgumentNullException.ThrowIfNull(control);
        ArgumentNullException.ThrowIfNull(draw);
        // Callback must hold the GuiOpenWindow that InitializeButton set, or this throws.
        var window = control.Callback as GuiOpenWindow ?? throw new InvalidOperationException("The button has no window.");
        if ((window.Flags & 31) < ShownWindowState)
        {
            return 0;
        }
        var redraw = mode == RedrawMode;
        var saved = new SavedDrawContext();
        // The drawing context is saved before the window's clip and origin are loaded, and
        // restored after the label.
        draw.Context.Save(saved);
        draw.Context.LoadClip(window.Clip);
        draw.Context.SetOrigin(window.X, window.Y);
        // On a redraw, the mode is worked out: 1 when the control under the mouse has the same tag
        // and number, otherwise 0.
        int shownMode;
        if (!redraw)
        {
            shownMode = mode;
        }
        else if (underMouse != null && underMouse.Tag == control.Tag && underMouse.Id == control.Id)
        {
            shownMode = 1;
        }
        else
        {
            shownMode = 0;
        }
        // Only round or square buttons, or any button on a redraw, have their frame drawn. That
        // call replaces this record in the list, while the local copy is still used for the icon
        // and label.
        if ((control.DrawFlags & RoundOrSquare) != 0 || redraw)
        {
            if (redraw)
            {
                draw.Cursor.EraseIfPagesAgree();
            }
            if (DrawFrame(control, shownMode, draw.Colors, draw.Shapes, draw.Text) != 0)
            {
                return -1;
            }
            if (redraw)
            {
                draw.Cursor.DrawIfPagesAgree();
            }
        }
        var frame = 0;
        int ink;
        var altColors = (control.Flags & AltColorsFlag) != 0;
        // An inert button uses frame 2 and slot 0 or slot 6. Otherwise a hovered button uses frame
        // 1 and slot 4, and a plain button uses slot 5. A button with AltColorsFlag or an inset
        // uses slot 0 when inset and slot 6 when not. Status bit 0 overrides these with frame 3
        // and slot 9.
        if ((control.Status & InertStatus) != 0)
        {
            frame = 2;
            ink = draw.Colors[altColors ? SlotDark : SlotDisabled];
        }
        else
        {
            if (shownMode == 1)
            {
                frame = 1;
                ink = draw.Colors[SlotSelected];
            }
            else if (!altColors && (control.DrawFlags & InsetFlag) == 0)
            {
                ink = draw.Colors[SlotNormal];
            }
            else
            {
                ink = draw.Colors[(control.DrawFlags & InsetFlag) != 0 ? SlotDark : SlotDisabled];
            }
            if ((control.Status & 1) != 0)
            {
                frame = 3;
                ink = draw.Colors[SlotPressed];
            }
        }
        if (control.IconId != 0)
        {
            if (redraw)
            {
                draw.Cursor.EraseIfPagesAgree();
            }
            var icon = control.Icon;
            // Compared as unsigned 16-bit values: an icon with 2 frames asked for frame 3 falls
            // back to frame 0.
            if ((ushort)draw.Shapes.FrameCount(icon) < (ushort)frame)
            {
                frame = 0;
            }
            draw.Shapes.DrawBitmap(control.IconX, control.IconY, 0, icon, frame);
            if (redraw)
            {
                draw.Cursor.DrawIfPagesAgree();
            }
        }
        var label = LabelBytes(control);
        if (label.Length != 0)
        {
            if (redraw)
            {
                draw.Cursor.EraseIfPagesAgree();
            }
            draw.Text.DrawText(control.LabelX, control.LabelY, CaptionInkIndex, (short)ink, label);
            if (redraw)
            {
                draw.Cursor.DrawIfPagesAgree();
            }
        }
        draw.Context.Restore(saved);
        return 0;
    }

    private static byte[] LabelBytes(GuiControlRecord control)
    {
        // The label is Latin-1 encoded and kept to at most 255 bytes, for both measuring and
        // drawing.
        var bytes = Encoding.Latin1.GetBytes(control.Label);
        return bytes.Length <= 255 ? bytes : bytes[..255];
    }

    /// <summary>
    /// Moves each edge inward by the given amount.
    /// </summary>
    private static (short Left, short Right, short Top, short Bottom) Shrink(short left, short right, short top, short bottom, int by) =>
        ((short)(left + by), (short)(right - by), (short)(top + by), (short)(bottom - by));

    private static int PlaceIcon(int align, int outer, int innerStart, int innerEnd, int centre, int size)
    {
        // Alignment 0 uses the control's outer edge, 1 the inner start, 3 puts the far edge on the
        // inner end, and 2 centres. Centring a 16-pixel icon on 31 gives 23. A 15-pixel icon first
        // gives 24, and the odd size moves it one more, to 23.
        switch (align)
        {
            case 0:
                return outer;
            case 1:
                return innerStart;
            case 3:
                return (short)(innerEnd - (short)size + 1);
            default:
                var start = (short)(centre - ((short)size >> 1));
                return (size & 1) == 0 ? start : (short)(start - 1);
        }
    }

    private static int PlaceLabel(int align, int outer, int innerStart, int innerEnd, int centre, short size)
    {
        switch (align)
        {
            case 0:
                return outer;
            case 1:
                return innerStart;
            case 3:
                return (short)(innerEnd - size + 1);
            default:
                // Unlike PlaceIcon, an odd size is not shifted: a 15-pixel label centred on 31
                // starts at 24.
                return (short)(centre - (size >> 1));
        }
    }

    /// <summary>
    /// Set a control's caption, cut at its length limit or its first
    /// zero character.
    /// </summary>
    public int SetCaption(GuiControlRecord control, string text)
    {
        ArgumentNullException.ThrowIfNull(control);
        ArgumentNullException.ThrowIfNull(text);
        // The text is cut to 24 Latin-1 bytes and then at the first zero byte, so "Options\0x" is
        // stored as "Options".
        var bytes = Encoding.Latin1.GetBytes(text);
        var length = Math.Min(bytes.Length, CaptionLength);
        var end = Array.IndexOf(bytes, (byte)0, 0, length);
        var index = IndexOfRecord(control);
        _controls[index] = control with { Caption = Encoding.Latin1.GetString(bytes, 0, end < 0 ? length : end) };
        return 0;
    }

    /// <summary>
    /// The caption a control shows.
    /// </summary>
    public int GetCaption(GuiControlRecord control, out string text)
    {
        ArgumentNullException.ThrowIfNull(control);
        // Applies the same limits to the stored string, which also covers captions set through the
        // constructor or Update.
        text = ShownCaption(control);
        return 0;
    }

    /// <summary>
    /// Draw a control's caption along its top edge, placed left, right or
    /// in the middle as its flags say.
    /// </summary>
    public int DrawCaption(GuiControlRecord control, GuiColors colors, IGuiTextPainter painter)
    {
        ArgumentNullException.ThrowIfNull(control);
        ArgumentNullException.ThrowIfNull(colors);
        ArgumentNullException.ThrowIfNull(painter);
        if ((control.DrawFlags & CaptionFlag) == 0)
        {
            return 0;
        }
        painter.SelectUiFont();
        var caption = Encoding.Latin1.GetBytes(ShownCaption(control));
        var width = painter.TextWidth(caption);
        int left = (short)control.Left;
        int right = (short)(control.Left + control.Width - 1);
        int x;
        // Alignment here reads Flags, not DrawFlags. Bit 2 places the caption 2 pixels from the
        // left, and bit 8 ends it 2 pixels from the right. Otherwise it is centred: left 0, width
        // 100 and text width 40 give x = 0 + 49 - 20 = 29.
        if ((control.Flags & 2) != 0)
        {
            x = left + 2;
        }
        else if ((control.Flags & 8) != 0)
        {
            x = right - (width + 2);
        }
        else
        {
            x = left + ((short)(right - left) >> 1) - ((short)width >> 1);
        }
        // Drawn 2 pixels below the control's top edge, in colour slot 5.
        painter.DrawText((short)x, (short)(control.Top + 2), CaptionInkIndex, colors[5], caption);
        return 0;
    }

    private static string ShownCaption(GuiControlRecord control)
    {
        // Counts characters, not bytes, then stops at the first NUL.
        var caption = control.Caption.Length > CaptionLength ? control.Caption.Substring(0, CaptionLength) : control.Caption;
        var end = caption.IndexOf('\0');
        return end >= 0 ? caption.Substring(0, end) : caption;
    }

    private int IndexOfRecord(GuiControlRecord control)
    {
        // Only the same instance counts; an equal copy does not. Each change replaces the entry,
        // so a reference kept from before a change throws ArgumentException.
        var index = _controls.FindIndex(c => ReferenceEquals(c, control));
        if (index < 0)
        {
            throw new ArgumentException("The control is not one of this window's records.", nameof(control));
        }
        return index;
    }
}
