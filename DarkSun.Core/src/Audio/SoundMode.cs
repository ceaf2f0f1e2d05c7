namespace DarkSun.Core.Audio;

/// <summary>The sound modes that decide which sounds are let through.</summary>
public static class SoundMode
{
    /// <summary>
    /// Int constants rather than an enum; only these four modes are named.
    /// </summary>
    public const int RefusingSounds = 2;
    public const int MusicStopped = 3;
    public const int Full = 4;
    public const int Disabled = 5;
}
