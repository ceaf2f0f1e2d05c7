namespace DarkSun.Core.Audio.Fm;

/// <summary>An OPL2-style FM chip: two operators a voice, nine voices, each a modulator into a carrier or
/// the two added. Synthesis in the chip's own terms: each operator a phase driven through a quarter wave
/// held in logarithms and exponentiated back, so that attenuation is addition.</summary>
public sealed class OplChip
{
    /// <summary>
    /// The chip's own output rate; every frequency and envelope rate below is per sample at this
    /// rate.
    /// </summary>
    public const int SampleRate = 49716;

    private const int Operators = 18;
    private const int Channels = 9;

    private const int WaveformSelectRegister = 0x01;
    private const int NoteSelectRegister = 0x08;
    private const int DepthRegister = 0xBD;

    private const int TremoloVibratoGroup = 0x20;
    private const int LevelGroup = 0x40;
    private const int AttackDecayGroup = 0x60;
    private const int SustainReleaseGroup = 0x80;
    private const int WaveformGroup = 0xE0;
    private const int LastOperatorOffset = 0x15;

    private const int FrequencyLowGroup = 0xA0;
    private const int FrequencyHighGroup = 0xB0;
    private const int FeedbackGroup = 0xC0;

    // The multiple registers' ratios, doubled: 1/2, 1, 2 … 10, 10, 12, 12, 15, 15.
    private static readonly int[] MultiplierTimes2 = [1, 2, 4, 6, 8, 10, 12, 14, 16, 18, 20, 20, 24, 24, 30, 30];

    // The key-scale-level attenuation, in the chip's own rows.
    private static readonly int[] KslRom = [0, 32, 40, 45, 48, 51, 53, 55, 56, 58, 59, 60, 61, 62, 63, 64];
    private static readonly int[] KslShift = [8, 1, 2, 0];

    // Which of each eight counter ticks step the envelope, by the rate's two low bits.
    private static readonly int[][] StepPattern =
    [
        [0, 1, 0, 1, 0, 1, 0, 1],
        [0, 1, 0, 1, 1, 1, 0, 1],
        [0, 1, 1, 1, 0, 1, 1, 1],
        [0, 1, 1, 1, 1, 1, 1, 1],
    ];

    private bool _waveformSelect;
    private bool _noteSelect;
    private bool _deepTremolo;
    private bool _deepVibrato;

    private readonly Operator[] _operators = Enumerable.Range(0, Operators).Select(_ => new Operator()).ToArray();
    private readonly int[] _frequencyNumber = new int[Channels];
    private readonly int[] _block = new int[Channels];
    private readonly bool[] _keyOn = new bool[Channels];
    private readonly int[] _feedback = new int[Channels];
    private readonly bool[] _additive = new bool[Channels];
    private long _timer;

    // The tremolo and vibrato positions: a 210-step triangle and an 8-step cycle, each moving once per so
    // many samples, by the counter they wait in.
    private int _tremoloPosition;
    private int _tremoloSub;
    private int _vibratoPosition;
    private int _vibratoSub;

    // Quarter steps held per operator between samples at the fast rates.
    private readonly int[] _stepFraction = new int[Operators];

    public void Write(int register, int value)
    {
        register &= 0xFF;
        value &= 0xFF;
        switch (register)
        {
            case WaveformSelectRegister:
                // The group constant doubles as the 0x20 bit mask. Clearing the bit resets every
                // operator to sine.
                _waveformSelect = (value & TremoloVibratoGroup) != 0;
                if (!_waveformSelect) foreach (var op in _operators) op.Waveform = 0;
                return;
            case NoteSelectRegister:
                // 0x40 is note select; in 0xBD, 0x80 is deep tremolo and 0x40 deep vibrato.
                _noteSelect = (value & LevelGroup) != 0;
                return;
            case DepthRegister:
                _deepTremolo = (value & SustainReleaseGroup) != 0;
                _deepVibrato = (value & LevelGroup) != 0;
                return;
        }

        if (IsOperatorRegister(register))
        {
            WriteOperatorRegister(register, value);
            return;
        }

        WriteChannelRegister(register, value);
    }

    private static bool IsOperatorRegister(int register)
        => (register >= TremoloVibratoGroup && register <= TremoloVibratoGroup + LastOperatorOffset)
           || (register >= LevelGroup && register <= LevelGroup + LastOperatorOffset)
           || (register >= AttackDecayGroup && register <= AttackDecayGroup + LastOperatorOffset)
           || (register >= SustainReleaseGroup && register <= SustainReleaseGroup + LastOperatorOffset)
           || (register >= WaveformGroup && register <= WaveformGroup + LastOperatorOffset);

    private void WriteOperatorRegister(int register, int value)
    {
        // Register offsets come in groups of eight with six used: offset 0x11 is slot 13, and
        // offsets 6, 7, 0x0E and 0x0F fall through.
        var slot = SlotOf(register & 0x1F);
        if (slot < 0) return;
        var op = _operators[slot];

        switch (register & 0xE0)
        {
            case TremoloVibratoGroup:
                op.Tremolo = (value & 0x80) != 0;
                op.Vibrato = (value & 0x40) != 0;
                op.Sustained = (value & 0x20) != 0;
                op.KeyScaleRate = (value & 0x10) != 0;
                op.Multiplier = value & 0x0F;
                break;
            case LevelGroup:
                op.KeyScaleLevel = value >> 6;
                op.TotalLevel = value & 0x3F;
                break;
            case AttackDecayGroup:
                op.AttackRate = value >> 4;
                op.DecayRate = value & 0x0F;
                break;
            case SustainReleaseGroup:
                op.SustainLevel = value >> 4;
                op.ReleaseRate = value & 0x0F;
                break;
            case WaveformGroup:
                // Without waveform select the value stored is 0, and it is not restored when
                // select is turned on later.
                op.Waveform = _waveformSelect ? value & 3 : 0;
                break;
        }
    }

    private void WriteChannelRegister(int register, int value)
    {
        var channel = register & 0x0F;
        // Low nibbles 9 to 15 name no channel and are ignored.
        if (channel >= Channels) return;
        switch (register & 0xF0)
        {
            case FrequencyLowGroup:
                _frequencyNumber[channel] = (_frequencyNumber[channel] & ~0xFF) | value;
                break;
            case FrequencyHighGroup:
                // B0 holds the number's top two bits, the block in bits 2–4 and the key in bit 5;
                // A0 holds the low eight bits.
                _frequencyNumber[channel] = (_frequencyNumber[channel] & 0xFF) | ((value & 3) << 8);
                _block[channel] = (value >> 2) & 7;
                SetKey(channel, (value & TremoloVibratoGroup) != 0);
                break;
            case FeedbackGroup:
                _feedback[channel] = (value >> 1) & 7;
                _additive[channel] = (value & 1) != 0;
                break;
        }
    }

    /// <summary>True while the channel's carrier is up — in attack, decay, sustain or release.</summary>
    public bool ChannelActive(int channel) => _operators[CarrierOf(channel)].State != Phase.Off;

    public bool KeyDown(int channel) => _keyOn[channel];

    /// <summary>The sounded frequency of a channel in Hz, from its octave and ten-bit number over the
    /// 49716 Hz clock: <c>f * 49716 / 2^(20-block)</c>.</summary>
    public double ChannelFrequency(int channel)
        => _frequencyNumber[channel] * Math.Pow(2, _block[channel]) * SampleRate / (1 << 20);

    /// <summary>Renders one mono sample per element.</summary>
    public void Generate(Span<short> buffer)
    {
        for (var i = 0; i < buffer.Length; i++) buffer[i] = Sample();
    }

    /// <summary>
    /// Channels 0–2 use slots 0–2, 3–5 slots 6–8, 6–8 slots 12–14; the carrier is three slots on,
    /// e.g. channel 4 is 7 and 10.
    /// </summary>
    private static int ModulatorOf(int channel) => (channel / 3 * 6) + (channel % 3);
    private static int CarrierOf(int channel) => ModulatorOf(channel) + 3;

    private static int SlotOf(int offset)
    {
        var group = offset / 8;
        var within = offset % 8;
        return group <= 2 && within <= 5 ? (group * 6) + within : -1;
    }

    /// <summary>Key-on sets the key and restarts the pair's phases and envelopes from attack; key-off leaves
    /// the voice to ring off at its release rate.</summary>
    private void SetKey(int channel, bool on)
    {
        // Only a change of key acts; a second key-on does not restart the envelopes.
        if (on == _keyOn[channel]) return;
        _keyOn[channel] = on;
        foreach (var slot in new[] { ModulatorOf(channel), CarrierOf(channel) })
        {
            var op = _operators[slot];
            if (on)
            {
                op.PhaseCounter = 0;
                op.State = Phase.Attack;
                // A rate of 60 or more attacks instantly: the envelope jumps to full volume and
                // decay begins.
                if (RateOf(op, channel, op.AttackRate) >> 2 >= 15) // the four bits of attack are a rate of n << 2.
                {
                    op.Envelope = 0;
                    op.State = Phase.Decay;
                }
            }
            else if (op.State != Phase.Off)
            {
                op.State = Phase.Release;
            }
        }
    }

    /// <summary>
    /// Block times two plus one bit of the number, bit 9 or bit 8 by note select: block 4 with 580
    /// gives 9.
    /// </summary>
    private int NoteOf(int channel) => (_block[channel] << 1) | ((_frequencyNumber[channel] >> (_noteSelect ? 8 : 9)) & 1);

    /// <summary>A rate for a key: the register's four bits times four, plus the note — whole when the
    /// operator asks for key-scale rate, else only its top two bits.</summary>
    private int RateOf(Operator op, int channel, int rate)
    {
        if (rate == 0) return 0;
        // Attack 10 at note 9 is 42 without key-scale rate, 49 with it.
        var key = op.KeyScaleRate ? NoteOf(channel) : NoteOf(channel) >> 2;
        return Math.Min(63, (rate * 4) + key);
    }

    private int LevelScale(Operator op, int channel)
    {
        if (op.KeyScaleLevel == 0) return 0;
        // Number 580 at block 4: 58·4 − 4·32 = 104, then shifted by the KSL setting, e.g. 52 for
        // setting 1.
        var level = (KslRom[_frequencyNumber[channel] >> 6] << 2) - ((8 - _block[channel]) << 5);
        return level > 0 ? level >> KslShift[op.KeyScaleLevel] : 0;
    }

    /// <summary>One operator's envelope for one sample, by its phase: attack falls to full volume and moves
    /// into decay, decay sinks to the sustain level, sustain holds or — when the voice is not flagged to
    /// sustain — keeps fading, and release fades until the slot is off.</summary>
    private void Envelope(Operator op, int index, int channel)
    {
        switch (op.State)
        {
            case Phase.Off:
                break;
            case Phase.Attack:
            {
                var ticks = Ticks(RateOf(op, channel, op.AttackRate), index);
                if (ticks > 0 && op.Envelope > 0)
                    op.Envelope += ~op.Envelope * ticks >> 3; // exponential attack: the further to go, the faster.
                if (op.Envelope <= 0)
                {
                    op.Envelope = 0;
                    op.State = Phase.Decay;
                }

                break;
            }
            case Phase.Decay:
            {
                // Sustain level n stops at n·16, except 15, which goes to 0x1F0.
                var target = op.SustainLevel == 0xF ? 0x1F0 : op.SustainLevel << 4;
                if (op.Envelope < target) op.Envelope = Math.Min(511, op.Envelope + Ticks(RateOf(op, channel, op.DecayRate), index));
                if (op.Envelope >= target) op.State = Phase.Sustain;
                break;
            }
            case Phase.Sustain:
                // An operator not flagged to sustain keeps fading at its release rate.
                if (!op.Sustained) op.Envelope = Math.Min(511, op.Envelope + Ticks(RateOf(op, channel, op.ReleaseRate), index));
                break;
            case Phase.Release:
                op.Envelope = Math.Min(511, op.Envelope + Ticks(RateOf(op, channel, op.ReleaseRate), index));
                // 0x1FF is silence, where the slot turns off.
                if (op.Envelope >= 0x1FF) op.State = Phase.Off;
                break;
        }
    }

    /// <summary>Envelope steps owed for one sample at a rate. The slower rates select taps of the sample
    /// counter; the fast ones add several steps a sample, the remainder held in quarter steps.</summary>
    private int Ticks(int rate, int index)
    {
        if (rate == 0) return 0;
        var select = Math.Min(15, rate >> 2);
        var numerator = rate & 3;
        // Rates 48 and up add quarter steps each sample: rate 52 adds 8 quarters, two steps a
        // sample.
        if (select >= 12)
        {
            _stepFraction[index] += (4 + numerator) << (select - 12);
            var steps = _stepFraction[index] >> 2;
            _stepFraction[index] &= 3;
            return steps;
        }

        var shift = 12 - select;
        // Slower rates act only every 2^(12−rate/4) samples, and the pattern picks which of those
        // tick: rate 40 steps once in eight samples.
        if ((_timer & ((1L << shift) - 1)) != 0) return 0;
        return StepPattern[numerator][(int)((_timer >> shift) & 7)];
    }

    /// <summary>The next sample: every channel driven at the 49716 Hz rate, its two operators by the
    /// phase arithmetic the chip hangs them on, summed into one mono voice scaled for the mixer.</summary>
    private short Sample()
    {
        _timer++;
        // The tremolo steps every 64 samples, a 13440-sample cycle near 3.7 Hz; the vibrato every
        // 1024, an 8192-sample cycle near 6.1 Hz.
        if (++_tremoloSub >= 64)
        {
            _tremoloSub = 0;
            _tremoloPosition = (_tremoloPosition + 1) % 210;
        }

        if (++_vibratoSub >= 1024)
        {
            _vibratoSub = 0;
            _vibratoPosition = (_vibratoPosition + 1) & 7;
        }

        // The tremolo is a triangle over its 210 steps, its depth set by register.
        var tremolo = (_tremoloPosition < 105 ? _tremoloPosition : 210 - _tremoloPosition) >> 2;
        // Deep tremolo reaches 26 steps, shallow 6.
        if (!_deepTremolo) tremolo >>= 2;

        var mix = 0;
        for (var channel = 0; channel < Channels; channel++)
        {
            var modulatorIndex = ModulatorOf(channel);
            var carrierIndex = modulatorIndex + 3;
            var modulator = _operators[modulatorIndex];
            var carrier = _operators[carrierIndex];
            if (modulator.State == Phase.Off && carrier.State == Phase.Off)
            {
                // The channel is skipped, and the modulator's feedback history is cleared so the
                // next note starts without it.
                modulator.PreviousOutput = modulator.Output = 0;
                continue;
            }

            Envelope(modulator, modulatorIndex, channel);
            Envelope(carrier, carrierIndex, channel);

            // Average of the last two outputs, shifted by 9 minus the feedback level: level 7
            // shifts by 2.
            var feedback = _feedback[channel] == 0 ? 0 : (modulator.Output + modulator.PreviousOutput) >> (9 - _feedback[channel]);
            modulator.PreviousOutput = modulator.Output;
            modulator.Output = Calculate(modulator, channel, feedback, tremolo);
            var carrierOutput = _additive[channel]
                ? modulator.Output + Calculate(carrier, channel, 0, tremolo)
                : Calculate(carrier, channel, modulator.Output >> 1, tremolo);
            carrier.Output = carrierOutput;
            mix += carrierOutput;
        }

        // Doubled for the mixer and clamped to 16 bits.
        return (short)Math.Clamp(mix * 2, short.MinValue, short.MaxValue);
    }

    /// <summary>One operator's voltage for a sample: its phase advanced by the channel's effective
    /// frequency times the multiplier, the modulation added to the phase, the waveform's own sign and
    /// curve on top of the attenuation the envelope, total level, key scale level and tremolo leave.</summary>
    private int Calculate(Operator op, int channel, int modulation, int tremolo)
    {
        var frequency = _frequencyNumber[channel];
        if (op.Vibrato)
        {
            // The frequency's top three bits pick how far the wobble reaches, and the 8-step position
            // whether it is up or down.
            var reach = (frequency >> 7) & 7;
            var offset = (_vibratoPosition & 3) == 0 ? 0 : (_vibratoPosition & 1) != 0 ? reach >> 1 : reach;
            if (!_deepVibrato) offset >>= 1;
            frequency += (_vibratoPosition & 4) != 0 ? -offset : offset;
        }

        // The multiplier table is doubled, so the product is halved.
        var delta = ((frequency << _block[channel]) * MultiplierTimes2[op.Multiplier]) >> 1;
        op.PhaseCounter = (op.PhaseCounter + delta) & ((1 << 20) - 1);

        // The phase's top ten bits index the wave; the modulation wraps within them.
        var index = ((op.PhaseCounter >> 10) + modulation) & 0x3FF;
        // Envelope steps, total level times four, key scale and tremolo share one unit; shifted by
        // 3 into the table's 256-per-halving scale, a total-level step is 0.75 dB.
        var attenuation = op.Envelope + (op.TotalLevel * 4) + LevelScale(op, channel) + (op.Tremolo ? tremolo : 0);
        return Waveform(op.Waveform, index, attenuation << 3);
    }

    /// <summary>The four waveforms over a ten-bit phase: sine, half sine with the lower half silent,
    /// absolute sine, and the rising quarters of the absolute sine with the others silent.</summary>
    private static int Waveform(int waveform, int index, int attenuation)
    {
        // Bit 9 is the sign, bit 8 the falling quarter, the low eight bits the angle.
        var negative = (index & 0x200) != 0;
        var angle = index & 255;
        var falling = (index & 256) != 0;
        var value = falling ? 255 - angle : angle;
        switch (waveform)
        {
            case 1:
                if (negative) return 0;
                break;
            case 2:
                negative = false;
                break;
            case 3:
                // Waveform 3 keeps only the rising quarters.
                if ((index & 256) != 0) return 0;
                negative = false;
                break;
        }

        var level = LogSineTable[value] + attenuation;
        // Past 32 halvings the output is silent.
        if (level >= 8191) return 0;
        // Level 0 gives (1021 + 1024)·2 = 4090; each 256 of level halves it.
        var magnitude = ((ExpTable[level & 255] + 1024) << 1) >> (level >> 8);
        return negative ? -magnitude : magnitude;
    }

    /// <summary>log₂(1/sin) by the chip's quarter-wave angle, in steps of 1/256: each halving of amplitude
    /// costs 256.</summary>
    private static readonly int[] LogSineTable = BuildLogSin();

    private static int[] BuildLogSin()
    {
        var table = new int[256];
        for (var i = 0; i < 256; i++)
            table[i] = (int)Math.Round(-Math.Log2(Math.Sin(((i + 0.5) * Math.PI) / 512)) * 256);
        return table;
    }

    /// <summary>The inverse row the chip's waveform expander uses: the fractional part of the leftover
    /// attenuation turned back into the curve's mantissa.</summary>
    private static readonly int[] ExpTable = BuildExp();

    private static int[] BuildExp()
    {
        var table = new int[256];
        for (var i = 0; i < 256; i++)
            table[i] = (int)Math.Round((Math.Pow(2, (255 - i) / 256.0) - 1) * 1024);
        return table;
    }

    /// <summary>One operator's registers and running state.</summary>
    private sealed class Operator
    {
        public int Multiplier;
        public bool Tremolo;
        public bool Vibrato;
        public bool Sustained;
        public bool KeyScaleRate;
        public int KeyScaleLevel;
        public int TotalLevel;
        public int AttackRate;
        public int DecayRate;
        public int SustainLevel;
        public int ReleaseRate;
        public int Waveform;
        public int PhaseCounter;
        public Phase State;
        /// <summary>
        /// Operators start fully attenuated, silent until keyed.
        /// </summary>
        public int Envelope = 0x1FF;
        public int Output;
        public int PreviousOutput;
    }

    private enum Phase { Off = 0, Attack = 1, Decay = 2, Sustain = 3, Release = 4 }
}
