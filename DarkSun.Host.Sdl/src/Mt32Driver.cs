namespace DarkSun.Host.Sdl;

using DarkSun.Core.Audio;

/// <summary>The MT-32 output: an emulated synthesis fed channel events and SysEx, seeded at start with the part
/// layout, the partial reserves, the reverb, the channel controllers and the first programs.</summary>
internal sealed class Mt32Driver : IMidiPort, IDisposable
{
    /// <summary>The three controllers that set the reverb mode, time and level rather than a channel setting;
    /// each becomes a data-set transfer into the reverb area.</summary>
    public const int ReverbModeController = 61;
    public const int ReverbTimeController = 62;
    public const int ReverbLevelController = 63;

    private const int RolandId = 0x41;
    /// <summary>
    /// The wire byte 0x10 is what the device calls unit 17.
    /// </summary>
    private const int DeviceId = 0x10;     // unit 17
    private const int Mt32Model = 0x16;
    private const int DataSet = 0x12;       // DT1, data set 1
    /// <summary>
    /// Each address is three 7-bit bytes packed into an int: 0x10000D goes out as 10 00 0D.
    /// </summary>
    private const int ResetAddress = 0x7F0000;
    private const int ReverbModeAddress = 0x100001;
    /// <summary>
    /// The nine reserve bytes fill 0x100004 to 0x10000C, just before the part channels at 0x10000D.
    /// </summary>
    private const int PartialReserveAddress = 0x100004;
    private const int PartChannelAddress = 0x10000D;

    private const int FirstPartChannel = 1;     // parts 1–8 on channels 1–8, part 9 — rhythm — on 9
    private const int RhythmChannel = 9;

    // The channel of each of the nine parts, the partials reserved for each part — 3 4 3 4 3 4 3 4 4 adds to
    // the 32 the device has — and the starting reverb: mode 0, time 3, level 2.
    private static readonly byte[] s_partChannels = [1, 2, 3, 4, 5, 6, 7, 8, 9];
    private static readonly byte[] s_partialReserve = [3, 4, 3, 4, 3, 4, 3, 4, 4];
    private static readonly byte[] s_reverb = [0, 3, 2];

    // Volume 127, modulation off, centre pan, expression 127 and sustain off, sent on every part's channel.
    private static readonly (int Controller, int Value)[] s_channelControllers =
        [(7, 127), (1, 0), (10, 64), (11, 127), (64, 0)];
    /// <summary>The starting program of each of parts 1–8; the rhythm part gets none.</summary>
    private static readonly byte[] s_firstPatches = [68, 48, 95, 78, 41, 3, 110, 122];

    private readonly IMt32Synth _synth;
    private readonly object _lock = new();

    public Mt32Driver(IMt32Synth synth)
    {
        _synth = synth;
        // Seeding goes through the same paths as later events, so it takes the same lock.
        foreach (var message in SetupMessages())
        {
            Play(message);
        }
    }

    /// <summary>The messages seeding a fresh synthesis: a reset, the part channels, the partial reserves and
    /// the reverb, each its own data-set transfer, then the channel controllers, then pitch bend centred and
    /// the first program on each part's channel.</summary>
    public static IReadOnlyList<byte[]> SetupMessages()
    {
        // The reset goes first, so every write after it lands on a freshly reset device.
        var messages = new List<byte[]>
        {
            DataSetMessage(ResetAddress, [1]),
            DataSetMessage(PartChannelAddress, s_partChannels),
            DataSetMessage(PartialReserveAddress, s_partialReserve),
            DataSetMessage(ReverbModeAddress, s_reverb),
        };
        // Sent controller by controller across all nine channels: 5 × 9 = 45 messages. With 4
        // transfers, 9 bends and 8 programs, that makes 66 messages in all.
        foreach (var (control, value) in s_channelControllers)
        {
            for (var channel = FirstPartChannel; channel <= RhythmChannel; channel++)
            {
                messages.Add([(byte)(0xB0 | channel), (byte)control, (byte)value]);
            }
        }

        for (var channel = FirstPartChannel; channel <= RhythmChannel; channel++)
        {
            // LSB 0 and MSB 64 make 8192, the centre of the 14-bit bend range.
            messages.Add([(byte)(0xE0 | channel), 0, 64]);
            if (channel < RhythmChannel)
            {
                // The status nibble runs from 1, so channel 1 uses s_firstPatches[0].
                messages.Add([(byte)(0xC0 | channel), s_firstPatches[channel - 1]]);
            }
        }

        return messages;
    }

    /// <summary>A Roland data-set transfer writing <paramref name="data"/> at a 24-bit
    /// <paramref name="address"/>; the checksum makes the address and data bytes sum to zero in seven
    /// bits.</summary>
    public static byte[] DataSetMessage(int address, ReadOnlySpan<byte> data)
    {
        // Eight header bytes, the data, the checksum and 0xF7.
        var message = new byte[10 + data.Length];
        message[0] = 0xF0;
        message[1] = RolandId;
        message[2] = DeviceId;
        message[3] = Mt32Model;
        message[4] = DataSet;
        message[5] = (byte)((address >> 16) & 0x7F);
        message[6] = (byte)((address >> 8) & 0x7F);
        message[7] = (byte)(address & 0x7F);
        data.CopyTo(message.AsSpan(8));
        var checksum = 0;
        for (var i = 5; i < 8 + data.Length; i++)
        {
            checksum += message[i];
        }

        // The checksum covers the address and data only. For the reset, 7F + 00 + 00 + 01 = 128,
        // so the checksum is 0, giving F0 41 10 16 12 7F 00 00 01 00 F7.
        message[^2] = (byte)((-checksum) & 0x7F);
        message[^1] = 0xF7;
        return message;
    }

    /// <summary>Plays one channel event. The three reverb controllers become a data-set transfer of their value
    /// into the reverb area; every other event goes to the synthesis as a short message.</summary>
    public void Send(int status, int firstData, int secondData)
    {
        // Controllers 61, 62 and 63 write one byte at 0x100001, 0x100002 and 0x100003: mode, time
        // and level, in the order the startup reverb sets them.
        if ((status & 0xF0) == 0xB0 && firstData is >= ReverbModeController and <= ReverbLevelController)
        {
            int reverbOffset = firstData - ReverbModeController;
            byte reverbByte = (byte)(secondData & 0x7F);
            Play(DataSetMessage(ReverbModeAddress + reverbOffset, [reverbByte]));
            return;
        }

        lock (_lock)
        {
            // Packs status, then data 1, then data 2 from the low byte up: 0x91, 60, 100 becomes
            // 0x643C91.
            _synth.PlayShort((uint)((status & 0xFF) | ((firstData & 0x7F) << 8) | ((secondData & 0x7F) << 16)));
        }
    }

    public void SendSystemExclusive(ReadOnlySpan<byte> message)
    {
        lock (_lock)
        {
            _synth.PlaySystemExclusive(message);
        }
    }

    public void Render(short[] interleavedStereo)
    {
        // Rendering shares the lock with event delivery, so no event reaches the synthesis while a
        // buffer is being rendered.
        lock (_lock)
        {
            _synth.Render(interleavedStereo);
        }
    }

    private void Play(byte[] message)
    {
        if (message[0] == 0xF0)
        {
            SendSystemExclusive(message);
        }
        else
        {
            // A two-byte message such as a program change is sent with 0 as its second data byte.
            Send(message[0], message[1], message.Length > 2 ? message[2] : 0);
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _synth.Dispose();
        }
    }
}
