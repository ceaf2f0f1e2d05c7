namespace DarkSun.Core.World;

/// <summary>
/// The distance routine's working values: the absolute deltas, their signs
/// and the source tile.
/// </summary>
public sealed class DistanceWork
{
    /// <summary>
    /// The deltas are kept as magnitudes, and their direction lives in SignX and SignY.
    /// </summary>
    public ushort AbsDx { get; set; }

    public ushort AbsDy { get; set; }

    public short SignX { get; set; }

    public short SignY { get; set; }

    public short SourceX { get; set; }

    public short SourceY { get; set; }
}
