/*
 * Turns MIDI channel messages into OPL2 register writes and resamples the chip's output for
 * playback, with `Send` and `Render` serialised on one lock. `Send` splits each status byte into a
 * channel and a message type. Note-ons look up a timbre, take one of nine voices, program its
 * operators, then write levels and pitch. Per-channel bank, program, volume, expression and bend
 * are stored, and the last three are reapplied at once to that channel's keyed voices. Every
 * register write passes through `Write`, which can also record it.
 */
namespace DarkSun.Core.Audio.Fm;

/// <summary>A MIDI port that plays through the FM chip: nine voices shared by the sixteen channels, each
/// programmed from the timbre bank and pitched by its note and the channel's bend.</summary>
public sealed class FmMidiPort : IMidiPort
{
    /// <summary>
    /// Voice index i doubles as the chip's channel i, so the 0xA0, 0xB0 and 0xC0 register groups
    /// are addressed directly by it.
    /// </summary>
    private const int Voices = 9;
    private const int PercussionChannel = 9;
    private const int PercussionBank = 127;
    /// <summary>
    /// Only controllers 114, 7, 11, 120 and 123 are handled; `Controller` ignores any other.
    /// </summary>
    private const int BankController = 114;
    private const int VolumeController = 7;
    private const int ExpressionController = 11;
    private const int AllSoundOff = 120;
    private const int AllNotesOff = 123;
    /// <summary>
    /// A bend at either extreme shifts pitch by about two semitones.
    /// </summary>
    private const int BendRangeSemitones = 2;

    // The first operator of each voice, as the chip numbers its registers.
    private static readonly int[] OperatorOffset = [0, 1, 2, 8, 9, 10, 16, 17, 18];

    private readonly AilTimbreBank _timbres;
    /// <summary>
    /// Rises on each note-on and is stamped on the voice as `Age`, which `Allocate` uses to find
    /// the oldest voice.
    /// </summary>
    private long _clock;
    /// <summary>
    /// The two most recent chip samples; `Render` interpolates between them.
    /// </summary>
    private short _last;
    private short _next;
    private readonly object _lock = new();
    private readonly OplChip _chip = new();
    private readonly Voice[] _voice = Enumerable.Range(0, Voices).Select(_ => new Voice()).ToArray();
    private readonly ChannelState[] _channel = Enumerable.Range(0, 16).Select(_ => new ChannelState()).ToArray();
    private readonly List<(int Register, int Value)> _writes = [];
    /// <summary>
    /// Starting at 2 makes the first `Render` generate two chip samples, so both `_last` and
    /// `_next` hold real output before any interpolation.
    /// </summary>
    private double _fraction = 2;

    public FmMidiPort(AilTimbreBank timbres)
    {
        _timbres = timbres;
        // Setting bit 0x20 of register 0x01 enables per-operator waveforms; the two zero writes
        // turn off note select and deep tremolo and vibrato.
        Write(0x01, 0x20);
        Write(0x08, 0);
        Write(0xBD, 0);
    }

    public OplChip Chip => _chip;

    /// <summary>The register writes made while <see cref="Recording"/> was on.</summary>
    public IReadOnlyList<(int Register, int Value)> Writes
    {
        get
        {
            lock (_lock)
            {
                // Returns a copy, so later writes do not change the list a caller holds.
                return [.. _writes];
            }
        }
    }

    public bool Recording { get; set; }

    public void Send(int status, int data1, int data2)
    {
        lock (_lock)
        {
            var channel = status & 0x0F;
            switch (status & 0xF0)
            {
                case 0x80:
                    NoteOff(channel, data1);
                    break;
                case 0x90:
                    // A note-on with velocity zero acts as a note-off.
                    if (data2 == 0) NoteOff(channel, data1);
                    else NoteOn(channel, data1, data2);
                    break;
                case 0xB0:
                    Controller(channel, data1, data2);
                    break;
                case 0xC0:
                    // Only stored; it takes effect at the channel's next note-on.
                    _channel[channel].Program = data1 & 0x7F;
                    break;
                case 0xE0:
                    // 14-bit bend, low byte first: data1 0 and data2 64 give 8192, the centre.
                    // Only keyed voices are re-pitched; released ones keep their pitch.
                    _channel[channel].Bend = (data1 & 0x7F) | ((data2 & 0x7F) << 7);
                    for (var i = 0; i < Voices; i++)
                    {
                        if (_voice[i].Keyed && _voice[i].Channel == channel) Frequency(i, _voice[i]);
                    }

                    break;
            }
        }
    }

    /// <summary>Fills interleaved stereo frames at the given rate, the chip's samples resampled by straight
    /// lines between them and the same value put on both sides.</summary>
    public void Render(Span<short> frames, int rate)
    {
        lock (_lock)
        {
            // Chip samples per output frame; at 44100 Hz this is about 1.127.
            var step = (double)OplChip.SampleRate / rate;
            Span<short> sample = stackalloc short[1];
            // A trailing odd element is left untouched.
            for (var i = 0; i + 1 < frames.Length; i += 2)
            {
                while (_fraction >= 1)
                {
                    _fraction--;
                    _last = _next;
                    _chip.Generate(sample);
                    _next = sample[0];
                }

                // For example, `_last` 100, `_next` 200 and `_fraction` 0.25 give 125.
                var value = (short)(_last + ((_next - _last) * _fraction));
                frames[i] = frames[i + 1] = value;
                _fraction += step;
            }
        }
    }

    private void Controller(int channel, int controller, int value)
    {
        var state = _channel[channel];
        switch (controller)
        {
            case BankController:
                state.Bank = value;
                break;
            case VolumeController:
                state.Volume = value;
                Refresh(channel);
                break;
            case ExpressionController:
                state.Expression = value;
                Refresh(channel);
                break;
            case AllSoundOff:
            case AllNotesOff:
                for (var i = 0; i < Voices; i++)
                {
                    // Both controllers release the voices, letting them ring off at their release
                    // rate rather than cutting them.
                    if (_voice[i].Keyed && _voice[i].Channel == channel) Release(i);
                }

                break;
        }
    }

    private void Refresh(int channel)
    {
        for (var i = 0; i < Voices; i++)
        {
            if (_voice[i].Keyed && _voice[i].Channel == channel) Levels(i, _voice[i]);
        }
    }

    /// <summary>The percussion channel picks its timbre by note from the percussion bank; the others by
    /// their bank and program, falling back to bank zero.</summary>
    private FmTimbre? TimbreFor(int channel, int note)
    {
        if (channel == PercussionChannel) return _timbres.Find(PercussionBank, note);
        var state = _channel[channel];
        // If the channel's bank lacks the program, bank zero is tried.
        return _timbres.Find(state.Bank, state.Program) ?? _timbres.Find(0, state.Program);
    }

    private void NoteOn(int channel, int note, int velocity)
    {
        var timbre = TimbreFor(channel, note);
        // Without a timbre the note is dropped and no voice is taken.
        if (timbre is null) return;

        // Retriggering a note already keyed on this channel reuses that voice.
        var index = Array.FindIndex(_voice, v => v.Keyed && v.Channel == channel && v.Note == note);
        if (index < 0) index = Allocate();
        var voice = _voice[index];
        // The chip restarts envelopes only on a change of key state, so the key is dropped first
        // to let the later key-bit write act as a fresh key-on.
        if (voice.Keyed || _chip.KeyDown(index)) Write(0xB0 + index, 0);

        voice.Channel = channel;
        voice.Note = note;
        voice.Velocity = velocity;
        voice.Timbre = timbre;
        voice.Age = ++_clock;
        // On the percussion channel the played note only chooses the timbre; the pitch comes from
        // the timbre's transpose alone.
        voice.Sounded = channel == PercussionChannel ? timbre.Transpose : note + timbre.Transpose;
        Program(index, timbre);
        // Set before `Frequency` so that its 0xB0 write carries the key-on bit.
        voice.Keyed = true;
        Levels(index, voice);
        Frequency(index, voice);
    }

    private void NoteOff(int channel, int note)
    {
        for (var i = 0; i < Voices; i++)
        {
            if (_voice[i].Keyed && _voice[i].Channel == channel && _voice[i].Note == note) Release(i);
        }
    }

    private void Release(int index)
    {
        var voice = _voice[index];
        voice.Keyed = false;
        var (number, block) = Split(voice, _channel[voice.Channel].Bend);
        // Keeps the same block and frequency number with the key bit clear, so the release rings
        // at unchanged pitch.
        Write(0xB0 + index, (block << 2) | (number >> 8));
    }

    /// <summary>A silent free voice first, then the oldest released one, then the oldest of all.</summary>
    private int Allocate()
    {
        for (var i = 0; i < Voices; i++)
        {
            // The chip's carrier state is checked, so a released voice still ringing is not taken
            // in this first pass.
            if (!_voice[i].Keyed && !_chip.ChannelActive(i)) return i;
        }

        var released = -1;
        for (var i = 0; i < Voices; i++)
        {
            if (!_voice[i].Keyed && (released < 0 || _voice[i].Age < _voice[released].Age)) released = i;
        }

        if (released >= 0) return released;

        // Every voice is keyed, so the one with the earliest note-on is stolen.
        var oldest = 0;
        for (var i = 1; i < Voices; i++)
        {
            if (_voice[i].Age < _voice[oldest].Age) oldest = i;
        }

        return oldest;
    }

    private void Program(int index, FmTimbre timbre)
    {
        var offset = OperatorOffset[index];
        WriteOperator(offset, timbre.Modulator);
        WriteOperator(offset + 3, timbre.Carrier);
        // This byte carries the feedback bits and the connection bit 0.
        Write(0xC0 + index, timbre.Feedback);
    }

    private void WriteOperator(int offset, byte[] registers)
    {
        Write(0x20 + offset, registers[0]);
        Write(0x40 + offset, registers[1]);
        Write(0x60 + offset, registers[2]);
        Write(0x80 + offset, registers[3]);
        Write(0xE0 + offset, registers[4]);
    }

    /// <summary>Velocity, volume and expression as extra attenuation in the chip's 0.75 dB steps, on the
    /// carrier and, when the two operators are added, on the modulator too.</summary>
    private void Levels(int index, Voice voice)
    {
        var timbre = voice.Timbre;
        if (timbre is null) return;

        var state = _channel[voice.Channel];
        var gain = voice.Velocity / 127d * (state.Volume / 127d) * (state.Expression / 127d);
        // Velocity 64 at full volume and expression: gain 0.504, about 5.95 dB, divided by 0.75
        // rounds to 8 steps.
        var attenuation = gain <= 0 ? 63 : Math.Clamp((int)Math.Round(-20 * Math.Log10(gain) / 0.75), 0, 63);
        var offset = OperatorOffset[index];

        var carrier = timbre.Carrier[1];
        // The top two key-scale-level bits are kept, and the timbre's level plus attenuation is
        // capped at 63.
        Write(0x40 + offset + 3, (carrier & 0xC0) | Math.Min(63, (carrier & 0x3F) + attenuation));
        // With connection bit 1 set the modulator is heard directly, so it is attenuated too;
        // otherwise its level shapes the tone and is left alone.
        if ((timbre.Feedback & 1) != 0)
        {
            var modulator = timbre.Modulator[1];
            Write(0x40 + offset, (modulator & 0xC0) | Math.Min(63, (modulator & 0x3F) + attenuation));
        }
    }

    /// <summary>The sounded pitch as the chip's ten-bit frequency number and the lowest block it fits.</summary>
    private static (int Number, int Block) Split(Voice voice, int bend)
    {
        // A bend of 12288 adds one semitone.
        var note = voice.Sounded + ((bend - 8192) * BendRangeSemitones / 8192d);
        var hertz = 440 * Math.Pow(2, (note - 69) / 12);
        for (var block = 0; block < 8; block++)
        {
            // A4 at 440 Hz gives 1160 at block 3 but 580 at block 4, which fits, so it returns
            // (580, 4).
            var number = (int)Math.Round(hertz * (1 << (20 - block)) / OplChip.SampleRate);
            if (number < 1024) return (Math.Max(number, 0), block);
        }

        // Pitches too high even for block 7 are clamped to the top number and block.
        return (1023, 7);
    }

    private void Frequency(int index, Voice voice)
    {
        var (number, block) = Split(voice, _channel[voice.Channel].Bend);
        Write(0xA0 + index, number & 0xFF);
        // Bit 0x20 is key-on, and it is clear for released voices.
        Write(0xB0 + index, (voice.Keyed ? 0x20 : 0) | (block << 2) | (number >> 8));
    }

    private void Write(int register, int value)
    {
        // Each write reaches the chip; recording only appends a copy.
        if (Recording) _writes.Add((register, value));
        _chip.Write(register, value);
    }

    private sealed class Voice
    {
        public int Velocity;
        /// <summary>
        /// The note number after transpose; bend is applied later in `Split`.
        /// </summary>
        public int Sounded;
        /// <summary>
        /// Zero for a voice never used, so such voices count as oldest.
        /// </summary>
        public long Age;
        public FmTimbre? Timbre;
        public bool Keyed;
        public int Channel = -1;
        public int Note = -1;
    }

    private sealed class ChannelState
    {
        public int Program;
        public int Bank;
        /// <summary>
        /// Volume and expression start at full, so notes follow velocity alone until those
        /// controllers arrive.
        /// </summary>
        public int Volume = 127;
        public int Expression = 127;
        /// <summary>
        /// 8192 is the bend centre, giving no pitch shift.
        /// </summary>
        public int Bend = 8192;
    }
}
