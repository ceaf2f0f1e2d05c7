using DarkSun.Content.Gff;

namespace DarkSun.Content.World;

/// <summary>Wall index 0 is no wall; index n+1 is the region's wall n.</summary>
public static class Walls
{
    public static readonly GffTag WallType = GffTag.Parse("WALL");

    /// <summary>
    /// Region 3 with wall index 5 gives id 304; index 0 gives null.
    /// </summary>
    public static int? WallId(int region, int wallIndex) =>
        wallIndex == 0 ? null : region * 100 + wallIndex - 1;
}
