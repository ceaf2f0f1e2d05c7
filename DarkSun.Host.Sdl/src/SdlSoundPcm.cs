using System.Diagnostics;
using DarkSun.Core.Audio;

namespace DarkSun.Host.Sdl;

/// <summary>
/// The machine's loudspeakers through an SDL audio stream: the sampled sounds of the game's
/// scripts, mixed after the music.
/// </summary>
internal sealed class SdlPcmOutput : IPcmOutput, IDisposable
{
    internal const int DeviceRate = 44100;

    private readonly nint _stream;

    private SdlPcmOutput(nint stream)
    {
        _stream = stream;
    }

    public static SdlPcmOutput? Open(out string error)
    {
        nint stream = SdlSoundNative.OpenStream(out error);

        return stream == nint.Zero ? null : new SdlPcmOutput(stream);
    }

    /// <summary>
    /// Playing means data is still queued in the stream.
    /// </summary>
    public bool Playing => Queued != 0;

    public uint Queued => SdlSoundNative.Queued(_stream);

    public void Play(PcmClip clip, int volume, int pan)
    {
        short[] samples = Convert(clip, volume, pan);
        // Cleared first, so a new sound cuts off the one still playing.
        SdlSoundNative.SDL_ClearAudioStream(_stream);

        if (samples.Length > 0)
        {
            SdlSoundNative.Put(_stream, samples);
        }
    }

    public void Stop() => SdlSoundNative.SDL_ClearAudioStream(_stream);

    public void Dispose() => SdlSoundNative.SDL_DestroyAudioStream(_stream);

    /// <summary>
    /// Converts an unsigned sample to a stereo 16-bit output - the device's rate, linear
    /// interpolation, the loudspeaker's volume and pan.
    /// </summary>
    internal static short[] Convert(PcmClip clip, int volume, int pan)
    {
        if (clip.Rate <= 0 || clip.Pcm.Length == 0)
        {
            return [];
        }

        // For example, 11025 bytes at 22050 Hz give 22050 output frames, half a second. The long
        // keeps the product from overflowing.
        int length = (int)(clip.Pcm.Length * (long)DeviceRate / clip.Rate);
        double master = Math.Clamp(volume, 0, 127) / 127d;
        pan = Math.Clamp(pan, 0, 127);

        // The balance bends only the channel it leans away from.
        double left = master * (pan <= 64 ? 1d : (127 - pan) / 63d);
        double right = master * (pan >= 64 ? 1d : pan / 64d);

        short[] output = new short[length * 2];

        for (int index = 0; index < length; index++)
        {
            double source = index * (double)clip.Rate / DeviceRate;
            int position = (int)source;
            double fraction = source - position;
            // The samples are unsigned 8-bit centred on 0x80. Times 0x100 the byte 0xFF becomes
            // 32512.
            int sample = clip.Pcm[position] - 0x80;
            // At the end the last sample repeats, so the index never runs past the clip.
            int next = clip.Pcm[Math.Min(position + 1, clip.Pcm.Length - 1)] - 0x80;

            // Linear interpolation between neighbouring samples, scaled to 16 bits.
            double value = (sample + ((next - sample) * fraction)) * 0x100;
            output[index * 2] = (short)Math.Clamp(value * left, -32768, 32767);
            output[(index * 2) + 1] = (short)Math.Clamp(value * right, -32768, 32767);
        }

        return output;
    }
}

/// <summary>
/// The loudspeakers with the machine's speakers off: the same sampled sounds, their timing, and
/// nothing to hear.
/// </summary>
internal sealed class SilentPcmOutput : IPcmOutput, IDisposable
{
    private long _endsAt;

    public bool Playing => Stopwatch.GetTimestamp() < _endsAt;

    /// <summary>
    /// Only the timing is kept. Milliseconds are multiplied before dividing, so short clips keep
    /// their length.
    /// </summary>
    public void Play(PcmClip clip, int volume, int pan) =>
        _endsAt = Stopwatch.GetTimestamp() + ((clip.Milliseconds * Stopwatch.Frequency) / 1000);

    public void Stop() => _endsAt = 0;

    public void Dispose() { }
}
