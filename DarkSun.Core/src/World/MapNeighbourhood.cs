namespace DarkSun.Core.World;

/// <summary>
/// The cell bytes that follow the 128×98 map grid, which a line leaving the
/// grid reads: offset 12,544 is the first byte held here. Offsets past the
/// bytes held read as open cells.
/// </summary>
public sealed class MapNeighbourhood(byte[] bytes)
{
    private const int MapWidth = 128, MapCells = 12_544;

    /// <summary>The byte of a cell off the grid; negative coordinates wrap to 16 bits as in the grid walk.</summary>
    public byte Read(int x, int y)
    {
        int offset = (ushort)(y * MapWidth + x) - MapCells;
        return (uint)offset < (uint)bytes.Length ? bytes[offset] : (byte)0;
    }
}
