/*
 * Wraps a region's fixed-size cell array, reading walls and flags and setting or clearing flags in
 * place. The static flag helpers check bounds, so callers can probe past the grid's edges.
 */
using System;

using DarkSun.Core.Scripting;

namespace DarkSun.Core.World;

/// <summary>
/// The movement grid of a region: 128 by 98 one-byte cells, each one 16 by 16 pixels of the scene. The low five bits are
/// the region's wall number; the upper bits are flags.
/// </summary>
public sealed class RegionGrid
{
    public RegionGrid(byte[] cells)
    {
        ArgumentNullException.ThrowIfNull(cells);
        // Only the exact size of 12,544 bytes is accepted; the array itself is kept, not copied.
        if (cells.Length != Cells)
        {
            throw new ArgumentException($"A region grid has {Cells} cells.", nameof(cells));
        }
        _cells = cells;
    }

    public ReadOnlySpan<byte> Bytes => _cells;
    /// <summary>
    /// Cells are stored row by row, so (3, 2) is byte 2 * 128 + 3 = 259. There is no bounds check
    /// beyond the array's own.
    /// </summary>
    public byte this[int x, int y] => _cells[(y * Width) + x];

    public int Wall(int x, int y) => this[x, y] & WallMask;

    public static int GetFlag40(RegionGrid grid, int x, int y)
    {
        // Outside the grid, or with no grid, this flag reads as 1, unlike the other two getters,
        // which read 0.
        return Inside(grid, x, y) ? grid[x, y] & 0x40 : 1;
    }

    public static int GetFlag80(RegionGrid grid, int x, int y)
    {
        return Inside(grid, x, y) ? grid[x, y] & 0x80 : 0;
    }

    public static int GetFlag20(RegionGrid grid, int x, int y)
    {
        return Inside(grid, x, y) ? grid[x, y] & 0x20 : 0;
    }

    public static void SetFlag(RegionGrid grid, int x, int y, byte flag)
    {
        // Out-of-range cells and a null grid are skipped without error, here and in ClearFlag.
        if (Inside(grid, x, y))
        {
            grid._cells[(y * Width) + x] |= flag;
        }
    }

    public static void ClearFlag(RegionGrid grid, int x, int y, byte flag)
    {
        if (Inside(grid, x, y))
        {
            grid._cells[(y * Width) + x] &= (byte)~flag;
        }
    }

    private static bool Inside(RegionGrid grid, int x, int y)
        => grid is not null && (uint)x < Width && (uint)y < Height;

    private readonly byte[] _cells;
    public const int Width = 128, Height = 98, Cells = Width * Height;
    public const int TileShift = 4, TileSize = 16;
    public const byte WallMask = 0x1F, Occupied = 0x20, Blocked = 0x40, BlocksSight = 0x80;
    public const byte Flag20 = 0x20, Flag40 = 0x40, Flag80 = 0x80;
}
