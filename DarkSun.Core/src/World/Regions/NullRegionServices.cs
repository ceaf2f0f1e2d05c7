/*
 * Do-nothing implementations of the region banks, region host and region source ports. Each is a
 * single shared Instance, for a world with no renderer or archive.
 */
namespace DarkSun.Core.World.Regions;

/// <summary>The ports for a world without a renderer or an archive (449:0538, every host call).</summary>
public sealed class NullRegionBanks : IRegionBanks
{
    public static NullRegionBanks Instance { get; } = new();
    /// <summary>
    /// Serialize reports success but stores nothing, so a later Restore of any bank still reports
    /// failure.
    /// </summary>
    public bool Serialize(GameWorld world, int bank) => true;
    public bool Restore(GameWorld world, int bank) => false;
}

public sealed class NullRegionHost : IRegionHost
{
    public static NullRegionHost Instance { get; } = new();
    public void SuspendScene(int region) { }
    public void RebuildScene(int region, bool fresh) { }
    public void Waiting() { }
    public void GuestLeaves(int selected) { }
    public void Message(string text) { }
}

public sealed class NoRegionSource : IRegionSource
{
    public static NoRegionSource Instance { get; } = new();
    /// <summary>
    /// With no source, every region has neither a grid nor placement bytes.
    /// </summary>
    public RegionGrid? Grid(int region) => null;
    public byte[]? Placements(int region) => null;
}
