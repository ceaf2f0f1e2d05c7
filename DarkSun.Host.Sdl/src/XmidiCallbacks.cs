namespace DarkSun.Host.Sdl;

/// <summary>Where branch controller 119 fires along an XMIDI track.</summary>
/// <remarks>
/// A trigger that follows indirect controller 115 is aimed elsewhere and is not counted.
/// </remarks>
internal static class XmidiCallbacks
{
    /// <summary>
    /// XMIDI timing runs at 120 units a second, so a tick count of 240 comes out as 2000 ms.
    /// </summary>
    const double UnitsPerSecond = 120.0;
    const int TriggerController = 119;
    const int IndirectController = 115;
    const int TickValue = 127;

    /// <summary>
    /// The milliseconds at which each callback fires on one loop, and how long
    /// that loop is.
    /// </summary>
    public static Timeline? Read(ReadOnlySpan<byte> file)
    {
        var events = FindEvents(file);
        // A file with no EVNT chunk, or one whose chunk is empty, gives no timeline at all.
        if (events.IsEmpty) return null;
        var callbacks = new List<double>();
        var indirect = false;
        long tick = 0;
        var at = 0;
        while (at < events.Length)
        {
            var status = events[at];
            // Bytes below 0x80 where a status is expected are delay. A run of them adds up, so
            // 0x7F 0x01 moves the tick on by 128.
            if (status < 0x80)
            {
                tick += status;
                at++;
                continue;
            }
            at++;
            if (status == 0xFF)
            {
                if (at >= events.Length) break;
                var type = events[at++];
                // The length is skipped even for end of track, but the loop then stops.
                var claim = ReadVariable(events, ref at);
                at += claim;
                if (type == 0x2F) break;
                continue;
            }
            if (status is 0xF0 or 0xF7)
            {
                at += ReadVariable(events, ref at);
                continue;
            }
            var high = status & 0xF0;
            if (high is 0xC0 or 0xD0) { at += 1; continue; }
            // XMIDI note-on carries a variable-length duration after its key and velocity bytes.
            if (high == 0x90) { at += 2; ReadVariable(events, ref at); continue; }
            // Both controller bytes must be present before they are read.
            if ((status >> 4) == 0xB && at + 1 < events.Length)
            {
                if (events[at] == IndirectController) { indirect = true; }
                else if (events[at] == TriggerController)
                {
                    // Any controller 119 clears the indirect flag, even one whose value is not
                    // 127.
                    if (!indirect && events[at + 1] == TickValue) { callbacks.Add(tick * 1000.0 / UnitsPerSecond); }
                    indirect = false;
                }
            }
            // Controllers and every other two-byte channel message skip their data here.
            at += 2;
        }
        // The loop length is the tick reached when parsing stops.
        return new Timeline(callbacks.ToArray(), tick * 1000.0 / UnitsPerSecond);
    }

    /// <summary>The local track inside an XMID, or the file itself when it has none.</summary>
    static ReadOnlySpan<byte> FindEvents(ReadOnlySpan<byte> file)
    {
        for (var at = 0; at + 8 <= file.Length; at++)
        {
            if (file[at] != 'E' || file[at + 1] != 'V' || file[at + 2] != 'N' || file[at + 3] != 'T') continue;
            // The chunk size is big-endian. A size that goes negative or runs past the end takes
            // the rest of the file.
            var size = (file[at + 4] << 24) | (file[at + 5] << 16) | (file[at + 6] << 8) | file[at + 7];
            var start = at + 8;
            return size >= 0 && start + size <= file.Length ? file.Slice(start, size) : file.Slice(start);
        }
        return default;
    }

    /// <summary>
    /// Seven bits come from each byte, and a set high bit means more follow, so 0x81 0x00 reads as
    /// 128. A value cut short by the end of the span comes back partial.
    /// </summary>
    static int ReadVariable(ReadOnlySpan<byte> bytes, ref int at)
    {
        var value = 0;
        while (at < bytes.Length)
        {
            var b = bytes[at++];
            value = (value << 7) | (b & 0x7F);
            if ((b & 0x80) == 0) break;
        }
        return value;
    }

    /// <param name="Callbacks">Milliseconds from the start of the track.</param>
    /// <param name="Length">One whole pass of the track, in milliseconds.</param>
    internal sealed record Timeline(double[] Callbacks, double Length);
}
