using DarkSun.Core.Audio.Fm;

namespace DarkSun.Host.Sdl;

/// <summary>A software synthesizer's output (the FM chip or the MT-32) on an SDL audio stream of its own,
/// kept about three blocks ahead by <see cref="Pump"/>, which the audio thread calls every few milliseconds.</summary>
internal sealed class SynthAudioOutput : IDisposable
{
    /// <summary>Stereo frames rendered per block.</summary>
    private const int BlockFrames = 1024;
    /// <summary>Bytes in a block: two channels of 16 bits.</summary>
    private const int BlockBytes = BlockFrames * 2 * 2;

    private readonly nint _stream;
    private readonly Action<short[]> _render;
    private readonly short[] _block = new short[BlockFrames * 2];

    private SynthAudioOutput(nint stream, Action<short[]> render)
    {
        _stream = stream;
        _render = render;
    }

    /// <summary>Opens a stream that <paramref name="render"/> fills with interleaved stereo at
    /// <see cref="SdlPcmOutput.DeviceRate"/>; null, with the reason, when there is no audio device.</summary>
    public static SynthAudioOutput? Open(Action<short[]> render, out string reason)
    {
        nint stream = SdlSoundNative.OpenStream(out reason);
        return stream == nint.Zero ? null : new SynthAudioOutput(stream, render);
    }

    /// <summary>The FM synthesizer's port, rendered at the device's rate.</summary>
    public static SynthAudioOutput? Open(FmMidiPort fm, out string reason) =>
        Open(block => fm.Render(block, SdlPcmOutput.DeviceRate), out reason);

    /// <summary>Bytes still queued in the stream.</summary>
    public uint Queued => SdlSoundNative.Queued(_stream);

    /// <summary>Renders and queues blocks until about three are waiting.</summary>
    public void Pump()
    {
        while (Queued < 3 * BlockBytes)
        {
            _render(_block);
            if (!SdlSoundNative.Put(_stream, _block)) break;
        }
    }

    public void Dispose() => SdlSoundNative.SDL_DestroyAudioStream(_stream);
}
