namespace DarkSun.Core.Frontend;

using System.Buffers.Binary;
using System.Text;
using DarkSun.Core.World;

/// <summary>The saved-character roster: reads the characters stored in the
/// saved-character file, shows a scrolling page of rows, and deletes a
/// selected character.</summary>
public sealed class CharacterRoster
{
    private readonly GameWorld _world;

    /// <summary>The number of roster entries.</summary>
    public const int Capacity = 20;

    /// <summary>The number of visible rows.</summary>
    public const int Rows = 10;

    /// <summary>Control id of the first row button.</summary>
    public const int FirstRowControl = 2059;

    /// <summary>Control id of the name field.</summary>
    public const int NameField = 4004;

    /// <summary>The background bitmap drawn by <see cref="Paint"/>.</summary>
    public const int BackgroundBitmap = 17;

    private const int FirstResource = 1;

    private const int ResourceLimit = 20;

    private readonly IRosterScreen _screen;

    private readonly ISavedCharacterFile _file;

    public CharacterRoster(GameWorld world, IRosterScreen? screen = null, ISavedCharacterFile? file = null)
    {
        _world = world;
        _screen = screen ?? NullRosterScreen.Instance;
        _file = file ?? NullSavedCharacterFile.Instance;
        Entries = Enumerable.Repeat(RosterEntry.Empty, Capacity).ToArray();
        // Mode starts at 1, so deletion matches the entry's own id unless Mode is cleared.
        Mode = 1;
    }

    /// <summary>The roster entries, filled from the front by <see cref="Build"/>.</summary>
    public RosterEntry[] Entries { get; }

    /// <summary>The number of entries read by the last <see cref="Build"/>.</summary>
    public short Count { get; private set; }

    /// <summary>The selected row, or -1 when none is selected.</summary>
    public short Selected { get; set; }

    /// <summary>The entry shown in the first row.</summary>
    public short Top { get; set; }

    /// <summary>Non-zero when deletion uses the entry's id directly.</summary>
    public short Mode { get; set; }

    /// <summary>The entry shown in a row, or <see cref="RosterEntry.Empty"/>
    /// past the end.</summary>
    public RosterEntry Entry(int row)
    {
        // The uint cast also catches negative sums. With Top 15, row 5 reaches index 20 and gives
        // Empty.
        if ((uint)(row + Top) >= Capacity)
        {
            return RosterEntry.Empty;
        }

        return Entries[row + Top];
    }

    /// <summary>Clears the first <paramref name="cleared"/> entries and reads
    /// every stored character from the saved-character file into the
    /// roster.</summary>
    public void Build(int cleared)
    {
        var actor = _world.Inventory.State.SelectedActor;
        var count = 0;
        _file.Open();
        // Entries at or past cleared keep their old values unless the scan below overwrites them.
        // Only the first Count entries come from this build.
        for (var index = 0; index < cleared && index < Capacity; index++)
        {
            Entries[index] = RosterEntry.Empty;
        }

        // Resources 1..19 are scanned, giving at most 19 hits, so count never passes Capacity.
        for (var resource = FirstResource; resource < ResourceLimit; resource++)
        {
            // A missing id or id 0 means an unused resource. A hit is loaded into the selected
            // actor before its record is read.
            if (_file.ReadId(resource) is { } id && id != 0 && _file.Load(actor, resource))
            {
                var record = _world.CombatRecords.Combatant(actor);
                // The record holds the id as a little-endian word at byte 6, and the name from
                // byte 40 up to its first NUL.
                Entries[count++] = new RosterEntry(BinaryPrimitives.ReadInt16LittleEndian(record[6..]),
                    (short)resource, Text(record[40..]));
                // The actor is freed after every hit, and the next load uses the same actor.
                _world.Contents.Graphs.Free(actor);
            }
        }

        Count = (short)count;
        _file.Close();
    }

    /// <summary>Whether the character shown in a row is one of the four party
    /// members.</summary>
    public bool IsInParty(int row)
    {
        var id = Entry(row).Id;
        for (var member = 0; member < 4; member++)
        {
            // A member matches on the word at byte 16 of its character record. An empty row has id
            // 0, so it counts as in the party when any member's word is 0.
            if (BinaryPrimitives.ReadInt16LittleEndian(_world.CombatRecords.Character(member)[16..]) == id)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Shows a row's name and state on its button.</summary>
    public void ShowRow(int row)
    {
        // Row 3 uses control 2062.
        var control = FirstRowControl + row;
        _screen.ButtonText(control, Entry(row).Name);
        _screen.ControlState(control, 2);
        _screen.ControlState(control, 0);
        _screen.ControlState(control, 5);
        if (IsInParty(row))
        {
            _screen.ControlState(control, 1);
        }
    }

    /// <summary>Chooses a row and copies its name into the name field.</summary>
    public void Choose(int row)
    {
        _screen.ControlState(FirstRowControl + row, 0);
        _screen.SetNameField(Entry(row).Name);
    }

    /// <summary>Selects the first visible character outside the party,
    /// searching from the current selection and then once more from the top
    /// of the roster; with none found the selection becomes -1.</summary>
    public void SelectFirstOutsideParty()
    {
        var found = false;
        var restarted = false;
        _screen.Hold();
        while (true)
        {
            // The scan stops at the last visible row or the last read entry. The second pass
            // resets Top, so it only covers entries 0..9.
            while (Selected < Rows && Selected + Top < Count)
            {
                if (!IsInParty(Selected))
                {
                    Choose(Selected);
                    _screen.ControlState(Selected + FirstRowControl, 4);
                    found = true;
                    break;
                }

                Selected++;
            }

            if (found || restarted)
            {
                break;
            }

            Top = 0;
            Selected = 0;
            restarted = true;
        }

        if (!found)
        {
            Selected = -1;
        }

        _screen.Refresh(0);
    }

    /// <summary>Deletes the selected character from the saved-character
    /// file.</summary>
    public void DeleteSaved()
    {
        var slot = -1;
        _file.Open();
        // With no selection the entry is Empty. Its id 0 never matches, because stored id 0 is
        // skipped below.
        var entry = (uint)Selected < Capacity ? Entry(Selected) : RosterEntry.Empty;
        // With Mode 0, the id comes from byte 6 of the combatant record indexed by the entry's
        // resource.
        var id = Mode != 0
            ? entry.Id
            : BinaryPrimitives.ReadInt16LittleEndian(_world.CombatRecords.Combatant(entry.Resource)[6..]);
        for (var resource = FirstResource; resource < ResourceLimit && slot == -1; resource++)
        {
            if (_file.ReadId(resource) is { } saved && saved != 0 && saved == id)
            {
                slot = resource;
            }
        }

        if (slot == -1)
        {
            _file.Close();
            return;
        }

        // The chunk is removed before its id is cleared. When Select fails, neither happens and
        // the file is only closed.
        if (_file.Select())
        {
            _file.DeleteChunk(slot);
            _file.WriteId(slot, 0);
        }

        _file.Close();
    }

    /// <summary>Draws the roster background at the window position.</summary>
    public int Paint(int windowX, int windowY)
    {
        _screen.DrawBitmap(BackgroundBitmap, windowX, windowY);
        return 0;
    }

    private static string Text(ReadOnlySpan<byte> bytes)
    {
        var end = bytes.IndexOf((byte)0);
        // Latin-1 maps each byte to one character. With no NUL, the whole span is used.
        return Encoding.Latin1.GetString(end < 0 ? bytes : bytes[..end]);
    }
}
