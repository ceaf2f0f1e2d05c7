namespace DarkSun.Core.Audio;

/// <summary>The kinds of sound a request can name.</summary>
public static class SoundKind
{
    /// <summary>
    /// Byte constants rather than an enum, so they compare with raw codes.
    /// </summary>
    public const byte Voice = 4;
    public const byte Sample = 5;
    public const byte SequenceVoice = 6;
    public const byte Sequence = 7;
}
