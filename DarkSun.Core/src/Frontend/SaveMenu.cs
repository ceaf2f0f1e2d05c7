using System.Text;
using DarkSun.Core.World;
using DarkSun.Core.World.Inventory;

namespace DarkSun.Core.Frontend;

/// <summary>
/// The Select Save Game window's behaviour (<c>SAVE_RES.C</c>): ten record slots from the save directory, a caption typed into
/// an edit box, and Confirm to save or load.
/// </summary>
public sealed class SaveMenu
{
    private readonly byte[] _image;
    private readonly ISaveMenuFiles _files;
    private readonly ISaveMenuScreen _screen;
    private readonly ISaveMenuServices _services;

    /// <summary>
    /// Creates the menu over the save files; without a screen or services the menu draws nothing and uses the default services.
    /// </summary>
    public SaveMenu(ISaveMenuFiles files, ISaveMenuScreen? screen = null, ISaveMenuServices? services = null)
    {
        // The image is 125 * 10 + 2 = 1252 bytes: the base word, then ten records. Record 3 has
        // its name at 377 and its caption at 457.
        _image = new byte[SaveMenu.RecordSize * SaveMenu.Slots + FilenameAt];
        _files = files ?? throw new ArgumentNullException(nameof(files));
        _screen = screen ?? new NullSaveMenuScreen();
        _services = services ?? DefaultSaveMenuServices.Instance;
    }

    /// <summary>
    /// The calls the routines make, in order (upstream: <c>menu_stuff</c>, <c>scan_slots</c>, <c>save_dialog_callback</c>, ...).
    /// </summary>
    public List<string> Calls { get; } = [];

    /// <summary>The eighty-byte save-file name area of each record.</summary>
    public const int FilenameSize = 80;

    /// <summary>Where the save file names start in each record: after the two-byte record base at the head of the image.</summary>
    public const int FilenameAt = 2;

    /// <summary>Where the captions start in each record: right after its name.</summary>
    public const int CaptionAt = FilenameAt + FilenameSize;

    /// <summary>The save windows' caption slots per page.</summary>
    public const int Slots = 10;

    /// <summary>One save record's stride (<c>SAVE_RES.C</c>:119).</summary>
    public const int RecordSize = 125;

    public const int FirstSlotControl = 2059, ConfirmControl = 2057, CancelControl = 2058;

    /// <summary>The caption field's control id (<c>CONSTANTS.H</c>).</summary>
    public const int CaptionField = 4001;

    /// <summary>The caption field's capacity: <c>type_in_letters</c> (<c>char_name[45]</c>).</summary>
    public const int CaptionLimit = 44;

    /// <summary>Whether the menu is showing.</summary>
    public bool IsOpen { get; private set; }

    /// <summary>Whether the menu loads (true) or saves (false).</summary>
    public bool LoadFlag { get; private set; }

    /// <summary>The highlighted record: <c>record - record_base</c>.</summary>
    public int SelectedSlot { get; private set; }

    /// <summary>
    /// The index of the first record this window shows (upstream: <c>save_or_load_col</c>), stored as a signed word in the image's
    /// first two bytes.
    /// </summary>
    public int BaseSlot
    {
        // The base is a sign-extended little-endian word; the bytes FF FF read back as -1.
        get => (short)(_image[0] | (_image[1] << 8));
        set
        {
            // Only the low 16 bits are kept.
            _image[0] = unchecked((byte)value);
            _image[1] = unchecked((byte)(value >> 8));
        }
    }

    /// <summary>A record's save-file name.</summary>
    public string Filename(int record) => Text(FilenameOffset(record), FilenameSize);

    /// <summary>A record's caption (<c>file_location</c>, 43 bytes).</summary>
    public string Caption(int record) => Text(CaptionOffset(record), 43);

    /// <summary>Records a save file's name (<c>scan_slots</c>' name store).</summary>
    public void SetFilename(int record, string name) => Put(FilenameOffset(record), FilenameSize, name);

    private static int FilenameOffset(int record) => record * RecordSize + FilenameAt;

    private static int CaptionOffset(int record) => record * RecordSize + CaptionAt;

    /// <summary>
    /// Puts up the load menu (<c>menu_load</c>): the ten slots, the menu itself.
    /// </summary>
    public void OpenLoad()
    {
        LoadFlag = true;
        Calls.Add("menu_load_open");
        Open();
    }

    /// <summary>Puts up the save menu (<c>menu_save</c>). The same machinery as <see cref="OpenLoad"/>, with the save branches.</summary>
    public void OpenSave()
    {
        LoadFlag = false;
        Calls.Add("menu_save_open");
        Open();
    }

    /// <summary>Picks the menu to open, the way the load and save callers do.</summary>
    public void Open(bool load)
    {
        if (load)
        {
            OpenLoad();
        }
        else
        {
            OpenSave();
        }
    }

    private void Open()
    {
        IsOpen = true;
        // SelectedSlot is not reset between openings, so the previously chosen row is pressed
        // again.
        _screen.ControlState(SelectedSlot + FirstSlotControl, 4);
        ScanSlots(Slots);
        for (int slot = 0; slot < Slots; slot++)
        {
            ShowSlot(slot);
        }
        SelectSlot(SelectedSlot);
        _screen.Opened(LoadFlag);
        _screen.Refresh();
    }

    /// <summary>
    /// <c>scan_slots</c> (<c>SAVE_RES.C</c>:743): <paramref name="count"/> records become empty - the name cleared and the caption
    /// emptied; beside it the files are listed, and each one whose number falls among those records becomes that record's name —
    /// the full <c>PATH_PREFIX + SAVE0N.SAV</c> string, in the order the list yields them.
    /// </summary>
    /// <remarks>
    /// Upstream writes <c>sprintf(window_5f + 2 + position, "%s%s", PATH_PREFIX, file_type_buffer)</c>. The port keeps the name in
    /// the same eighty-byte area the rest of the table uses.
    /// </remarks>
    private void ScanSlots(int count)
    {
        for (int slot = 0; slot < count; slot++)
        {
            // Zeroing the first byte is enough, because Text stops at the first zero.
            _image[FilenameOffset(slot)] = 0;
            _image[CaptionOffset(slot)] = 0;
        }
        Calls.Add("scan_slots");
        foreach (string file in _files.FindSlotFiles())
        {
            // Number maps a file's number to a record: SAVE03.SAV gives record 2. Numbers outside
            // 1..10 fall outside 0..9 and are skipped.
            int number = Number(file);
            if (number < 0 || number >= Slots)
            {
                continue;
            }
            string name = Append(_files.PathPrefix, file);
            Put(FilenameOffset(number), FilenameSize, name);
            ReadCaption(number);
        }
    }

    /// <summary>Reads a record's caption; an unreadable file empties the record.</summary>
    private void ReadCaption(int record)
    {
        byte[]? caption = _files.ReadCaption(Filename(record));
        // Null means the file could not be read. Both the name and the caption are emptied, so the
        // slot shows as free.
        if (caption == null)
        {
            _image[FilenameOffset(record)] = 0;
            _image[CaptionOffset(record)] = 0;
            return;
        }
        int count = Math.Min(caption.Length, _image.Length - CaptionOffset(record));
        Array.Clear(_image, CaptionOffset(record), Math.Min(43, count));
        caption.AsSpan(0, count).CopyTo(_image.AsSpan(CaptionOffset(record)));
    }

    /// <summary>
    /// <paramref name="name"/>'s two digits after the prefix, up to the first non-digit: <c>atoi</c>'s treatment, the port's
    /// reading of <c>scan_slots</c>' <c>source[4] = '\0'; position = atoi(source+2) - 1</c> (<c>SAVE_RES.C</c>:789-799).
    /// </summary>
    private static int Number(string name)
    {
        // A name shorter than six characters has no number, so it returns -1 and is skipped.
        if (name.Length < 6)
        {
            return -1;
        }
        // Characters 4 and 5, with leading spaces dropped. A digit followed by a non-digit ends
        // the number: "1X" reads as 1. No digits read as 0.
        string digits = name.Substring(4, 2);
        int value = 0;
        bool any = false;
        foreach (char ch in digits.TrimStart(' '))
        {
            if (ch < '0' || ch > '9')
            {
                break;
            }
            value = (value * 10) + (ch - '0');
            any = true;
        }
        // Subtracting one turns file numbers 1..10 into records 0..9; no digits gives -1.
        return (any ? value : 0) - 1;
    }

    private void ShowSlot(int slot)
    {
        // Rows show records relative to BaseSlot: row 2 with base 10 shows record 12.
        _screen.SlotText(slot, Caption(BaseSlot + slot));
        if (LoadFlag)
        {
            // Only the load window sets slot states by whether a file is present. The save window
            // leaves every slot as it is, since any record can be written.
            _screen.ControlState(slot + FirstSlotControl, Filename(BaseSlot + slot).Length == 0 ? 1 : 0);
        }
        _screen.Refresh();
    }

    /// <summary>
    /// Highlights one record slot and puts its caption in the edit box.
    /// </summary>
    private void SelectSlot(int slot)
    {
        _screen.ControlState(slot + FirstSlotControl, 2);
        _screen.SetEditText(Caption(BaseSlot + slot));
        _screen.Refresh();
    }

    private bool HasFile(int slot) => Filename(BaseSlot + slot).Length != 0;

    /// <summary>
    /// The window's reaction to a key or a control: <c>SAVE_RES.C</c>'s <c>save_dialog_control</c>.
    /// </summary>
    public int Callback(GuiMessage message)
    {
        ushort[] full = message.ToArray();
        return Callback(full);
    }

    /// <summary>Upstream's <c>save_dialog_control</c> reaction, word-exact.</summary>
    public int Callback(ReadOnlySpan<ushort> message)
    {
        // Messages shorter than twelve words are rejected; the control id is word 1 and the key is
        // word 6.
        if (message.Length < 12)
        {
            throw new ArgumentException("A GUI message is twelve words.", nameof(message));
        }
        Calls.Add("save_dialog_callback");
        switch (message[0])
        {
            case GuiEvent.Control:
                return ControlEvent(message[1]);
            case GuiEvent.Key:
                return Key(message[6]);
        }
        return WindowResult.NotHandled;
    }

    /// <summary>The control switch (<c>SAVE_RES.C</c>:97-126), keyed by the event's host control id.</summary>
    private int ControlEvent(int control)
    {
        switch (control)
        {
            case ConfirmControl:
            // Confirming the caption field acts exactly like the Confirm button.
            case CaptionField:
                return Confirm();
            case CancelControl:
                Cancel();
                return WindowResult.Continue;
            case >= FirstSlotControl and < FirstSlotControl + Slots:
                ClickSlot(control);
                return WindowResult.Continue;
        }
        // Controls this window does not know still return Continue, so they are consumed rather
        // than passed on.
        return WindowResult.Continue;
    }

    /// <summary>The key switch (<c>SAVE_RES.C</c>:129-176); COMPLIANCE 6.40.3 CC-E.</summary>
    private int Key(int key)
    {
        switch (key)
        {
            case BiosKey.Down:
                Down();
                return WindowResult.Continue;
            case BiosKey.Up:
                Up();
                return WindowResult.Continue;
            case BiosKey.Enter:
                return Confirm();
            case BiosKey.Escape:
                Cancel();
                return WindowResult.Continue;
        }
        return WindowResult.Continue;
    }

    /// <summary>
    /// Down-arrow (<c>SAVE_RES.C</c>:129-145): the highlight steps to the next row - in the load window the next row with a file -
    /// or from the last row back to the first.
    /// </summary>
    private void Down()
    {
        // In the load window an empty row was never pressed, so it is not raised.
        if (!LoadFlag || HasFile(SelectedSlot))
        {
            _screen.ControlState(SelectedSlot + FirstSlotControl, 5);
        }
        do
        {
            // Down wraps to row 0 and stops there even if that row has no file. Land then only
            // refreshes.
            if (SelectedSlot >= Slots - 1)
            {
                SelectedSlot = 0;
                break;
            }
            SelectedSlot++;
        }
        while (LoadFlag && !HasFile(SelectedSlot));
        Land();
    }

    /// <summary>
    /// Up-arrow (<c>SAVE_RES.C</c>:148-164): the highlight steps to the previous row - in the load window the previous row with a
    /// file - wrapping from the first row to the last at most once.
    /// </summary>
    private void Up()
    {
        if (!LoadFlag || HasFile(SelectedSlot))
        {
            _screen.ControlState(SelectedSlot + FirstSlotControl, 5);
        }
        // The flag allows the scan to pass the last row once. With files only in row 4, Up from
        // row 2 goes 1, 0, 9, 8 ... 4. With no files at all, it stops on row 9 after one full
        // circle instead of looping forever.
        bool wrapped = true;
        while (true)
        {
            if (SelectedSlot <= 0)
            {
                SelectedSlot = Slots - 1;
                if (LoadFlag && !HasFile(SelectedSlot) && wrapped)
                {
                    wrapped = false;
                    continue;
                }
                break;
            }
            SelectedSlot--;
            if (!LoadFlag || HasFile(SelectedSlot))
            {
                break;
            }
        }
        Land();
    }

    /// <summary>
    /// The shared tail of both directions: depress and select the new row, refresh - or only refresh when the load window's row is
    /// empty.
    /// </summary>
    private void Land()
    {
        if (!LoadFlag || HasFile(SelectedSlot))
        {
            _screen.ControlState(SelectedSlot + FirstSlotControl, 4);
            SelectSlot(SelectedSlot);
        }
        _screen.Refresh();
    }

    /// <summary>
    /// A mouse click on a slot control: the old row is raised, the clicked one depressed and remembered; the load window selects it,
    /// the save window puts its caption in the edit box and focuses it.
    /// </summary>
    private void ClickSlot(int control)
    {
        _screen.ControlState(SelectedSlot + FirstSlotControl, 5);
        _screen.ControlState(control, 4);
        _screen.Refresh();
        // The old row is raised before SelectedSlot changes, so the raise reaches the previously
        // chosen control.
        SelectedSlot = control - FirstSlotControl;
        if (LoadFlag)
        {
            SelectSlot(SelectedSlot);
            return;
        }
        _screen.SetEditText(Caption(SelectedSlot));
        _screen.FocusEdit();
    }

    /// <summary>
    /// Confirm (<c>SAVE_RES.C</c>:197-242): trims the caption, refreshes its slot's line, closes the window, runs the load or save -
    /// and the save path's stopped branch (<c>end_program(1)</c>) - then leaves.
    /// </summary>
    private int Confirm()
    {
        _screen.ControlState(ConfirmControl, 4);
        _screen.Refresh();
        string text = _screen.GetEditText();
        // The caption is cut to 44 characters, and Put clears 45 bytes. For record 9 those bytes
        // run from 1207 to 1251, the last byte of the image.
        Put(CaptionOffset(BaseSlot + SelectedSlot), 45, text.Length > CaptionLimit ? text[..CaptionLimit] : text);
        ShowSlot(SelectedSlot);
        _screen.ControlState(ConfirmControl, 5);
        _screen.Refresh();
        // The window is closed before the load or save runs.
        Cleanup();
        if (LoadFlag)
        {
            Load(SelectedSlot);
        }
        else
        {
            Save(SelectedSlot);
        }
        // Only the save path checks Stopped. Ending the program returns -1, and Left is then never
        // called.
        if (!LoadFlag && _services.Stopped)
        {
            _services.EndProgram();
            return -1;
        }
        _services.Left(true);
        return 0;
    }

    /// <summary>Cancel (<c>SAVE_RES.C</c>:193-196): press and raise the button, delay, leave.</summary>
    private void Cancel()
    {
        _screen.ControlState(CancelControl, 4);
        _screen.Refresh();
        _services.Delay(15);
        _screen.ControlState(CancelControl, 5);
        _screen.Refresh();
        Cleanup();
        _services.Left(false);
    }

    /// <summary>
    /// <c>save_dialog_finished</c> (<c>SAVE_RES.C:180-191</c>): closes the window on the screen if it is open; the screen is told
    /// only once however often it is reached.
    /// </summary>
    public void Cleanup()
    {
        Calls.Add("save_dialog_cleanup");
        // The guard means the screen hears Closed once, however often Confirm, Cancel or a caller
        // reach this.
        if (IsOpen)
        {
            _screen.Closed();
        }
        IsOpen = false;
    }

    /// <summary>
    /// Saves the party (<c>menu_save</c>): the save file, the "saving" note, the body, the preferences file when the services supply
    /// them, and the "saved" note.
    /// </summary>
    public void Save(int slot)
    {
        Calls.Add("menu_save");
        int record = BaseSlot + slot;
        // A record's file name is fixed by its index: record 0 is SAVE01.SAV, which Number maps
        // back to 0.
        Put(FilenameOffset(record), FilenameSize, Append(_files.PathPrefix, $"SAVE{record + 1:D2}.SAV"));
        _services.Message(SaveMenuMessage.Saving);
        Calls.Add("save_to_disk");
        // A failed write shows the failure and skips the preferences and the "saved" note.
        if (!_files.Write(Filename(record), Caption(record)))
        {
            _services.Message(SaveMenuMessage.SaveFailed);
            return;
        }
        // save_preferences(1) rewrites the preferences file with the current settings.
        byte[]? preferences = _services.Preferences();
        // Null or preference data shorter than 11 bytes is not written; the load path applies the
        // same 11-byte limit.
        if (preferences != null && preferences.Length >= 11)
        {
            _files.WritePreferences(preferences);
        }
        _services.Message(SaveMenuMessage.Saved);
    }

    /// <summary>
    /// Loads the party (<c>menu_load</c>): the body and, when it exists, the preferences file.
    /// </summary>
    public void Load(int slot)
    {
        Calls.Add("menu_load");
        _services.BeginLoad();
        _services.Message(SaveMenuMessage.Loading);
        Calls.Add("load_from_disk");
        _files.Read(Filename(BaseSlot + slot));
        if (_files.ReadPreferences() is { Length: >= 11 } preferences)
        {
            _services.RestorePreferences(preferences);
        }
    }

    private static string Append(string prefix, string name) => BoundedText.Append(prefix, name, FilenameSize);

    private string Text(int at, int limit)
    {
        int end = at;
        // Text ends at the first zero, at the limit, or at the end of the image, whichever comes
        // first.
        while (end < at + limit && end < _image.Length && _image[end] != 0)
        {
            end++;
        }
        // Latin-1 maps each byte to one character, so Put and Text round-trip byte for byte.
        return Encoding.Latin1.GetString(_image, at, end - at);
    }

    private void Put(int at, int size, string text)
    {
        byte[] source = Encoding.Latin1.GetBytes(text);
        // One byte is kept for the terminator: an 80-byte area holds at most 79 characters.
        int count = Math.Min(source.Length, size - 1);
        // The clear is capped at the image end, so a record near the end never runs past the
        // buffer.
        Array.Clear(_image, at, Math.Min(size, _image.Length - at));
        source.AsSpan(0, count).CopyTo(_image.AsSpan(at));
    }
}
