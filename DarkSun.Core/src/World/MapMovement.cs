namespace DarkSun.Core.World;

public static class OrderKind
{
    /// <summary>
    /// Values are sparse (0, 1, 10, 11, 13, 15, 17, 18, 19), so they do not index a dense table.
    /// </summary>
    public const short None = 0, Flee = 1, Fetch = 10, Follow = 11,
        Go = 13, Coordinate = 15, Wait = 17, Hunt = 18, WalkUpTo = 19;
}
