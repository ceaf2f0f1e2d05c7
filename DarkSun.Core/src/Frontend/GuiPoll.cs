using System.Buffers.Binary;

namespace DarkSun.Core.Frontend;

/// <summary>
/// One pass of the manager's input acquisition: read the queue, map key
/// records through the highlight box and the active window's shortcuts,
/// interpret mouse records, and answer highlight and global messages. A
/// mouse record with no target keeps the poll going.
/// </summary>
public sealed class GuiPoll
{
    /// <summary>The idle answer value.</summary>
    public const int Idle = 3;

    private const short NoRecord = 0;
    private const short KeyRecord = 1;
    private const short MouseRecord = 2;
    private const short IdleRecord = 3;
    private const short HighlightRecord = 4;
    private const short GlobalRecord = 15;
    private const ushort MenuModeFlag = 2;
    private const ushort HighlightMessage = 204;
    private const int RecordWords = 7;
    private const int RecordBytes = 14;
    private const int RecordFirstWord = 3;

    private readonly GuiManager _manager;
    private readonly GuiManagerServices _s;
    private readonly GuiDispatcher _dispatcher;
    private readonly InputQueue _queue;

    /// <summary>
    /// A poll over <paramref name="manager"/>'s tables and one input source.
    /// </summary>
    public GuiPoll(
        GuiManager manager,
        GuiManagerServices services,
        GuiDispatcher dispatcher,
        InputQueue queue)
    {
        _manager = manager
                   ?? throw new ArgumentNullException(nameof(manager));
        _s = services
             ?? throw new ArgumentNullException(nameof(services));
        _dispatcher = dispatcher
                      ?? throw new ArgumentNullException(nameof(dispatcher));
        _queue = queue
                 ?? throw new ArgumentNullException(nameof(queue));
    }

    /// <summary>
    /// Polls until a message gets to the caller. <paramref name="filter"/>,
    /// when present, is the window a key must come from.
    /// </summary>
    public int Poll(GuiOpenWindow? filter, out GuiMessage message)
    {
        // Message layout: word 0 event, word 1 command, word 2 extra, words 3 to 9 the record,
        // words 10 and 11 the window id. Word 0 keeps 2 unless a path sets its own event.
        ushort[] words = new ushort[12];
        words[0] = 2;
        byte[] record = new byte[24];
        while (true)
        {
            // Cleared every pass so bytes from an earlier, longer record cannot show up in this
            // one. Only the first 14 bytes (7 words) are ever read.
            Array.Clear(record);
            short type = _queue.Dequeue(record);
            if (!_queue.Installed)
            {
                throw new InvalidOperationException(
                    "The input queue is not installed; the original's poll "
                    + "would loop for ever.");
            }

            // Copied before the switch so every case, including the ones that return at once,
            // carries the record in words 3 to 9.
            Copy(record, words);

            switch (type)
            {
                case NoRecord:
                    // An empty queue answers with the idle event.
                    words[0] = 3;
                    Copy(record, words);
                    return Done(words, out message, 0);

                case KeyRecord:
                {
                    // A false result (key staged, or taken by the box without a command) drops the
                    // record and polls again.
                    if (Key(filter, words, record, out int answer))
                    {
                        return Done(words, out message, answer);
                    }

                    break;
                }

                case IdleRecord:
                    return Done(words, out message, 0);

                case GlobalRecord:
                    // A global window-manager message, answered by the
                    // dispatcher's global handler.
                    return Done(words, out message, Global(words));

                case HighlightRecord:
                {
                    // A highlight message: remove the highlight box, or draw
                    // its caret.
                    if (RecordWord(record, 2) == HighlightMessage)
                    {
                        // Record word 3 selects the action: 0 removes the box, 1 draws its caret,
                        // anything else answers 0.
                        ushort moveType = RecordWord(record, 3);
                        GuiEboxHighlight highlight = _s.Highlight;
                        if (moveType == 0)
                        {
                            return Done(
                                words,
                                out message,
                                highlight.Remove(highlight.Box));
                        }

                        if (moveType == 1)
                        {
                            return Done(
                                words,
                                out message,
                                highlight.DrawCaret(
                                    highlight.Box,
                                    _s.Cursor.Page,
                                    _s.Draw.Context,
                                    _s.Draw.Shapes,
                                    _s.Draw.Colors,
                                    _s.Errors));
                        }

                        return Done(words, out message, 0);
                    }

                    // Highlight records with another message number are dropped and polling
                    // continues.
                    break;
                }

                case MouseRecord:
                {
                    // Map the record's event words for the manager; the
                    // record is delivered only when a target takes it.
                    ushort[] mapped = new ushort[RecordWords];
                    // Unlike the message, the mapped words start at record word 0, not at message
                    // word 3.
                    for (int i = 0; i < RecordWords; i++)
                    {
                        mapped[i] = RecordWord(record, i);
                    }

                    // The manager's result becomes the command word; 0 means no target took the
                    // event.
                    words[1] = (ushort)_manager.HandleMouse(mapped);
                    if (words[1] != 0)
                    {
                        words[2] = (ushort)_s.Interaction.ButtonToggleResult;
                        return Done(words, out message, 0);
                    }

                    // No target hit: keep polling.
                    break;
                }
            }
        }
    }

    // One key record: the highlight box's key handling, then the active
    // window's shortcut chain; an unmatched key becomes event 6.
    private bool Key(GuiOpenWindow? filter, ushort[] words, byte[] record, out int answer)
    {
        answer = 0;
        ushort key = RecordWord(record, 3);
        GuiEboxHighlight highlight = _s.Highlight;
        // In menu mode key 283 is never delivered: it is staged and the poll goes on.
        if ((_s.Interaction.Flags & MenuModeFlag) != 0 && key == 283)
        {
            // The rejected key is staged until the next poll.
            _queue.AppendStaged();
            return false;
        }

        // The highlight box sees the key first, but only while a mode is set and either no filter
        // is given or the box targets the filter window.
        if (highlight.Mode != 0 && (filter is null || highlight.Target == filter))
        {
            GuiEbox? box = highlight.Box;
            if (box is not null)
            {
                int consumed = box.HandleKey(
                    key,
                    _s.Font,
                    _s.Draw,
                    highlight,
                    _s.Cursor.Page,
                    _s.Errors);
                // -1 from the box is passed out as the poll's answer.
                if (consumed == -1)
                {
                    answer = -1;
                    return true;
                }

                // A key the box took without producing a command is swallowed and the poll
                // continues.
                if (highlight.PendingCommand == 0)
                {
                    return false;
                }

                // The box's command is delivered with the box's window id in words 10 and 11.
                words[1] = highlight.PendingCommand;
                SetWindow(words, box.Window);
                return true;
            }
        }

        GuiOpenWindow? active = _s.Windows.Active;
        // Shortcuts are skipped whenever a highlight mode is set, so a key the box did not take
        // comes out as event 6. The order is menu hotkey, then accelerators (flag 128), then
        // button hotkeys (flag 64); the first match stops the chain.
        if (highlight.Mode == 0 && active is not null
            && (filter is null || ReferenceEquals(active, filter)))
        {
            GuiMessage eventRecord = new(words);
            if (_manager.FindWindowMenuHotkey(
                    active,
                    eventRecord,
                    out GuiMessage synthesized)
                || ((active.Flags & 128) != 0
                    && GuiShortcuts.FindAccelerator(
                        active,
                        eventRecord,
                        _s.KeyTarget,
                        out synthesized))
                || ((active.Flags & 64) != 0
                    && GuiShortcuts.FindButtonHotkey(
                        active,
                        eventRecord,
                        _s.KeyTarget,
                        out synthesized)))
            {
                // A match replaces the working words from word 0 onward with the synthesized
                // record.
                synthesized.ToArray().CopyTo(words, 0);
                return true;
            }
        }

        // Cleared so an unmatched key never reports the window of an earlier shortcut.
        _s.KeyTarget.Window = null;
        words[0] = 6;
        return true;
    }

    // A global message: a command with the hit window, answered by the
    // dispatcher's global handler, or 0 without one.
    private int Global(ushort[] words)
    {
        words[0] = 1;
        SetWindow(words, _s.Interaction.HitWindow);
        // Without a global handler the answer is 0.
        return _dispatcher.GlobalHandler?.Invoke(new GuiMessage(words)) ?? 0;
    }

    private static void SetWindow(ushort[] words, GuiOpenWindow? window)
    {
        // The 32-bit id is split into words: id 0x00012345 gives word 10 = 0x2345 and word 11 =
        // 0x0001. A null window writes zeros.
        uint id = window?.Id ?? 0;
        words[10] = (ushort)id;
        words[11] = (ushort)(id >> 16);
    }

    // Copies the stored record words into the working message, starting at
    // its word 3.
    private static void Copy(byte[] record, ushort[] words)
    {
        for (int i = 0; i < RecordWords; i++)
        {
            // Record word i lands in message word i + 3, so record word 0 is word 3 and record
            // word 6 is word 9.
            words[RecordFirstWord + i] = RecordWord(record, i);
        }
    }

    /// <summary>
    /// Little-endian on every platform, matching the stored record layout.
    /// </summary>
    private static ushort RecordWord(byte[] record, int index) =>
        BinaryPrimitives.ReadUInt16LittleEndian(record.AsSpan(2 * index));

    private static int Done(
        ushort[] words,
        out GuiMessage message,
        int answer)
    {
        message = new GuiMessage(words);
        return answer;
    }
}
