using System.Diagnostics;
using DarkSun.Core.Audio;
using DarkSun.Core.Audio.Fm;

namespace DarkSun.Host.Sdl;

/// <summary>
/// The machine's ears: XMIDI music through the MIDI port, VOC samples through the
/// SDL audio stream.
/// </summary>
internal sealed class SdlSoundDevice : ISoundDevice
{
    private readonly ISoundResources _resources;
    private readonly IPcmOutput _pcm;
    private readonly IMidiPort _midi;
    private readonly SoundData _data;
    /// <summary>
    /// One lock guards the sequences, the retiring list and the channels, and MIDI sends from this
    /// class go through it as well.
    /// </summary>
    private readonly object _lock = new();
    private readonly Dictionary<int, XmidiPlayer> _sequences = [];
    private readonly HashSet<int> _stopped = [];
    private readonly List<XmidiPlayer> _retiring = [];
    private readonly HashSet<int> _lockedChannels = [];
    private readonly Stopwatch _wait = new();
    private SoundEngine? _engine;
    private int _nextHandle;
    private int _lastMusic = -1;
    private byte[]? _loadedSound;
    private PcmClip? _prepared;
    private int _volume = 127;
    private int _pan = 64;
    private double _carry;

    private const int DigitalCapable = 0x01;
    private const int FatalDefaultMusic = 30;
    private const int DigitalPlaying = 2;
    private const int DigitalDone = 3;
    /// <summary>
    /// Voice channels are handed out from 16 down to 11, six in all. The numbers are 1-based:
    /// ReleaseChannel subtracts one for the status byte.
    /// </summary>
    private const int FirstVoiceChannel = 16;
    private const int LastVoiceChannel = 11;
    private const string SamplesType = "BVOC";
    private const string DefaultMusicType = "CSEQ";
    private const int DefaultMusicId = 1000;
    private const string FmSamplesType = "FVOC";

    public SdlSoundDevice(ISoundResources resources, IPcmOutput pcm, IMidiPort midi, SoundData data)
    {
        _resources = resources;
        _pcm = pcm;
        _midi = midi;
        _data = data;
    }

    public event Action<int, int>? SequenceCallback;

    /// <summary>
    /// Watches a sequence's own event callback markers and forwards them under its handle. The
    /// port is one of the player's parameters: a player carries the port it started on until
    /// its playing is over, which is what the retiring list above relies on.
    /// </summary>
    private XmidiPlayer NewPlayer(int handle, XmidiSequence sequence, IMidiPort midi)
    {
        // Patch bank changes are passed on only to the FM port.
        XmidiPlayer player = new(sequence, midi)
        {
            PassPatchBank = midi is FmMidiPort,
        };
        player.Callback += value => SequenceCallback?.Invoke(handle, value);

        return player;
    }

    public void SetControl(int index, int value)
    {
        lock (_lock)
        {
            // A change while music is running reaches the sequences playing.
            foreach (XmidiPlayer player in _sequences.Values)
            {
                player.ControlTable[index] = value;
            }
        }
    }

    public event Action<int, int>? Branched;

    public void Bind(SoundEngine engine) => _engine = engine;

    /// <summary>
    /// The sequences being played, for the music mixer.
    /// </summary>
    public IReadOnlyCollection<int> Handles
    {
        get
        {
            lock (_lock)
            {
                // A copy, so the caller can enumerate it outside the lock.
                return [.. _sequences.Keys];
            }
        }
    }

    /// <summary>
    /// The sequence player behind a handle, for the music mixer and the tests.
    /// </summary>
    public XmidiPlayer? Player(int handle)
    {
        lock (_lock)
        {
            return _sequences.GetValueOrDefault(handle);
        }
    }

    /// <summary>
    /// Runs the sequencers' ticks over an elapsed period: sequencing is the musical clock.
    /// </summary>
    public void Tick(double milliseconds)
    {
        lock (_lock)
        {
            // The carry keeps the fraction of a tick that a frame leaves over.
            _carry += milliseconds * TicksPerMillisecond;
            int ticks = (int)_carry;

            // A frame shorter than a tick runs nothing and keeps its share in the carry.
            if (ticks <= 0)
            {
                return;
            }

            _carry -= ticks;
            Step(ticks);
        }
    }

    /// <summary>
    /// Runs sequencer ticks directly. Deterministic clock driving for the music
    /// test suite, without the wall clock in the account.
    /// </summary>
    public void RunTicks(int ticks)
    {
        lock (_lock)
        {
            Step(ticks);
        }
    }

    /// <summary>
    /// The sequencers' 120 ticks per second, per millisecond.
    /// </summary>
    private const double TicksPerMillisecond = 0.12;

    /// <summary>
    /// The ticks run so far.
    /// </summary>
    public long TicksRun
    {
        get
        {
            lock (_lock)
            {
                return _ticksRun;
            }
        }
    }

    private long _ticksRun;

    /// <summary>
    /// Set only around the sequencers' ticks, so that only branches taken from a tick are
    /// stamped with the tick count.
    /// </summary>
    public bool Serving { get; private set; }

    private void Step(int ticks)
    {
        Serving = true;

        try
        {
            StepServices(ticks);
        }
        finally
        {
            Serving = false;
        }
    }

    private void StepServices(int ticks)
    {
        // One tick at a time: an interrupt may not depend on the period a frame arrived in.
        // Retirements run after every live sequence's tick.
        for (int t = 0; t < ticks; t++)
        {
            _ticksRun++;

            // A copy. A player's callback may call back into this device on the same thread,
            // because the lock is re-entrant, and change the dictionary in mid-loop.
            foreach (XmidiPlayer player in _sequences.Values.ToList())
            {
                player.Advance(1);
            }

            // Backwards, so RemoveAt does not skip the entry after a removed one.
            for (int index = _retiring.Count - 1; index >= 0; index--)
            {
                _retiring[index].Advance(1);

                // A retired player is stopped and dropped on the first tick its fade is over.
                if (!_retiring[index].FadingOut)
                {
                    _retiring[index].Stop();
                    _retiring.RemoveAt(index);
                }
            }
        }
    }

    public bool Branch(int handle, int marker)
    {
        lock (_lock)
        {
            if (!_sequences.TryGetValue(handle, out XmidiPlayer? player))
            {
                return false;
            }

            Branched?.Invoke(handle, marker);

            // A branch requested outside a tick leaves BranchTick unchanged.
            if (Serving)
            {
                BranchTick = _ticksRun;
            }

            return player.Branch(marker);
        }
    }

    /// <summary>
    /// The last tick a tick-driven branch landed on.
    /// </summary>
    public long BranchTick { get; private set; } = -1;

    public bool TimbreLoaded(int bank, int patch) => true;

    public void LoadTimbre(int bank, int patch)
    {
        // The MIDI mapper holds the machine's instruments.
    }

    public void SendChannelMessage(int status, int data1, int data2)
    {
        // Only channel messages from 0x80 to 0xEF pass. System messages are dropped and the data
        // bytes are cut to 7 bits.
        if ((status & 0xff) is < 0x80 or >= 0xf0)
        {
            return;
        }

        lock (_lock)
        {
            _midi.Send(status & 0xff, data1 & 127, data2 & 127);
        }
    }

    public int LockChannel()
    {
        lock (_lock)
        {
            // Returns 0 when all six channels are held.
            for (int number = FirstVoiceChannel; number >= LastVoiceChannel; number--)
            {
                if (_lockedChannels.Add(number))
                {
                    return number;
                }
            }

            return 0;
        }
    }

    public void ReleaseChannel(int channel)
    {
        lock (_lock)
        {
            if (_lockedChannels.Remove(channel))
            {
                // A voice that still sounds when the channel leaves its owner is cut off, so it
                // does not sound over the channel's next owner.
                _midi.Send(0xb0 | channel - 1, 123, 0);
            }
        }
    }

    /// <summary>
    /// 0 is an unknown or stopped handle, 1 is playing and 2 is finished. A stop request overrides
    /// both of the others.
    /// </summary>
    public int SequenceStatus(int sequence)
    {
        lock (_lock)
        {
            if (!_sequences.TryGetValue(sequence, out XmidiPlayer? player))
            {
                return 0;
            }

            if (player.Playing && !_stopped.Contains(sequence))
            {
                return 1;
            }

            return player.Finished && !_stopped.Contains(sequence)
                ? 2
                : 0;
        }
    }

    public void StartSequence(int sequence)
    {
        lock (_lock)
        {
            if (_sequences.TryGetValue(sequence, out XmidiPlayer? player))
            {
                _stopped.Remove(sequence);
                player.Start();
            }
        }
    }

    public void StopSequence(int sequence)
    {
        lock (_lock)
        {
            if (!_sequences.TryGetValue(sequence, out XmidiPlayer? player))
            {
                return;
            }

            _stopped.Add(sequence);

            // A fading sequence is retired - the mapper keeps it for its release - and a fresh
            // copy takes the handle, so a new loop may start while the old one dies away.
            if (player.Playing && player.FadingOut)
            {
                _retiring.Add(player);
                _sequences[sequence] = NewPlayer(sequence, player.Sequence, _midi);
            }
            else
            {
                player.Stop();
            }
        }
    }

    public void ReleaseSequence(int sequence)
    {
        lock (_lock)
        {
            // A retiring copy of this handle is not touched here; it is stopped when its fade
            // ends.
            if (_sequences.Remove(sequence, out XmidiPlayer? player) && player.Playing && !_retiring.Contains(player))
            {
                player.Stop();
            }

            _stopped.Remove(sequence);
        }
    }

    public void SetSequenceVolume(int sequence, int volume, int milliseconds)
    {
        lock (_lock)
        {
            if (_sequences.TryGetValue(sequence, out XmidiPlayer? player))
            {
                player.SetVolume(volume, milliseconds);
            }
        }
    }

    public int SequenceVolume(int sequence)
    {
        lock (_lock)
        {
            // -1 for an unknown handle.
            return _sequences.TryGetValue(sequence, out XmidiPlayer? player) ? player.Volume : -1;
        }
    }

    public int PrepareSequence(int index)
    {
        // Loop state belongs to the sequencer (XmidiPlayer); nothing of it is left here.
        return -1;
    }

    public int LoadMusic(int sound)
    {
        string type = SequenceType();
        byte[]? bytes = _resources.Read(type, _data.SequenceResource(sound));

        // -2 when the resource is missing. Otherwise Create gives -1 when nothing parses, or the
        // new handle.
        return bytes is null ? -2 : Create(bytes);
    }

    public int LoadDefaultMusic()
    {
        // Without the default music the game cannot go on, so this is fatal with code 30.
        byte[] bytes = _resources.Read(DefaultMusicType, DefaultMusicId)
            ?? throw new SoundFatalException(FatalDefaultMusic, "The default music sequence is missing.");

        lock (_lock)
        {
            // The default music replaces the music loaded last.
            if (_lastMusic >= 0)
            {
                ReleaseRetired(_lastMusic);
            }
        }

        return Create(bytes);
    }

    private int Create(byte[] bytes)
    {
        // Parsed outside the lock. Only the first sequence of the resource is used.
        IReadOnlyList<XmidiSequence> sequences = Xmidi.Parse(bytes);

        if (sequences.Count == 0)
        {
            return -1;
        }

        lock (_lock)
        {
            // Handles only count up and are never reused, so a released handle never points at
            // newer music.
            int handle = _nextHandle++;
            _sequences[handle] = NewPlayer(handle, sequences[0], _midi);
            _lastMusic = handle;

            return handle;
        }
    }

    /// <summary>
    /// Drops a sequence and stops it.
    /// </summary>
    private void ReleaseRetired(int handle)
    {
        if (_sequences.Remove(handle, out XmidiPlayer? player))
        {
            // Its events stop with it, so they do not land on whatever music replaced it.
            player.Stop();
            _stopped.Remove(handle);
        }
    }

    private string SequenceType()
    {
        // The resource type follows the engine's Info.Type. An unbound device has a null type,
        // which falls to GSEQ.
        string type = _engine?.Info.Type switch
        {
            0 => "PSEQ",
            1 or 2 => "FSEQ",
            3 => "LSEQ",
            _ => "GSEQ",
        };

        return type;
    }

    public void ResetCounter()
    {
        lock (_lock)
        {
            _wait.Restart();
        }
    }

    public int Counter
    {
        get
        {
            // With fade waits off, the counter reads 0xffff at once and never sleeps.
            if (!WaitsForFades)
            {
                return 0xffff;
            }

            // Each read runs WhileWaiting and sleeps 1 ms, so a loop polling this does not spin.
            WhileWaiting?.Invoke();
            Thread.Sleep(1);

            // Cut to 16 bits, so the count wraps after 65535 ms.
            return (int)_wait.ElapsedMilliseconds & 0xffff;
        }
    }

    public bool WaitsForFades { get; set; }

    public Action? WhileWaiting { get; set; }

    public int DigitalStatus() => _pcm.Playing ? DigitalPlaying : DigitalDone;

    public void StopDigital() => _pcm.Stop();

    public void StartDigital()
    {
        if (_prepared is not null)
        {
            _pcm.Play(_prepared, _volume, _pan);
        }
    }

    public void SetDigitalVolume(int volume) => _volume = Math.Clamp(volume, 0, 127);

    public void SetDigitalPan(int pan) => _pan = Math.Clamp(pan, 0, 127);

    /// <summary>
    /// The block is cut to 16 bits. With no sound loaded the clip is null, and StartDigital then
    /// plays nothing.
    /// </summary>
    public void FormatSample(int block) => _prepared = _loadedSound is null ? null : VocSample.Parse(_loadedSound, block & 0xffff);

    public void RegisterSample(int block)
    {
        // No record: the sound is kept by its descriptor and resource, the copies are loaded on
        // each playing.
    }

    public bool LoadSound(int sound)
    {
        // Throws unless Bind has run.
        SoundEngine engine = _engine ?? throw new InvalidOperationException("The device is not bound to a sound engine.");

        if ((engine.Info.Flags & DigitalCapable) == 0)
        {
            return false;
        }

        // The sound number is cut to a byte before it indexes the table.
        SoundDescriptor descriptor = engine.Table[(byte)sound].Descriptor;
        string type = SamplesType;
        int resource = descriptor.Resource;

        // In sequence mode, a nonzero byte 5 names another table entry whose resource is read as
        // BVOC. A zero byte 5 reads the same resource as FVOC.
        if (engine.Info.SequenceMode != 0)
        {
            if (descriptor.Bytes[5] != 0)
            {
                resource = engine.Table[descriptor.Bytes[5]].Descriptor.Resource;
            }
            else
            {
                type = FmSamplesType;
            }
        }

        byte[]? bytes = _resources.Read(type, resource);

        // Parsed only to reject unreadable data. The clip itself is built later by FormatSample.
        if (bytes is null || VocSample.Parse(bytes, 0xffff) is null)
        {
            return false;
        }

        _loadedSound = bytes;

        return true;
    }
}
