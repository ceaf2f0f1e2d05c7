namespace DarkSun.Core.World.Regions;

/// <summary>Saves and restores the world's region banks.</summary>
public interface IRegionBanks
{
    /// <summary>
    /// Both report success as a bool rather than throwing, so callers check the result.
    /// </summary>
    bool Serialize(GameWorld world, int bank);
    bool Restore(GameWorld world, int bank);
}

/// <summary>Palette colour cycling.</summary>
public interface IColourCycleService
{
    /// <summary>
    /// first and count are bytes, each from 0 to 255.
    /// </summary>
    void Start(int slot, byte first, byte count, ushort rate);
    void Stop(int slot);
}
