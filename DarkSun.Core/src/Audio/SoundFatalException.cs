namespace DarkSun.Core.Audio;

/// <summary>
/// Terminal sound-device failure.
/// </summary>
public sealed class SoundFatalException : Exception {
    /// <summary>Device return code.</summary>
    public int Code { get; }

    /// <summary>Creates the exception.</summary>
    public SoundFatalException(int code, string message) : base(message) {
        // Keeps the device's return code apart from the message text.
        Code = code;
    }
}
