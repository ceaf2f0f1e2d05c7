using DarkSun.Core.Audio;

namespace DarkSun.Core.Cinematics;

/// <summary>The cinematic movie program.</summary>
/// <remarks>
/// A pre-pass over the script records the chunk index, then every operation word is dispatched through
/// <see cref="Operations"/>, a 128-entry table opcode -> (handler, checked). A checked handler that returns 0 stops
/// the movie; the input queue is polled after each operation.
/// </remarks>
public sealed class Movie
{
    private readonly MovieState _state;
    private readonly IMovieHost _host;
    private readonly SoundEngine? _sound;

    /// <summary>Number of slots in the opcode table.</summary>
    public const int OperationCount = 128;

    /// <summary>The opcode table. Undefined slots are empty.</summary>
    public MovieOperation?[] Operations { get; } = new MovieOperation?[OperationCount];

    /// <param name="sound">
    /// Music and sound cues go through the game's shared sound engine. The engine is optional because the scene and
    /// timing logic needs no audio at all.
    /// </param>
    public Movie(MovieState state, IMovieHost host, SoundEngine? sound = null)
    {
        _state = state;
        _host = host;
        _sound = sound;
    }

    /// <summary>The error code the movie last reported. 0 while nothing has been reported.</summary>
    public uint LastError { get; private set; }

    /// <summary>Records the error code and returns 0.</summary>
    public int ReportError(uint code)
    {
        LastError = code;
        return 0;
    }

    /// <summary>Clears the input claim word when it is set.</summary>
    public void ReleaseInput()
    {
        if (_state.InputClaimWord != 1)
        {
            return;
        }

        _state.InputClaimWord = 0;
    }

    /// <summary>
    /// Takes the next input event from the host; -1 and 1 stop the movie with an error code, anything else returns 1.
    /// </summary>
    public int Poll()
    {
        int result = _host.NextInputEvent();
        if (result == -1)
        {
            return ReportError(3670032);
        }

        if (result == 1)
        {
            return ReportError(3670026);
        }

        return 1;
    }

    /// <summary>Reads the script word at the given index; 0 past the end of the script.</summary>
    public ushort ReadScriptWord(uint index)
    {
        if (index > _state.ScriptLength)
        {
            return 0;
        }

        // The shifts through ushort keep only the low 15 bits of the index, so index 0x8001 reads
        // word 1. A missing script, or an index past the word array, reads 0.
        uint sectorOffset = (ushort)((ushort)index << 1);
        int wordIndex = (int)sectorOffset >> 1;
        ushort[]? script = _state.Script;
        return script is null || wordIndex >= script.Length ? (ushort)0 : script[wordIndex];
    }

    /// <summary>Reads the operand that lies <paramref name="index"/> words after the current script pointer.</summary>
    internal ushort Operand(int index) => ReadScriptWord((ushort)(_state.ScriptPointer + index));

    /// <summary>
    /// Writes the palette resource as 256 entries; the script only chooses which one. A missing resource is ignored.
    /// </summary>
    public void LoadPalette(int id)
    {
        byte[]? palette = _host.ReadPalette(id);
        if (palette is null)
        {
            return;
        }

        _host.WritePalette(palette, 0, 256);
    }

    /// <summary>Pumps the colour cycle when the colour cycle word is set.</summary>
    public void PumpColorCycle()
    {
        if (_state.ColorCycleWord != 1)
        {
            return;
        }

        _host.PumpColorCycle();
    }

    /// <summary>Installs the input queue, allocates the buffers, registers the timer and resets the playback state.</summary>
    public int Initialize()
    {
        MovieState state = _state;
        if (!_host.InstallInputQueue())
        {
            return ReportError(16);
        }

        Array.Clear(state.Stills);
        state.Buffer = new byte[65536];
        state.Chunks = new ChunkTable();
        state.TimerHandle = _host.RegisterTimer();
        // 65535 is the failed-registration handle. Shutdown checks the same value before touching
        // the timer.
        if (state.TimerHandle == 65535)
        {
            return ReportError(13);
        }

        // 70 sets the tick rate that every wait and late-tick count is measured in.
        _host.SetTimerFrequency(state.TimerHandle, 70);
        // The timer is started here only when the colour cycle word is set; otherwise the first
        // colour cycle operation starts it.
        if (state.ColorCycleWord == 1)
        {
            _host.StartTimer(state.TimerHandle);
        }

        state.LastTick = 0;
        state.LateTicks = 0;
        state.FrameNumber = 0;
        state.PlayFlag = false;
        state.LoadedChunk = 0;
        state.CurrentChunk = 0;
        state.ChunkCount = 0;
        state.FirstFrame = 0;
        state.LastFrame = 0;
        state.StillLateTicks = 0;
        state.ScriptPointer = 0;
        state.ScriptLength = 0;
        state.StreamOffset = 0;
        state.Remaining = 0;
        state.ChunkBytes = 0;
        state.EndOfChunk = false;
        state.Initialised = true;
        return 1;
    }

    /// <summary>
    /// Operation 20. Stages one colour of the next palette commit; the hardware palette is not touched until
    /// operation 21 writes the whole 256-entry block.
    /// </summary>
    public int SetStagedColour()
    {
        MovieState state = _state;
        ushort index = Operand(1);
        ushort colour = Operand(2);
        // Operand 1 carries the slot in its high byte and the first colour byte in its low byte;
        // operand 2 holds the other two. For example, 0x0510 and 0x2030 write 0x10, 0x20, 0x30 at
        // bytes 15 to 17.
        int slot = (index >> 8) & 0xff;
        state.StagedPalette[slot * 3] = (byte)index;
        state.StagedPalette[slot * 3 + 1] = (byte)(colour >> 8);
        state.StagedPalette[slot * 3 + 2] = (byte)colour;
        return 1;
    }

    /// <summary>Operation 21.</summary>
    public int CommitStagedPalette()
    {
        _host.WritePalette(_state.StagedPalette, 0, 256);
        return 1;
    }

    /// <summary>Operation 22. Fails when the resource id operand is zero.</summary>
    public int LoadPaletteOperation()
    {
        ushort id = Operand(1);
        // A zero id fails without an error code. Because the operation is checked, that stops the
        // movie.
        if (id == 0)
        {
            return 0;
        }

        LoadPalette(id);
        return 1;
    }

    /// <summary>Operation 23: nonzero when operand 1 is nonzero.</summary>
    public int RequireOperand() => Operand(1) != 0 ? 1 : 0;

    /// <summary>Operation 24.</summary>
    public int RequireEitherOperand() => Operand(1) != 0 || Operand(2) != 0 ? 1 : 0;

    /// <summary>
    /// Operation 25. Starts and enables a colour cycle over a palette range, and starts the timer when no cycle was
    /// running yet.
    /// </summary>
    public int StartColorCycleOperation()
    {
        MovieState state = _state;
        ushort cycle = Operand(1);
        if (cycle > 15)
        {
            return 0;
        }

        ushort rangeStart = Operand(2);
        ushort rangeEnd = Operand(3);
        if (rangeStart > 255 || rangeEnd > 255)
        {
            return 0;
        }

        ushort direction = Operand(4);
        // The count runs from start to end inclusive, so 16 to 31 gives 16 entries.
        _host.StartColorCycle(cycle, rangeStart, (short)(rangeEnd - rangeStart + 1), (short)direction);
        _host.EnableColorCycle(cycle);
        // The timer is started only by the first cycle since the flag was last cleared.
        if (!state.ColorCycling)
        {
            _host.StartTimer(state.TimerHandle);
        }

        state.ColorCycling = true;
        return 1;
    }

    /// <summary>Operation 26.</summary>
    public int StopColorCycleOperation()
    {
        ushort cycle = Operand(1);
        if (cycle > 15)
        {
            return 0;
        }

        _host.DisableColorCycle(cycle);
        // The flag is cleared even while other cycles still run, so the next start runs the timer
        // start again.
        _state.ColorCycling = false;
        return 1;
    }

    /// <summary>
    /// Stops every colour cycle through <see cref="IMovieHost.StopColorCycles"/>, then the timer, and clears the flag.
    /// </summary>
    public int StopAllColorCycles()
    {
        _host.StopColorCycles();
        _host.StopTimer(_state.TimerHandle);
        _state.ColorCycling = false;
        return 1;
    }

    /// <summary>The running movie's state block, exposed for the runtime's scene work.</summary>
    public MovieState State => _state;

    /// <summary>
    /// Initialises when needed, reads the script from the resource, indexes the chunk table, then walks the
    /// operations until the end word, a failed checked operation or an interrupting event.
    /// </summary>
    public int Run(uint resource)
    {
        MovieState state = _state;
        bool finished = false;
        // This is cleared for each run, so an error from an earlier run is not read as this run's.
        LastError = 0;
        state.Late = false;
        state.StillLateTicks = 0;
        state.Ticks = 0;
        state.LateTicks = 0;
        state.FrameNumber = 0;
        state.StreamOffset = 0;
        state.PlayFlag = false;
        state.StreamResource = resource;

        // Initialize runs only once. Shutdown clears Initialised, so a later Run initialises
        // again.
        if (!state.Initialised && Initialize() == 0)
        {
            return ReportError(0x360000);
        }

        state.Script = null;
        byte[]? script = _host.ReadScript(resource);
        state.Script = script is null ? null : ToWords(script);
        // ScriptLength counts bytes. A missing or empty script fails with 0x36000f.
        state.ScriptLength = (uint)(script?.Length ?? 0);
        if (state.ScriptLength == 0)
        {
            return ReportError(0x36000f);
        }

        state.ScriptPointer = 0;
        state.ChunkCount = 0;
        while (!finished)
        {
            if (Poll() == 0)
            {
                return ReportError(0x36000a);
            }

            // The pre-pass only records opcode 1, the chunk index. 256 is the hard limit.
            ushort word = ReadScriptWord(state.ScriptPointer);
            int opcode = word >> 8;
            // The low byte of an operation word is the operation's length in bytes, halved into
            // words. For example, 0x0506 is opcode 5, and the next operation starts 3 words on.
            ushort next = (ushort)(state.ScriptPointer + ((word & 0xff) >> 1));
            if (opcode == 0)
            {
                finished = true;
            }
            else
            {
                if (opcode == 1)
                {
                    state.StreamRegistered = true;
                    state.CurrentChunk = (short)Operand(1);
                    // Only chunk numbers 0 to 256 are accepted, and an out-of-range number returns
                    // 0 from Run. The entry is stored at ChunkCount, in script order, not at the
                    // operand's number.
                    if (state.CurrentChunk < 0 || state.CurrentChunk > 256)
                    {
                        return 0;
                    }

                    (state.Chunks ?? throw new InvalidOperationException("the movie is not initialised")).Set(
                        state.ChunkCount, Operand(3), Operand(2));
                    state.ChunkCount++;
                }

                state.ScriptPointer = next;
            }
        }

        if (state.StreamRegistered)
        {
            state.CurrentChunk = 0;
            // LoadedChunk -1 makes the first FillBuffer load chunk 0's size. The first frame
            // window covers chunk 0's frames.
            state.LoadedChunk = -1;
            state.FirstFrame = 0;
            state.LastFrame = (short)((state.Chunks?.Frames(0) ?? 0) - 1);
        }

        state.ScriptPointer = 0;
        finished = false;

        // Every operation is dispatched here, and the input queue is polled after each one.
        while (!finished)
        {
            ushort word = ReadScriptWord(state.ScriptPointer);
            int opcode = word >> 8;
            // Opcodes without a table entry are stepped over silently, but the input queue is
            // still polled after them.
            ushort next = (ushort)(state.ScriptPointer + ((word & 0xff) >> 1));
            if (opcode == 0)
            {
                finished = true;
            }
            else
            {
                if (opcode < OperationCount && Operations[opcode] is MovieOperation operation)
                {
                    int result = operation.Handler();
                    // An unchecked handler never stops the movie, whatever it returns.
                    if (operation.Checked && result == 0)
                    {
                        return ReportError(0x360000);
                    }
                }

                if (Poll() == 0)
                {
                    return ReportError(0x36000a);
                }

                state.ScriptPointer = next;
                if (state.ScriptPointer >= state.ScriptLength)
                {
                    finished = true;
                }
            }
        }

        return 1;
    }

    // The script is read back as little-endian 16-bit words.
    private static ushort[] ToWords(byte[] bytes)
    {
        // An odd byte count pads the last word with a zero high byte: 01 02 03 become 0x0201 and
        // 0x0003.
        var words = new ushort[(bytes.Length + 1) / 2];
        for (int index = 0; index < words.Length; index++)
        {
            byte low = bytes[2 * index];
            byte high = 2 * index + 1 < bytes.Length ? bytes[2 * index + 1] : (byte)0;
            words[index] = (ushort)(low | (high << 8));
        }

        return words;
    }

    /// <summary>Stops and releases the timer, removes the input queue and drops the buffers.</summary>
    public int Shutdown()
    {
        MovieState state = _state;
        if (state.TimerHandle != 65535)
        {
            _host.StopColorCycles();
            _host.StopTimer(state.TimerHandle);
            _host.ReleaseTimer(state.TimerHandle);
        }

        _host.RemoveInputQueue();
        state.Chunks = null;
        state.Buffer = null;
        state.Script = null;
        Array.Clear(state.Stills);
        state.Initialised = false;
        return 1;
    }

    /// <summary>Restarts decoding from the first chunk.</summary>
    public int Rewind()
    {
        MovieState state = _state;
        state.Ticks = 0;
        state.FrameNumber = 0;
        state.CurrentChunk = 0;
        state.LoadedChunk = -1;
        state.FirstFrame = 0;
        state.LastFrame = (short)((state.Chunks?.Frames(0) ?? 0) - 1);
        state.StreamOffset = 0;
        state.PlayFlag = true;
        state.EndOfChunk = false;
        return 1;
    }

    /// <summary>Waits the operand's number of ticks, blocking on the host timer between ticks.</summary>
    public int WaitTicks()
    {
        WaitForTicks(Operand(1), () => { _host.AwaitTimer(); return true; });
        return 1;
    }

    /// <summary>
    /// Fills the back page with a constant colour, flips the pages, and then waits while polling the input queue.
    /// </summary>
    public int WaitWithBackground()
    {
        ushort colour = Operand(1);
        ushort ticks = Operand(2);
        _host.FillSurface(1, colour);
        _host.FlipPages();
        // Unlike WaitTicks, this wait polls input, so an interrupt ends it with 0xc000a.
        if (!WaitForTicks(ticks, () => Poll() != 0))
        {
            return ReportError(0xc000a);
        }

        return 1;
    }

    private bool WaitForTicks(int count, Func<bool> idle)
    {
        MovieState state = _state;
        short elapsed = 0;
        while (count > 0)
        {
            // The 16-bit difference survives the tick counter wrapping: Ticks 3 and LastTick 65534
            // give 5.
            while ((elapsed = (short)((ushort)(state.Ticks - state.LastTick))) == 0)
            {
                if (!idle())
                {
                    return false;
                }
            }

            // LastTick catches up by the whole gap, so each pass uses up one count however many
            // ticks went by. A count of 0 returns at once.
            state.LastTick += (ushort)elapsed;
            count--;
        }

        // Only the overshoot of the final tick is added to LateTicks.
        if (elapsed > 1)
        {
            state.LateTicks += (ushort)elapsed;
        }

        return true;
    }

    /// <summary>Sets the input claim flag; repeated calls do nothing.</summary>
    public int ClaimInput()
    {
        if (!_state.InputClaimed)
        {
            _state.InputClaimed = true;
        }

        return 1;
    }

    /// <summary>The divisor of <paramref name="total"/> nearest to <paramref name="wanted"/>; -1 when wanted exceeds total.</summary>
    public static short NearestDivisor(short wanted, short total)
    {
        // Whatever the names suggest, above ends as the largest divisor under wanted and below as
        // the smallest divisor over it. A tie goes to the smaller one: wanted 5 and total 12 give
        // 4 and 6, and 4 is returned.
        short below = 0;
        short above = 0;
        if (wanted > total)
        {
            return -1;
        }

        // wanted must be nonzero, because total % 0 throws DivideByZeroException.
        if (total % wanted == 0)
        {
            return wanted;
        }

        for (short divisor = 1; divisor <= total; divisor++)
        {
            if (total % divisor == 0)
            {
                if (divisor < wanted)
                {
                    above = divisor;
                }
                else
                {
                    below = divisor;
                    break;
                }
            }
        }

        if (above == 0)
        {
            return below;
        }

        if (below == 0)
        {
            return above;
        }

        return (short)(wanted - above) <= (short)(below - wanted) ? above : below;
    }

    internal int FinishTimed(ushort budget, uint stopCode)
    {
        MovieState state = _state;
        ushort elapsed = (ushort)(state.Ticks - state.LastTick);
        // Past the budget nothing is waited for. The overshoot goes to StillLateTicks and Late is
        // set; a budget of 2 with 5 ticks elapsed adds 3.
        if (elapsed > budget)
        {
            state.Late = true;
            state.StillLateTicks += (ushort)(elapsed - budget);
            return 1;
        }

        while (elapsed < budget)
        {
            if (Poll() == 0)
            {
                return ReportError(stopCode);
            }

            elapsed = (ushort)(state.Ticks - state.LastTick);
        }

        return 1;
    }

    // The events handed to the host with a sequence fade.
    private const int SequenceFadeOutEvent = 50;
    private const int SequenceFadeInEvent = 51;

    /// <summary>The shared sound engine that plays the music and sound cues.</summary>
    private SoundEngine Sound => _sound
        ?? throw new InvalidOperationException("The cinematic player has no sound engine for its music and sound cues.");

    /// <summary>Operation 100. Starts the cued music unless the pending sequence reports status 1.</summary>
    public int StartMusicCue()
    {
        _state.MusicCue = Operand(1);
        // Without a sound engine, the Sound property throws InvalidOperationException instead of
        // the operation returning 0.
        SoundEngine sound = Sound;
        if (sound.Device.SequenceStatus(sound.PendingHandle) != 1)
        {
            sound.StartMusic((short)_state.MusicCue);
        }

        return 1;
    }

    /// <summary>Operation 103: plays the cued sound effect.</summary>
    public int PlaySoundCue()
    {
        _state.SoundCue = Operand(1);
        // Only the low byte of the cue selects the effect.
        Sound.Play((byte)_state.SoundCue, 6000, 6001);
        return 1;
    }

    /// <summary>Operation 101: hands a fade-out of the given sequence to the host and returns at once.</summary>
    public int FadeMusicOut()
    {
        _host.FadeSequence((short)Operand(1), SequenceFadeOutEvent);
        return 1;
    }

    /// <summary>Operation 102, the matching fade-in.</summary>
    public int FadeMusicIn()
    {
        _host.FadeSequence((short)Operand(1), SequenceFadeInEvent);
        return 1;
    }

    /// <summary>
    /// Loads a still image into one of the 5 album slots; loading over a live slot fails. The closing wait lasts two
    /// ticks.
    /// </summary>
    public int LoadStill()
    {
        MovieState state = _state;
        // LastTick is taken at the start, so the closing two-tick wait includes the time spent
        // loading.
        state.LastTick = state.Ticks;
        ushort slot = Operand(1);
        ushort resource = Operand(2);
        if (slot >= 5)
        {
            return ReportError(0xd0008);
        }

        // A slot must be emptied with operation 41 before it can be loaded again.
        if (state.Stills[slot] is not null)
        {
            return ReportError(0xd000e);
        }

        byte[]? image = _host.ReadStill(resource);
        if (image is null)
        {
            return ReportError(0xd0009);
        }

        state.Stills[slot] = image;
        return FinishStill(0xd000a, 0xd000a);
    }

    /// <summary>Empties one album slot.</summary>
    public int ReleaseStill()
    {
        MovieState state = _state;
        state.LastTick = state.Ticks;
        ushort slot = Operand(1);
        if (slot >= 5)
        {
            return ReportError(0xe0008);
        }

        state.Stills[slot] = null;
        return FinishStill(0xe000a, 0xd000a);
    }

    /// <summary>Blits one of the album images to page 1 at the given position, without flipping.</summary>
    public int DrawStill()
    {
        MovieState state = _state;
        state.LastTick = state.Ticks;
        ushort slot = Operand(1);
        short left = (short)Operand(2);
        short top = (short)Operand(3);
        if (slot >= 5)
        {
            return ReportError(0xf0008);
        }

        byte[]? image = state.Stills[slot];
        if (image is null)
        {
            return ReportError(0xf000b);
        }

        _host.DrawBitmap(1, left, top, 0, image, 0);
        return FinishStill(0xf000a, 0xd000a);
    }

    private int FinishStill(uint firstStopCode, uint loopStopCode)
    {
        MovieState state = _state;
        if (Poll() == 0)
        {
            return ReportError(firstStopCode);
        }

        ushort elapsed = (ushort)(state.Ticks - state.LastTick);
        // This follows the same rule with a fixed budget of 2 ticks. The first poll and the later
        // polls report different stop codes.
        if (elapsed > 2)
        {
            state.Late = true;
            state.StillLateTicks += (ushort)(elapsed - 2);
            return 1;
        }

        while (elapsed < 2)
        {
            if (Poll() == 0)
            {
                return ReportError(loopStopCode);
            }

            elapsed = (ushort)(state.Ticks - state.LastTick);
        }

        return 1;
    }

    /// <summary>
    /// Reads one request's worth of the current chunk out of the stream resource into the buffer. A request of 0, or
    /// one that covers the rest of the chunk, reads the rest and marks the end of the chunk.
    /// </summary>
    public int FillBuffer(uint request)
    {
        MovieState state = _state;
        if (!state.StreamRegistered)
        {
            return ReportError(0x20007);
        }

        ChunkTable chunks = state.Chunks ?? throw new InvalidOperationException("the movie is not initialised");
        // A change of chunk restarts the byte counts. The 65536 limit matches the buffer that
        // Initialize allocates.
        if (state.LoadedChunk != state.CurrentChunk)
        {
            state.LoadedChunk = state.CurrentChunk;
            state.ChunkBytes = chunks.Size(state.CurrentChunk);
            state.Remaining = state.ChunkBytes;
            state.Consumed = 0;
            if (state.ChunkBytes > 65536)
            {
                return ReportError(0x20005);
            }
        }

        // Once the chunk is fully read, this returns 0 without an error code until DrawFrame moves
        // to the next chunk. Callers test EndOfChunk first.
        if (state.EndOfChunk)
        {
            return 0;
        }

        // A request of 0, or one of at least the rest, ends the chunk. A 10000-byte chunk read in
        // 4000-byte steps takes 4000, then 4000, then the final 2000. Consumed places each piece
        // after the previous one in the buffer.
        if (request >= state.Remaining || request == 0)
        {
            request = state.Remaining;
            state.EndOfChunk = true;
            state.Remaining = 0;
            state.ChunkBytes = 0;
        }
        else
        {
            state.EndOfChunk = false;
        }

        byte[] buffer = state.Buffer ?? throw new InvalidOperationException("the movie is not initialised");
        if (!_host.ReadStream(state.StreamResource, state.StreamOffset, buffer.AsSpan((int)state.Consumed, (int)request)))
        {
            return ReportError(0x2000f);
        }

        state.StreamOffset += request;
        state.Consumed += request;
        state.Remaining -= request;
        return 1;
    }

    /// <summary>
    /// Draws the next frame of the buffer and, after the last frame of a chunk has been drawn, advances the chunk and
    /// grows the frame window by the frame count of the next chunk.
    /// </summary>
    public int DrawFrame()
    {
        MovieState state = _state;
        if (!state.StreamRegistered)
        {
            return ReportError(0x90007);
        }

        if (!WaitForTick(0x9000a))
        {
            return 0;
        }

        // Measured before the fill, so ticks that pass during the fill below stay unconsumed and
        // count toward the next frame.
        ushort elapsed = (ushort)(state.Ticks - state.LastTick);
        if (!state.EndOfChunk)
        {
            if (FillBuffer(0) == 0)
            {
                return 0;
            }

            if ((short)elapsed > 1)
            {
                state.LateTicks += (ushort)(elapsed - 1);
            }
        }

        byte[] buffer = state.Buffer ?? throw new InvalidOperationException("the movie is not initialised");
        // The frame is picked by its index inside the current chunk's window.
        _host.DrawBitmap(0, 0, 0, 0, buffer, (short)(state.FrameNumber - state.FirstFrame));
        state.FrameNumber++;
        state.LastTick += elapsed;
        // With chunks of 10 and 8 frames, drawing frame 9 moves to chunk 1 with the window 10 to
        // 17.
        if (state.FrameNumber > state.LastFrame)
        {
            state.CurrentChunk++;
            state.FirstFrame = state.FrameNumber;
            state.LastFrame = (short)(state.FrameNumber + (state.Chunks?.Frames(state.CurrentChunk) ?? 0) - 1);
            state.EndOfChunk = false;
        }

        return 1;
    }

    /// <summary>
    /// Walks the chunks from the first, advancing the stream offset by each chunk, until the frame count reaches the
    /// requested frame (frame 0 counts as 1), waits on the current tick, fills the buffer and draws the frame to page
    /// 1. The playback position is restored afterwards.
    /// </summary>
    public int ShowStreamFrame()
    {
        MovieState state = _state;
        int drawn = 0;
        int chunkFirst = 0;
        if (!state.StreamRegistered)
        {
            return ReportError(0x110007);
        }

        ChunkTable chunks = state.Chunks ?? throw new InvalidOperationException("the movie is not initialised");
        ushort frame = Operand(1);
        if (frame == 0)
        {
            frame = 1;
        }

        short savedChunk = state.CurrentChunk;
        short loadedChunk = state.LoadedChunk;
        ushort lastTick = state.LastTick;
        bool endOfChunk = state.EndOfChunk;
        uint streamOffset = state.StreamOffset;
        // LoadedChunk -1 and a cleared EndOfChunk make FillBuffer read the found chunk from its
        // start.
        state.LoadedChunk = -1;
        state.EndOfChunk = false;
        state.StreamOffset = 0;
        state.CurrentChunk = 0;
        // The walk counts frames across chunks and leaves StreamOffset at the start of the chunk
        // that holds the frame. With chunks of 10 and 8 frames, frame 12 stops in chunk 1, with
        // StreamOffset equal to the size of chunk 0.
        if (state.CurrentChunk < state.ChunkCount)
        {
            do
            {
                for (ushort subframe = 0; chunks.Frames(state.CurrentChunk) > subframe; subframe++)
                {
                    drawn++;
                    if (frame == (ushort)drawn)
                    {
                        break;
                    }
                }

                if (frame == (ushort)drawn)
                {
                    break;
                }

                chunkFirst = drawn;
                state.StreamOffset += chunks.Size(state.CurrentChunk);
                state.CurrentChunk++;
            }
            while (state.CurrentChunk < state.ChunkCount);
        }

        // Walking past the last chunk without reaching the frame fails with 0x110006.
        if (state.CurrentChunk == state.ChunkCount && frame != (ushort)drawn)
        {
            return ReportError(0x110006);
        }

        if (!WaitForTick(0x11000a))
        {
            return 0;
        }

        if (!state.EndOfChunk && FillBuffer(0) == 0)
        {
            return 0;
        }

        byte[] buffer = state.Buffer ?? throw new InvalidOperationException("the movie is not initialised");
        _host.DrawBitmap(1, 0, 0, 0, buffer, (ushort)(frame - 1 - chunkFirst));
        // Only these five fields are put back. The buffer, Consumed and Remaining keep the chunk
        // that was read for this frame.
        state.CurrentChunk = savedChunk;
        state.LoadedChunk = loadedChunk;
        state.LastTick = lastTick;
        state.EndOfChunk = endOfChunk;
        state.StreamOffset = streamOffset;
        return 1;
    }

    /// <summary>Operation 43: flips the pages.</summary>
    public int FlipPages()
    {
        _host.FlipPages();
        return 1;
    }

    /// <summary>Operation 44: does nothing.</summary>
    public static int NoOperation() => 1;

    private bool WaitForTick(uint stopCode)
    {
        MovieState state = _state;
        while ((ushort)(state.Ticks - state.LastTick) == 0)
        {
            if (Poll() == 0)
            {
                ReportError(stopCode);
                return false;
            }

            // While waiting, the current chunk is read ahead 4000 bytes at a time, so less is left
            // to fill after the tick.
            if (!state.EndOfChunk && FillBuffer(4000) == 0)
            {
                return false;
            }
        }

        return true;
    }
}

/// <summary>
/// One row of the opcode table: the opcode handler plus whether a zero result from it stops the movie.
/// </summary>
public readonly record struct MovieOperation(MovieHandler Handler, bool Checked = true);

/// <summary>Fills the movie's opcode table with the movie, transition and scene operations.</summary>
public static class MovieOperations
{
    public static void Install(Movie movie, Transition transition, MovieTransition movieTransition, MovieScene scene)
    {
        MovieOperation?[] table = movie.Operations;
        table[3] = new MovieOperation(movie.ClaimInput);
        // ReleaseInput returns nothing, so the wrapper always returns 1 and the slot is unchecked.
        table[4] = new MovieOperation(() => { movie.ReleaseInput(); return 1; }, false);
        table[5] = new MovieOperation(movie.DrawFrame);
        table[6] = new MovieOperation(movie.WaitTicks);
        table[7] = new MovieOperation(movie.Rewind);
        table[8] = new MovieOperation(movie.WaitWithBackground);
        table[20] = new MovieOperation(movie.SetStagedColour, false);
        table[21] = new MovieOperation(movie.CommitStagedPalette);
        table[22] = new MovieOperation(movie.LoadPaletteOperation);
        // Operations 23 and 24 are checked, so a zero operand stops the movie.
        table[23] = new MovieOperation(movie.RequireOperand);
        table[24] = new MovieOperation(movie.RequireEitherOperand);
        table[25] = new MovieOperation(movie.StartColorCycleOperation);
        table[26] = new MovieOperation(movie.StopColorCycleOperation);
        table[40] = new MovieOperation(movie.LoadStill);
        table[41] = new MovieOperation(movie.ReleaseStill);
        table[42] = new MovieOperation(movie.DrawStill);
        table[43] = new MovieOperation(movie.FlipPages);
        table[44] = new MovieOperation(Movie.NoOperation);
        table[60] = new MovieOperation(movieTransition.Dissolve);
        table[61] = new MovieOperation(movieTransition.BlockDissolve);
        table[62] = new MovieOperation(MovieTransition.Succeed);
        table[63] = new MovieOperation(movieTransition.PaletteFade);
        table[64] = new MovieOperation(movieTransition.PaletteCrossFade);
        table[80] = new MovieOperation(transition.CircleClose);
        table[81] = new MovieOperation(transition.CircleOpen);
        table[82] = new MovieOperation(transition.RectangleClose);
        table[83] = new MovieOperation(transition.RectangleOpen);
        table[84] = new MovieOperation(transition.EllipseClose);
        table[85] = new MovieOperation(transition.EllipseOpen);
        table[86] = new MovieOperation(transition.CornerSlide);
        table[87] = new MovieOperation(transition.HorizontalBlinds);
        table[88] = new MovieOperation(transition.VerticalBlinds);
        table[89] = new MovieOperation(transition.CornerRectangle);
        table[90] = new MovieOperation(transition.RowWipe);
        table[91] = new MovieOperation(transition.ColumnWipe);
        table[92] = new MovieOperation(transition.RowsMeet);
        table[93] = new MovieOperation(transition.ColumnsMeet);
        table[94] = new MovieOperation(Transition.Succeed);
        table[100] = new MovieOperation(movie.StartMusicCue);
        table[101] = new MovieOperation(movie.FadeMusicOut);
        table[102] = new MovieOperation(movie.FadeMusicIn);
        table[103] = new MovieOperation(movie.PlaySoundCue);
        table[121] = new MovieOperation(scene.ScrollLeft);
        table[122] = new MovieOperation(scene.ScrollRight);
        table[123] = new MovieOperation(scene.ScrollUp);
        table[124] = new MovieOperation(scene.ScrollDown);
        table[126] = new MovieOperation(scene.ScrollLayersLeft);
        table[127] = new MovieOperation(scene.ScrollLayersRight);
    }
}
