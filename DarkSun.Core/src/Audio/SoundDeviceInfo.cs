namespace DarkSun.Core.Audio;

/// <summary>
/// Detected device capabilities and mode.
/// </summary>
public sealed class SoundDeviceInfo {
    /// <summary>Capability bits.</summary>
    public ushort Flags { get; set; }

    /// <summary>Device type.</summary>
    public short Type { get; set; }

    /// <summary>Voice limit.</summary>
    public short VoiceLimit { get; set; }

    /// <summary>Command mode.</summary>
    public byte SequenceMode { get; set; }
}
