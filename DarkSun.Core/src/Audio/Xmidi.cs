namespace DarkSun.Core.Audio;

/// <summary>
/// One XMIDI event: how long the track waited before it, the MIDI bytes,
/// and the XMIDI duration a note carries - ticks it sounds for, with no
/// note-off event anywhere.
/// </summary>
public readonly record struct XmidiEvent(int Delay, byte Status, byte Data1, byte Data2,
    int Duration, byte[] Message = null)
{
    public const int ForLoop = 0x74;
    public const int NextLoop = 0x75;
    public const int BranchMarker = 0x78;

    // Indirect control: the next Callback takes its value from the
    // player's control table entry this names.
    public const int IndirectControl = 0x73;

    public const int PatchBankSelect = 0x72;

    // A Next Loop whose value is below this ends its loop at once.
    public const int RepeatThreshold = 0x40;

    public const int Callback = 0x77;
    /// <summary>
    /// Matches a controller change on any of the 16 channels.
    /// </summary>
    public bool IsController(int controller) =>
        (Status & 0xF0) == 0xB0 && Data1 == controller;
}

/// <summary>
/// One XMIDI track: the events the RDFF chunks hold.
/// </summary>
public sealed record XmidiSequence(IReadOnlyList<XmidiEvent> Events)
{
    /// <summary>
    /// The first event after the Branch Point naming the marker: where
    /// the player sets its position. Negative when the marker matches no
    /// Branch Point.
    /// </summary>
    public int MarkerAfter(int marker)
    {
        // The first matching Branch Point wins. When it is the last event, the result equals
        // Events.Count and leaves no event to play.
        for (var i = 0; i < Events.Count; i++)
            if (Events[i].IsController(XmidiEvent.BranchMarker) && Events[i].Data2 == marker)
                return i + 1;
        return -1;
    }

    /// <summary>
    /// How many Branch Points the track holds.
    /// </summary>
    public int MarkerCount => Events.Count(e => e.IsController(XmidiEvent.BranchMarker));

    /// <summary>The track's running time in XMIDI ticks.</summary>
    public int Ticks => Events.Sum(e => e.Delay);
}

/// <summary>
/// An XMIDI file: one sequence per XMID form the file holds.
/// </summary>
public static class Xmidi
{
    /// <summary>
    /// Every sequence the file's FORM and CAT chunks hold, in file order.
    /// </summary>
    public static IReadOnlyList<XmidiSequence> Parse(ReadOnlySpan<byte> file)
    {
        var sequences = new List<XmidiSequence>();
        // Span slicing throws ArgumentOutOfRangeException and indexing throws
        // IndexOutOfRangeException. Sequences finished before the throw are kept; the one being
        // read is lost.
        try
        {
            Walk(file, sequences);
        }
        catch (Exception e) when (e is ArgumentOutOfRangeException or IndexOutOfRangeException)
        {
            // A binary run ran off the end of a data file: keep what parsed.
        }
        return sequences;
    }

    /// <summary>
    /// Gathers the sequences one block of IFF bytes holds - FORM or CAT
    /// chunks. An overlong length is clipped to the bytes left, odd lengths
    /// are padded to the next byte, and the traversal always moves forward.
    /// </summary>
    static void Walk(ReadOnlySpan<byte> bytes, List<XmidiSequence> sequences)
    {
        int at = 0;
        while (at + 8 <= bytes.Length)
        {
            var name = bytes.Slice(at, 4);
            // IFF lengths are big-endian. A top byte of 0x80 or more reads as negative and is
            // clipped like an overlong length.
            int length = bytes[at + 4] << 24 | bytes[at + 5] << 16 | bytes[at + 6] << 8 | bytes[at + 7];
            int body = at + 8;
            if (length < 0 || body + length > bytes.Length)
                length = bytes.Length - body;
            if (name.SequenceEqual("FORM"u8) || name.SequenceEqual("CAT "u8))
            {
                var content = bytes.Slice(body, length);
                // Every FORM and CAT chunk the file holds is walked
                // regardless of type, so XMID sequences nested anywhere
                // are found.
                if (content.Length >= 4)
                {
                    // The 4-byte form or group type is skipped. An XMID form's chunks become a
                    // track, and any other type's contents are searched again.
                    if (name.SequenceEqual("FORM"u8) && content[..4].SequenceEqual("XMID"u8))
                        sequences.Add(Track(content[4..]));
                    else
                        Walk(content[4..], sequences);
                }
            }
            // Chunks start on even offsets. Each step moves at least 8 bytes; a clipped odd length
            // can step one past the end, which ends the loop.
            at = body + length + (length & 1);
        }
    }

    /// <summary>
    /// The sequence an XMID form's EVNT chunk holds; an empty sequence when
    /// the form has none.
    /// </summary>
    static XmidiSequence Track(ReadOnlySpan<byte> chunks)
    {
        int at = 0;
        while (at + 8 <= chunks.Length)
        {
            int length = chunks[at + 4] << 24 | chunks[at + 5] << 16 | chunks[at + 6] << 8 | chunks[at + 7];
            int body = at + 8;
            if (length < 0 || body + length > chunks.Length)
                length = chunks.Length - body;
            // Only the first EVNT chunk of a form is read.
            if (chunks.Slice(at, 4).SequenceEqual("EVNT"u8))
                return new XmidiSequence(Events(chunks.Slice(body, length)));
            at = body + length + (length & 1);
        }
        return new XmidiSequence(Array.Empty<XmidiEvent>());
    }

    /// <summary>
    /// An EVNT chunk's event list: delay bytes between MIDI events.
    /// Note-on carries its XMIDI duration; note-off doesn't exist - XMIDI
    /// notes sound for a set time.
    /// </summary>
    static List<XmidiEvent> Events(ReadOnlySpan<byte> data)
    {
        var events = new List<XmidiEvent>();
        int at = 0;
        int delay = 0;
        while (at < data.Length)
        {
            // Every event carries its own status byte. Running status is not read, since any byte
            // below 0x80 here counts as delay.
            byte lead = data[at++];
            // Bytes below 0x80 are delay: they add up until the next event.
            if (lead < 0x80)
            {
                // Delay is a run of bytes summed, not a variable-length number: 0x7F 0x7F 0x10
                // gives 127 + 127 + 16 = 270 ticks.
                delay += lead;
                continue;
            }
            switch (lead & 0xF0)
            {
                case 0x90:
                    var note = data[at];
                    var velocity = data[at + 1];
                    at += 2;
                    // The duration follows note and velocity as a variable-length number.
                    var duration = Variable(data, ref at);
                    events.Add(new(delay, lead, note, velocity, duration));
                    break;
                case 0x80: case 0xA0: case 0xB0: case 0xE0:
                    events.Add(new(delay, lead, data[at], data[at + 1], 0));
                    at += 2;
                    break;
                case 0xC0: case 0xD0:
                    events.Add(new(delay, lead, data[at], 0, 0));
                    at += 1;
                    break;
                default:
                    if (lead == 0xFF)
                    {
                        // Meta events are skipped, their delay carried on to
                        // the next event; end of track ends the list.
                        var kind = data[at++];
                        int metaLength = Variable(data, ref at);
                        at += metaLength;
                        if (kind == 0x2F)
                            return events;      // End of track
                        // continue skips the reset below, so the meta event's delay stays with the
                        // next event.
                        continue;
                    }
                    else if (lead == 0xF0 || lead == 0xF7)
                    {
                        int length = Variable(data, ref at);
                        // A length past the data throws here, and Parse keeps only the sequences
                        // already finished.
                        var body = data[at..(at + length)];
                        at += length;
                        // An F0 packet's data lacks its leading F0, which is
                        // put back; an F7 packet is kept as it stands.
                        byte[] message = lead == 0xF0
                            ? [0xF0, .. body]
                            : body.ToArray();
                        // Both packet kinds are stored under status 0xF0; the player sends Message
                        // whole.
                        events.Add(new(delay, 0xF0, 0, 0, 0, message));
                    }
                    else
                        return events;                // Anything unknown: stop
                    break;
            }
            delay = 0;
        }
        return events;
    }

    /// <summary>
    /// The variable-length quantity: seven bits a byte, the high one
    /// marking more to come.
    /// </summary>
    static int Variable(ReadOnlySpan<byte> data, ref int at)
    {
        int value = 0;
        byte b;
        do
        {
            b = data[at++];
            // Seven bits at a time, high group first: 0x81 0x48 gives 1 << 7 | 0x48 = 200.
            value = value << 7 | b & 0x7F;
        } while ((b & 0x80) != 0);
        return value;
    }
}
