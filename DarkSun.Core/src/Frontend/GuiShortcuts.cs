namespace DarkSun.Core.Frontend;

/// <summary>
/// The manager's keyboard shortcut helpers: key-to-control and
/// key-to-command translation over the active window. On a match both record
/// the window in the key target and return a replacement record; on no match
/// the message is left untouched.
/// </summary>
public static class GuiShortcuts
{
    /// <summary>
    /// Finds a push-button's hotkey for the key (case-insensitive): on a
    /// match, the command word takes the button's record id (or its id), the
    /// window is recorded in the key target, and <paramref name="result"/>
    /// carries the replacement record; on no match, <paramref name="result"/>
    /// is the request itself.
    /// </summary>
    public static bool FindButtonHotkey(
        GuiOpenWindow window,
        GuiMessage request,
        GuiKeyTarget target,
        out GuiMessage result)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(target);
        result = request;
        // Only the low byte of word 6 is used, folded to upper case.
        byte key = Fold((byte)unchecked((short)request[6]));
        if ((window.Flags & 64) == 0)
        {
            return false;
        }

        // Buttons are searched in the order of Controls.All; the first matching BUTN wins.
        foreach (GuiControlRecord record in window.Controls.All)
        {
            if (!string.Equals(record.Tag, "BUTN", StringComparison.Ordinal)
                || record.Hotkey == 0)
            {
                continue;
            }

            if (Fold(record.Hotkey) == key)
            {
                result = request.WithWord(
                    1,
                    record.RecordId ?? (ushort)record.Id);
                // The target is written only on a match; a miss leaves it as it was.
                target.Window = window;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Finds a command accelerator for the key: the command word becomes the
    /// accelerator's command, the window is recorded in the key target;
    /// <paramref name="result"/> carries the replacement record, or the
    /// request itself on no match.
    /// </summary>
    public static bool FindAccelerator(
        GuiOpenWindow window,
        GuiMessage request,
        GuiKeyTarget target,
        out GuiMessage result)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(target);
        result = request;
        if ((window.Flags & 128) == 0)
        {
            return false;
        }

        // Only the low byte is compared and case is not folded: 'a' and 'A' are different
        // accelerators, and an entry key above 255 never matches.
        int key = request[6] & 0xFF;
        // Tables and entries are searched in order; the first equal key wins.
        foreach (GuiAcceleratorTable table in window.Accelerators)
        {
            foreach (GuiAccelerator entry in table.Entries)
            {
                if (entry.Key == key)
                {
                    result = request.WithWord(
                        1,
                        unchecked((ushort)entry.Command));
                    target.Window = window;
                    return true;
                }
            }
        }

        return false;
    }

    // Folds a lower-case ASCII letter onto its upper case.
    private static byte Fold(byte character)
    {
        // Only ASCII a to z are folded: 'a' (97) becomes 'A' (65), and every other byte is
        // unchanged.
        return character is >= (byte)'a' and <= (byte)'z'
            ? unchecked((byte)(character - 32))
            : character;
    }
}
