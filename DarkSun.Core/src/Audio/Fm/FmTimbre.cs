namespace DarkSun.Core.Audio.Fm;

/// <summary>The two OPL operators that make one voice of the FM chip, five registers each, with the note
/// transpose and the channel's feedback and connection byte. Modulator left of carrier, as the chip keeps
/// them.</summary>
public sealed record FmTimbre(int Transpose, byte[] Modulator, byte Feedback, byte[] Carrier);
