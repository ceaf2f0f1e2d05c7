using DarkSun.Content.Gff;
using DarkSun.Content.Graphics;
using DarkSun.Core.Cinematics;
using DarkSun.Presentation;
using DarkSun.Presentation.Gui;

namespace DarkSun.Host.Sdl;

/// <summary>
/// The cinematic script's host, running its timing in real time: the script's timer, the
/// counter that music callbacks (or a free-running clock) advance, input through the shell,
/// and presents on a 70 Hz grid.
/// </summary>
internal sealed class SdlMovieHost : IMovieHost
{
    /// <summary>
    /// The original refresh rate. Presents and retrace waits are spaced 1000 / 70 ≈ 14.29 ms apart.
    /// </summary>
    public const double RefreshHertz = 70.0;

    private static readonly GffTag Bma = GffTag.Parse("BMA ");
    private static readonly GffTag Acf = GffTag.Parse("ACF ");
    private static readonly GffTag Pal = GffTag.Parse("PAL ");
    private static readonly GffTag Bmp = GffTag.Parse("BMP ");

    private static readonly GffTag Gseq = GffTag.Parse("GSEQ");
    private static readonly GffTag Lseq = GffTag.Parse("LSEQ");
    private const double PresentMilliseconds = 1000.0 / RefreshHertz;
    /// <summary>
    /// Caps the ticks either clock delivers in one pass. At the default 70 Hz, 280 ticks are four
    /// seconds of backlog.
    /// </summary>
    private const int MaxCatchUpTicks = 280;

    /// <summary>The free-running counter's tick, used while no music sets the pace.</summary>
    private const double FreeRunMilliseconds = 104.16666666666667;

    /// <summary>Consecutive spins with no work done before yielding, so close of the window stays responsive.</summary>
    private const int SpinsBeforeIdle = 200;

    private readonly MovieState _state;
    private readonly GuiStack _stack;
    private readonly VgaDac _dac;
    private readonly PaletteCycles _cycles;
    private readonly IMovieShell _shell;

    private bool _queue;
    private int _keys;
    /// <summary>
    /// Once a quit event sets this, nothing here clears it, so every later input check reports it.
    /// </summary>
    private bool _quit;
    private int _spins;

    private ushort _timer;
    private bool _running;
    private double _origin;
    private long _credited;
    private double _lastShown;
    private double _lastRetrace;

    /// <summary>
    /// Callback times in milliseconds after _musicOrigin. _nextCallback is the first one not yet
    /// counted; once it reaches the end, the counter free-runs on _nextTick.
    /// </summary>
    private double[] _callbacks = Array.Empty<double>();
    private int _nextCallback;
    private double _musicOrigin;
    /// <summary>
    /// Negative infinity means nothing counts as playing, so the first MusicStarted always reads
    /// its sequence.
    /// </summary>
    private double _musicEnd = double.NegativeInfinity;
    private double _nextTick;
    /// <summary>
    /// Starts at the free-running tick. A sequence replaces it with its callback spacing, and that
    /// spacing stays after the sequence ends.
    /// </summary>
    private double _tickGap = FreeRunMilliseconds;

    /// <summary>
    /// Every fade the script asked for: its length in milliseconds and its mode.
    /// </summary>
    public List<(int Milliseconds, int Mode)> Fades { get; } = new();

    public Action<int, int>? Fade { get; set; }

    public Action<int, IndexedCanvas>? OnFrame { get; set; }

    public Action<MovieOperation>? Trace { get; set; }

    /// <summary>Visual draw operations that reached the canvases.</summary>
    public int FramesDrawn { get; private set; }

    /// <summary>Every cue a music operation asked for.</summary>
    public List<int> MusicCues { get; } = new();
    public bool QuitRequested => _quit;

    /// <summary>Where the host reports what it could not do.</summary>
    public Action<string>? Log { get; set; }
    /// <summary>
    /// Counts only since the last StartTimer or SetTimerFrequency, since both reset it. Ticks
    /// written off by the catch-up cap are not included.
    /// </summary>
    public long TicksCounted => _credited;
    public bool MusicPlaying => _musicEnd > _shell.Now;
    /// <summary>
    /// Includes callbacks skipped after a stall, which advance the index without adding a tick.
    /// </summary>
    public int CallbacksFired => _nextCallback;
    public bool TimerRunning => _running;
    public double Now => _shell.Now;

    public SdlMovieHost(MovieState state, GuiStack stack, VgaDac dac, PaletteCycles cycles, IMovieShell shell)
    {
        _state = state;
        _stack = stack;
        _dac = dac;
        _cycles = cycles;
        _shell = shell;
        _lastShown = _lastRetrace = shell.Now;
        // The first free-running tick falls one gap after construction.
        _nextTick = shell.Now + _tickGap;
    }

    /// <summary>The cinematic file, with the interface's own files to fall back on.</summary>
    public GffArchive? Archive { get; set; }

    /// <summary>Asked at each music start: whether to search the LSEQ sequences before the GSEQ ones.</summary>
    public Func<bool>? RolandSequences { get; set; }

    /// <summary>
    /// Run once per tick of the script's timer; supplied by the loader.
    /// </summary>
    public Action? TimerTick
    {
        get; set;
    }

    // --- the input queue and the clock ------------------------------------------------------------------

    public bool InstallInputQueue()
    {
        _queue = true;
        // Presses counted before the queue was installed are dropped.
        _keys = 0;
        return true;   // never absent: events arrive through the shell, not polled
    }

    /// <summary>
    /// Returns -1 with no queue; 1 for each counted press, and on every call once a quit has
    /// arrived; otherwise 0.
    /// </summary>
    public int NextInputEvent()
    {
        if (!_queue)
        {
            return -1;
        }

        Service(false);
        if (_quit)
        {
            return 1;   // a close mid-intro ends it
        }

        if (_keys > 0)
        {
            _keys--;
            return 1;
        }

        return 0;
    }

    public void RemoveInputQueue()
    {
        _queue = false;
        _keys = 0;
        Show();
    }

    /// <summary>
    /// Handles start at 1, leaving 0 for the released state that ReleaseTimer sets.
    /// </summary>
    public ushort RegisterTimer() => _timer = _nextTimer++;

    public void SetTimerFrequency(ushort handle, int hertz)
    {
        Advance(_shell.Now);                // count what was owed at the old rate first
        // At least 1 Hz, so the write-off in AdvancePump, which divides by the rate, stays finite.
        _hertz = Math.Max(1, hertz);
        // The count restarts from now at the new rate, even while the timer is stopped.
        _origin = _shell.Now;
        _credited = 0;
    }

    public void StartTimer(ushort handle)
    {
        // A second start while running keeps the origin, so ticks already owed are not lost.
        if (_running)
        {
            return;
        }

        _running = true;
        _origin = _shell.Now;
        _credited = 0;
    }

    public void StopTimer(ushort handle)
    {
        // Delivers what came due before stopping. A later start resets the origin, so stopped time
        // is never owed.
        Advance(_shell.Now);
        _running = false;
    }

    public void ReleaseTimer(ushort handle)
    {
        // Unlike StopTimer, ticks due since the last service are not delivered.
        _running = false;
        _timer = 0;
    }

    // --- the pump's callback: the clock that runs empty intros -----------------------------------------

    /// <summary>
    /// Runs the ticks the script's timer owes at <c>_hertz</c>, then the counter's.
    /// </summary>
    private void Advance(double now)
    {
        AdvancePump(now);
        AdvanceCounter(now);
    }

    /// <summary>
    /// Calls <see cref="TimerTick"/> once for every tick of the running timer that has come due.
    /// </summary>
    /// <remarks>
    /// At most <see cref="MaxCatchUpTicks"/> are delivered at once; a longer backlog is written off,
    /// so a stall does not turn into thousands of callbacks at once.
    /// </remarks>
    private void AdvancePump(double now)
    {
        if (!_running)
        {
            return;     // stopped: nothing runs and nothing is owed
        }

        // Ticks due since the origin. At 70 Hz, 100 ms in gives floor(7.0) = 7.
        long owed = (long)Math.Floor((now - _origin) * _hertz / 1000.0);
        long pending = owed - _credited;
        if (pending <= 0)
        {
            return;
        }

        if (pending > MaxCatchUpTicks)
        {
            // Moves the origin past the excess. At 70 Hz a 10 s stall owes 700; 420 are written
            // off by moving the origin 6000 ms, and 280 run.
            _origin += (pending - MaxCatchUpTicks) * 1000.0 / _hertz;
            pending = MaxCatchUpTicks;               // and writing the count off rather than owing it entire
            owed = _credited + pending;
        }

        // _credited now equals the ticks due since the origin, which the next pass subtracts.
        _credited = owed;
        for (long i = 0; i < pending; i++)
        {
            TimerTick?.Invoke();
        }
    }

    /// <summary>
    /// Advances the script's tick counter for every music callback that falls due, or, with no
    /// music, for every free-running tick that is overdue, in real milliseconds.
    /// </summary>
    private void AdvanceCounter(double now)
    {
        for (var caught = 0; ; caught++)
        {
            // Pending callbacks set the pace. Once they run out, the free-running tick takes over.
            bool music = _nextCallback < _callbacks.Length;
            double due = music ? _musicOrigin + _callbacks[_nextCallback] : _nextTick;
            if (due > now)
            {
                return;
            }

            if (caught >= MaxCatchUpTicks)
            {
                // Asleep too long (a debugger, a stall): stop rather than replay every missed
                // callback at once.
                if (music)
                {
                    while (_nextCallback < _callbacks.Length && _musicOrigin + _callbacks[_nextCallback] <= now)
                    {
                        _nextCallback++;
                    }
                }
                else
                {
                    _nextTick = now + _tickGap;
                }

                return;
            }

            // Ticks is a ushort and wraps to 0 after 65535; the inequality check in Service still
            // sees that as a change.
            _state.Ticks++;
            _spins = 0;
            if (music)
            {
                // The spacing to the previous callback becomes the gap. The first callback, or one
                // no later than its predecessor, keeps the old gap; callbacks at 0, 500 and 1000
                // ms give 500 ms.
                double step = _nextCallback > 0 ? _callbacks[_nextCallback] - _callbacks[_nextCallback - 1] : 0.0;
                _tickGap = step > 0 ? step : _tickGap;
                _nextCallback++;
            }

            // Counted from the due time rather than now, so late service does not drift the clock.
            // After the last callback, the free clock ticks on one gap later.
            _nextTick = due + _tickGap;
        }
    }

    private ushort _nextTimer = 1;
    private int _hertz = (int)RefreshHertz;
    public void MusicStarted(int cue)
    {
        double now = _shell.Now;
        // Consumes the callbacks due so far, so a sequence that has ended is counted out before
        // the end check.
        Advance(now);

        // One sequence at a time: while one plays, a further start leaves its timeline alone.
        if (_musicEnd > now)
        {
            // A start ignored here is also left out of MusicCues.
            return;
        }

        // The loader decides which family of sequences is searched first; the other is the fallback.
        bool first = RolandSequences?.Invoke() == true;
        GffTag primary = first ? Lseq : Gseq;
        GffTag alternate = first ? Gseq : Lseq;
        // With no archive both reads give null. The alternate family is read only when the primary
        // has no chunk for the cue.
        byte[]? chunk = Archive?.ReadChunk(primary, cue) ?? Archive?.ReadChunk(alternate, cue);

        // With no sequence for the cue, fall back to the free-running clock rather than
        // stranding the script on a callback count that never arrives.
        XmidiCallbacks.Timeline? timeline = chunk == null ? null : XmidiCallbacks.Read(chunk);
        MusicCues.Add(cue);
        if (timeline is null)
        {
            Log?.Invoke($"Music {cue}: no sequence in the cinematic file; the clock free-runs");
            return;
        }

        double[] callbacks = timeline.Callbacks;
        double origin = now;
        // Length is added to the shell's clock, so it is in the same milliseconds. The assignment
        // below restarts the index at the new timeline's first callback.
        double end = now + timeline.Length;
        (_callbacks, _nextCallback, _musicOrigin, _musicEnd) = (callbacks, 0, origin, end);
    }

    /// <summary>
    /// When set, a pending key press or quit ends a wait as one tick of the counter.
    /// </summary>
    public bool QuickSkip { get; set; }

    /// <summary>
    /// One idle turn of the service loop while the script waits on its timer.
    /// </summary>
    /// <remarks>
    /// With <see cref="QuickSkip"/> raised, a pending key press or quit counts as one tick.
    /// </remarks>
    public void AwaitTimer()
    {
        Service(idle: true);

        // Pending presses are not consumed here, so each turn adds another tick until
        // NextInputEvent takes them. A quit adds one on every turn.
        if (QuickSkip && (_keys > 0 || _quit))
        {
            _state.Ticks++;
        }
    }

    /// <summary>
    /// One turn of the loop while the script waits: advance the clock, collect what arrived,
    /// present on the 70 Hz grid, and yield to the shell — at once when idle, otherwise after
    /// <see cref="SpinsBeforeIdle"/> spins without a tick.
    /// </summary>
    private void Service(bool idle)
    {
        double now = _shell.Now;
        // Snapshot to tell whether this turn changed the counter, whether through either clock or
        // through TimerTick.
        ushort ticks = _state.Ticks;

        Advance(now);
        MovieEvents events = _shell.Pump();
        _quit |= events.Quit;
        // Presses count only while the script claims input; others are dropped, not queued.
        if (_state.InputClaimed)
        {
            _keys += events.KeyPresses;
        }

        // Uses the time read before the pump, so this loop presents at most once per 14.29 ms.
        if (now - _lastShown >= PresentMilliseconds)
        {
            Show();
        }

        if (_state.Ticks != ticks)
        {
            _spins = 0;
        }

        // Idle turns always yield; busy turns yield after 200 turns without a tick.
        if (idle || ++_spins > SpinsBeforeIdle)
        {
            _spins = 0;
            _shell.Idle();
        }
    }

    /// <summary>Presents what the screen holds now.</summary>
    public void Show()
    {
        _shell.Show(_stack.Screen);
        _lastShown = _shell.Now;
    }

    /// <summary>
    /// Presents, then waits until one 70 Hz retrace has passed since the last one.
    /// </summary>
    public void WaitRetrace()
    {
        Show();
        // Measured from the last retrace rather than from now, so a wait that starts late returns
        // at once and the 70 Hz spacing holds.
        double due = _lastRetrace + PresentMilliseconds;
        while (_shell.Now < due)
        {
            Service(idle: true);
        }

        // The loop ends at or after the due time, so the next retrace is measured from when this
        // one ended and an overshoot is not made up.
        _lastRetrace = Math.Max(_shell.Now, due);
    }

    /// <summary>Waits <paramref name="count"/> retraces, stopping early once a quit arrived.</summary>
    public void WaitRetraces(int count)
    {
        for (int i = 0; i < count && !_quit; i++)
        {
            WaitRetrace();
        }
    }

    /// <summary>
    /// Tries the cinematic file first, then the interface's resources. ReadStream reads the
    /// cinematic file only.
    /// </summary>
    private byte[]? Chunk(GffTag type, int id) => Archive?.ReadChunk(type, id) ?? _stack.Resources.Archive.ReadChunk(type, id);

    // --- streaming: video read piece by piece from the cinematic file -----------------------------------

    public bool ReadStream(uint resource, uint start, Span<byte> destination)
    {
        if (Archive is not { } archive || !archive.TryFind(Bma, (int)resource, out GffChunk chunk))
        {
            return false;
        }

        ReadOnlySpan<byte> data = archive.Read(chunk);
        // start is cast only after this check, so it fits an int. With a 1000-byte chunk and start
        // 900, 100 bytes pass and 101 are refused.
        if (start > data.Length || destination.Length > data.Length - (int)start)
        {
            return false;
        }

        data.Slice((int)start, destination.Length).CopyTo(destination);
        return true;
    }

    // --- pixels: the interface binary's own resources, windowed to the frame ----------------------------

    public byte[]? ReadPalette(int id) => Chunk(Pal, id);

    public byte[]? ReadScript(uint resource) => Chunk(Acf, (int)resource);                 // an ACF animation

    public byte[]? ReadStill(int id) => Chunk(Bmp, id);

    // --- the fader's vocabulary, bound to the VGA's DAC -------------------------------------------------

    /// <summary>
    /// Writes the colours to the DAC and, when a trace is wired, records the write with the
    /// bytes that were handed over.
    /// </summary>
    public void WritePalette(byte[] colours, int first, int count)
    {
        _dac.WriteRange(colours, first, count);
        // The traced bytes are a copy, three per entry, so later changes to colours do not alter
        // the trace.
        Trace?.Invoke(new MovieOperation("palette_write", first, count, 0, 0,
            colours[..Math.Min(colours.Length, count * 3)]));
    }

    public (byte Red, byte Green, byte Blue) ReadPaletteEntry(int index) => _dac.Read(index);

    public void WritePaletteEntry(int index, byte red, byte green, byte blue) =>
        _dac.Write(index, red, green, blue);

    /// <summary>
    /// The casts truncate: first and count keep their low byte, rate its low 16 bits.
    /// </summary>
    public void StartColorCycle(int slot, int first, int count, int rate) =>
        _cycles.Start(slot, (byte)first, (byte)count, (ushort)rate);

    public void EnableColorCycle(int slot) => _cycles.Enable(slot);

    public void DisableColorCycle(int slot) => _cycles.Disable(slot);

    public void StopColorCycles()
    {
        // The cycle table has 16 slots.
        for (int i = 0; i < 16; i++)
        {
            _cycles.Stop(i);
        }
    }

    public void PumpColorCycle()
    {
        if (Trace == null)
        {
            _cycles.Tick(_dac);
            return;
        }

        // The active, timer-enabled slots whose counter is about to run out rotate on this
        // tick; after it, each one's new colours are traced as one palette write.
        List<PaletteCycleSlot> installed = new();
        for (int i = 0; i < 16; i++)
        {
            PaletteCycleSlot s = _cycles[i];
            // Read before Tick, while Counter still shows which slots rotate on this tick.
            if ((s.Flags & 1) != 0 && (s.Flags & 2) != 0
                && s.Counter == 1 && s.Count != 0)
            {
                installed.Add(s);
            }
        }

        _cycles.Tick(_dac);

        foreach (PaletteCycleSlot s in installed)
        {
            byte[] data = new byte[s.Count * 3];
            // The index wraps with & 0xFF: First 250 with Count 10 reads entries 250 to 255, then
            // 0 to 3.
            for (int j = 0; j < s.Count; j++)
            {
                (byte red, byte green, byte blue) = _dac.Read((s.First + j) & 0xFF);
                data[3 * j] = red;
                data[3 * j + 1] = green;
                data[3 * j + 2] = blue;
            }

            Trace!(new MovieOperation("palette_write", s.First, s.Count, 0, 0, data));
        }
    }

    // --- the seams, observed -----------------------------------------------------------------------------

    /// <summary>
    /// Records the fade the script asked for and forwards it to <see cref="Fade"/>.
    /// </summary>
    public void FadeSequence(int milliseconds, int mode)
    {
        Fades.Add((milliseconds, mode));
        Fade?.Invoke(milliseconds, mode);
    }

    /// <summary>
    /// Draws one frame of the bitmap onto the given surface; a frame drawn on the screen is counted
    /// and reported.
    /// </summary>
    public void DrawBitmap(int surface, int x, int y, int flags, byte[] bitmap, int frame)
    {
        // Every surface is drawn, but only surface 0, the screen, counts as a frame.
        _stack.Canvases.DrawChecked((short)surface, x, y, SdlMovieVideo.Frame(bitmap, frame), false);
        Trace?.Invoke(new MovieOperation("bitmap", frame, surface, x, y, null));
        if (surface == 0)
        {
            FramesDrawn++;
            // The count is passed after the increment, so the first screen frame reports 1.
            OnFrame?.Invoke(FramesDrawn, _stack.Screen);
        }
    }

    /// <summary>
    /// An exchange of the two pages: the hidden page arrives on screen, and the page that was
    /// visible becomes the hidden one.
    /// </summary>
    public void FlipPages()
    {
        IndexedCanvas screen = _stack.Canvases.Canvas(0);
        IndexedCanvas page = _stack.Canvases.Canvas(1);
        // The visible pixels are copied out first, because the next line overwrites them.
        byte[] visible = screen.Pixels.ToArray();
        page.Pixels.CopyTo(screen.Pixels, 0);
        visible.CopyTo(page.Pixels, 0);
        // Coverage is swapped along with the pixels, so each page keeps its own.
        bool[] coverage = screen.Covered.ToArray();
        page.Covered.CopyTo(screen.Covered, 0);
        coverage.CopyTo(page.Covered, 0);
        Trace?.Invoke(new MovieOperation("page_flip", 0, 0, 0, 0));
        Show();   // the hidden page is on screen at the moment this returns
    }

    public void FillSurface(int surface, int colour) => _stack.Canvases.Fill((short)surface, (byte)colour);
}

/// <summary>One observable host call: its name, its integer arguments, and the bytes it hands over.</summary>
/// <remarks>
/// Equality compares the name and the integers by value and the bytes by reference, as a record
/// struct does. The bytes are recorded as the host is handed them, and only when a trace is wired.
/// </remarks>
internal readonly record struct MovieOperation(string Name, int A, int B, int X, int Y, byte[]? Bytes = null);
