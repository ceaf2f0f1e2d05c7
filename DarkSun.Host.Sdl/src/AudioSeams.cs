using DarkSun.Core.Audio;

namespace DarkSun.Host.Sdl;

/// <summary>An emulated MT-32 that takes MIDI messages and renders stereo samples.</summary>
internal interface IMt32Synth : IDisposable
{
    void PlayShort(uint message);
    void PlaySystemExclusive(ReadOnlySpan<byte> message);
    /// <summary>
    /// Left and right samples alternate, so the span holds two shorts for each frame.
    /// </summary>
    void Render(Span<short> interleavedStereo);
}

/// <summary>Where sampled sound effects are played.</summary>
internal interface IPcmOutput : IDisposable
{
    void Play(PcmClip clip, int volume, int pan);
    void Stop();
    bool Playing { get; }
}

/// <summary>Raw sound resources by type and number.</summary>
internal interface ISoundResources
{
    byte[] Read(string type, int id);
}

/// <summary>Which device plays the music.</summary>
internal enum MusicDevice { Auto, GeneralMidi, Fm, Mt32 }
