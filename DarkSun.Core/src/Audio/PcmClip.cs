namespace DarkSun.Core.Audio;

// One decoded PCM sample for the audio backend.
public sealed record PcmClip(byte[] Pcm, int Rate)
{
    /// <summary>
    /// Long keeps Length × 1000 from overflowing, and a rate of 0 or less gives 0.
    /// </summary>
    public int Milliseconds => Rate > 0 ? (int)(Pcm.Length * 1000L / Rate) : 0;
}
