namespace DarkSun.Core.Text;

/// <summary>
/// What the original routes through one gap of the caller's buffer (Game.C:17210-17336): a start
/// value, a raw length, and the bytes a segment read from or wants to put into that region.
/// </summary>
public sealed class GapTransfer(ushort start, ushort length, byte[] data)
{
    /// <summary>The position the caller set before the read.</summary>
    public ushort Start { get; set; } = start;

    /// <summary>The requested length.</summary>
    public ushort Length { get; set; } = length;

    /// <summary>
    /// The reference is fixed but the bytes are not, so a segment can fill or read the caller's
    /// array in place.
    /// </summary>
    public byte[] Data { get; } = data;
}
