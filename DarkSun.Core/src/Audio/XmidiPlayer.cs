namespace DarkSun.Core.Audio;

/// <summary>
/// The receiving end XMIDI output feeds: raw MIDI bytes, sent the instant
/// a tick comes due.
/// </summary>
public interface IMidiPort
{
    void Send(int status, int data1, int data2);

    // A whole system-exclusive message; ports that can't send one ignore it.
    void SendSystemExclusive(ReadOnlySpan<byte> message) { }
}

/// <summary>
/// The XMIDI output driver: it turns an XMIDI track's event list into
/// timed MIDI at 120 ticks a second, honouring held notes, loops, branches,
/// callbacks and master-volume ramps.
/// </summary>
public sealed class XmidiPlayer(XmidiSequence sequence, IMidiPort port)
{
    /// <summary>
    /// The values Callback events take when an Indirect Control event
    /// names an entry.
    /// </summary>
    public int[] ControlTable { get; } = new int[128];
    IMidiPort _port = port;

    // A master volume scales the channel volumes the track sets before
    // they reach the device.
    const int MaximumVolume = 127;
    const int FullScale = 100;

    // XMIDI ticks a second, and the microseconds one ramp step counts for.
    public const int TicksPerSecond = 120;
    /// <summary>
    /// About one tick at 120 a second (1000000 / 120 is 8333), so a 1000 ms ramp finishes on its
    /// 120th step.
    /// </summary>
    const long RampServiceMicroseconds = 8300;

    // The master volume a new player starts at.
    const int DefaultVolume = 90;
    const int VolumeController = 7;
    const int AllNotesOff = 123;

    // The controllers the player answers itself: 0x74 For Loop counts its
    // Data2 repeats, 0x75 Next Loop closes it, 0x77 Callback reports its
    // value, 0x78 Branch Point passes, and 0x73 sets the table entry the
    // next Callback uses.

    /// <summary>
    /// Raised by a Callback event in the track, with its value - or the
    /// control table entry an Indirect Control event named.
    /// </summary>
    public event Action<int>? Callback;

    /// <summary>
    /// Whether Patch Bank Select controller events reach the port; when
    /// off they are dropped.
    /// </summary>
    public bool PassPatchBank { get; set; }

    public XmidiSequence Sequence { get; } = sequence;

    // state
    public bool Playing { get; private set; }
    public bool Finished { get; private set; }
    public int Volume => _volume;

    // A ramp in flight toward silence.
    public bool FadingOut => _rampLength > 0 && _rampTo <= 0;
    public int Position => _index;

    // The clock in XMIDI ticks, one per Advance step.
    long _now;
    long _nextEvent;
    int _index;
    int _indirect = -1;
    bool _jumped;        // A Branch Point (or its callback) seeked
    bool _serving;       // Inside Advance: Branch leaves sending to it
    int[] _channelVolume = new int[16];
    bool[] _used = new bool[16];
    /// <summary>
    /// Reset sets this to the current volume, so Apply sends nothing until the master volume
    /// changes.
    /// </summary>
    int _sent = 127;     // What the device currently holds

    // One entry per sounding note: when its duration runs out the player
    // sends its Note Off. An empty slot stays null and is reused.
    readonly List<(long At, int Channel, int Note)?> _held = [];

    public void Start()
    {
        Reset();
        // An empty track finishes at once, without playing.
        Playing = Sequence.Events.Count > 0;
        Finished = !Playing;
        if (Playing)
            _nextEvent = Sequence.Events[0].Delay;
    }

    public void Stop()
    {
        // Only a playing track sends Note Offs. Stop leaves Finished as it was.
        if (Playing)
            ReleaseAll();
        Playing = false;
    }

    /// <summary>
    /// Sets the master volume at once, or ramps it there over the given
    /// milliseconds from where the volume stands now.
    /// </summary>
    public void SetVolume(int volume, int milliseconds)
    {
        volume = Math.Clamp(volume, 0, MaximumVolume);
        if (milliseconds <= 0)
        {
            _volume = volume;
            _rampLength = 0;
            // Sent at once, even outside Advance and while stopped.
            Apply();
            return;
        }
        _rampFrom = _volume;
        _rampTo = volume;
        // Held in microseconds to compare with RampServiceMicroseconds.
        _rampLength = milliseconds * 1000L;     // microseconds
        _rampServices = 0;
    }

    long _rampLength;
    long _rampServices;
    int _rampFrom;
    int _rampTo;
    int _volume = 90;

    public long Now => _now;
    readonly Stack<Loop> _loops = new();

    /// <summary>
    /// Runs the clock on by the given number of ticks, sending whatever
    /// comes due and stepping any volume ramp.
    /// </summary>
    public void Advance(int ticks)
    {
        _serving = true;
        try
        {
            // Playing is checked every tick. Once the track finishes, the remaining ticks are not
            // run and the clock stops.
            for (var k = 0; k < ticks && Playing; k++)
            {
                SendDue();
                if (Playing)
                    StepRamp();
                _now++;
            }
        }
        finally
        {
            _serving = false;
        }
    }

    /// <summary>
    /// Moves the play to the event after the Branch Point naming the
    /// marker, dropping open loops and ending held notes. False when no
    /// Branch Point names it.
    /// </summary>
    public bool Branch(int marker)
    {
        int target = Sequence.MarkerAfter(marker);
        if (target < 0)
            return false;

        if (Playing)
        {
            _loops.Clear();
            ReleaseAll();
            // Next times the target from the current tick, so it plays its own delay after the
            // branch.
            Next(target);
            // Tells the Callback case in Controller that the position moved, so Play does not step
            // past the target.
            _jumped = true;
            // A branch made during Advance, such as from a Callback handler, leaves sending to
            // Advance's loop. Only a branch from outside sends the target's due events at once.
            if (!_serving)
                SendDue();
        }
        return true;
    }

    void SendDue()
    {
        while (Playing)
        {
            long heldDue = _held.Where(h => h.HasValue).Select(h => h!.Value.At)
                .DefaultIfEmpty(long.MaxValue).Min();
            long eventDue = _index < Sequence.Events.Count ? _nextEvent : long.MaxValue;
            long next = Math.Min(heldDue, eventDue);
            // Play ends only when no event is left and no held note is sounding, so the last notes
            // run out their durations first.
            if (next == long.MaxValue)
            {
                Finish();
                return;
            }
            if (next > _now)
                break;

            // On a tie, note-offs go first. A note ending on the tick the same key starts again is
            // released before it restarts.
            if (heldDue <= eventDue)
                EndNotes(heldDue);
            else
                Play();
        }
    }

    void Play()
    {
        var e = Sequence.Events[_index];
        int channel = e.Status & 0x0F;
        switch (e.Status & 0xF0)
        {
            case 0x90:      // Note On: remember how long to hold it
                _port.Send(e.Status, e.Data1, e.Data2);
                // A velocity-0 Note On is sent but not held, so no Note Off follows it.
                if (e.Data2 != 0)
                {
                    // XMIDI has no Note Off events: hold the note for its
                    // duration.
                    int seat = _held.IndexOf(null);
                    // A duration of 0 still holds for 1 tick.
                    var offAt = _now + Math.Max(e.Duration, 1);
                    var mark = (offAt, channel, (int)e.Data1);
                    // The first free slot is reused, so the list grows only to the most notes
                    // sounding at once.
                    if (seat < 0) _held.Add(mark); else _held[seat] = mark;
                }
                break;
            case 0xB0:      // Controller: the ones the drivers intercept
                // True when the controller already moved the position, by a loop jump or a
                // callback's branch. Stepping on would skip the target.
                if (Controller(e, channel))
                    return;
                break;
            case 0xC0: case 0xD0:
                _port.Send(e.Status, e.Data1, 0);     // One-byte data
                break;
            case 0xF0:                                // One sysex packet
                if (e.Message is { } sysex)
                    _port.SendSystemExclusive(sysex);
                break;
            default:
                _port.Send(e.Status, e.Data1, e.Data2);
                break;
        }
        Next(_index + 1);
    }

    /// <summary>
    /// The intercepted controllers: loop markers and callbacks the player
    /// answers itself, the volume controller it scales by the master
    /// volume, and the rest forwarded to the port unchanged.
    /// </summary>
    bool Controller(XmidiEvent e, int channel)
    {
        switch (e.Data1)
        {
            case XmidiEvent.ForLoop:
                // The loop restarts at the event after For Loop. Data2 is its count, and 0 loops
                // without end.
                _loops.Push(new(_index + 1, e.Data2));
                return false;

            case XmidiEvent.NextLoop:
                return EndLoop(e);

            case XmidiEvent.Callback:
                // A pending Indirect Control names the table entry whose
                // value the callback gets.
                var trigger = _indirect >= 0 && _indirect < ControlTable.Length
                    ? ControlTable[_indirect]
                    : e.Data2;
                _indirect = -1;
                // Cleared first so that only a branch made by this handler counts.
                _jumped = false;
                Callback?.Invoke(trigger);
                return _jumped;              // Whether the callback branched

            case XmidiEvent.IndirectControl:
                _indirect = e.Data2;
                return false;

            case XmidiEvent.BranchMarker:
                return false;       // No-op at play time

            case XmidiEvent.PatchBankSelect:
                // Forwarded only when asked for.
                if (PassPatchBank)
                    _port.Send(e.Status, e.Data1, e.Data2);
                return false;

            case 0x07:          // Driver intercepts the volume setting
                // The driver stores the intercepted volume itself, per channel.
                _channelVolume[channel] = e.Data2;
                _used[channel] = true;
                _port.Send(e.Status, 0x07, Scaled(e.Data2));
                return false;

            default:
                _port.Send(e.Status, e.Data1, e.Data2);
                return false;
        }
    }

    // A Next Loop below the threshold ends its loop; otherwise it jumps
    // back until the count runs out, forever for a count of zero.
    bool EndLoop(XmidiEvent e)
    {
        if (_loops.Count == 0)
            return false;

        var loop = _loops.Peek();
        // Below 0x40 the loop is dropped whatever its count, and play goes on past it.
        if (e.Data2 < XmidiEvent.RepeatThreshold)    // The loop is disabled
        {
            _loops.Pop();
            return false;
        }
        // Loop is a class, so this changes the entry still on the stack.
        loop.Done++;
        // A count of 3 jumps back after the first and second passes, so the body plays 3 times.
        if (loop.Count == 0 || loop.Done < loop.Count)
        {
            Next(loop.Start);
            return true;
        }
        _loops.Pop();
        return false;
    }

    sealed class Loop(int start, int count)
    {
        public int Start { get; } = start;
        public int Count { get; } = count;
        public int Done { get; set; }
    }

    void Next(int index)
    {
        _index = index;
        if (index < Sequence.Events.Count)
            _nextEvent = _now + Sequence.Events[index].Delay;
    }

    /// <summary>
    /// Sends the Note Off of any note whose duration has run out.
    /// </summary>
    void EndNotes(long time)
    {
        for (var k = 0; k < _held.Count; k++)
        {
            var h = _held[k];
            if (h is { } mark && mark.At <= time)
            {
                _port.Send(0x80 | mark.Channel, mark.Note, 0);
                _held[k] = null;
            }
        }
    }

    void Finish()
    {
        Playing = false;
        Finished = true;
        ReleaseAll();
    }

    void ReleaseAll()
    {
        foreach (var mark in _held)
            if (mark is { } m)
                _port.Send(0x80 | m.Channel, m.Note, 0);
        // Cleared after sending, so Stop, Finish and Reset leave no slot waiting.
        _held.Clear();
    }

    // Starts from a clean state; the master volume carries over.
    void Reset()
    {
        ReleaseAll();
        _loops.Clear();
        _index = 0;
        _now = 0;
        _nextEvent = 0;
        _indirect = -1;
        Array.Clear(_channelVolume);
        Array.Clear(_used);
        _rampLength = 0;
        _sent = Volume;
    }

    void StepRamp()
    {
        if (_rampLength > 0)
        {
            // The straight line across the ramp's life, one tick a step
            _rampServices++;
            // _rampServices is counted first, so step one counts 16600 microseconds. From 90
            // toward 0 over 1000 ms it sets 90 - 90 * 16600 / 1000000 = 89, and the 120th step
            // reaches 0.
            long elapsed = (_rampServices + 1) * RampServiceMicroseconds;
            if (elapsed >= _rampLength)
            {
                _volume = _rampTo;
                _rampLength = 0;
            }
            else
                _volume = _rampFrom + (int)((_rampTo - _rampFrom) * elapsed / _rampLength);
        }
        Apply();
    }

    void Apply()
    {
        // Only a master volume change resends, and only to channels whose volume controller has
        // played since Start.
        if (Volume == _sent)
            return;
        _sent = Volume;
        for (var channel = 0; channel < 16; channel++)
            if (_used[channel])
                _port.Send(0xB0 | channel, VolumeController, Scaled(_channelVolume[channel]));
    }

    /// <summary>
    /// Channel 100 at master 90 gives 90. Channel 127 at master 127 gives 161, capped at 127.
    /// </summary>
    int Scaled(int channelVolume) => Math.Min(MaximumVolume, channelVolume * _volume / FullScale);
}
