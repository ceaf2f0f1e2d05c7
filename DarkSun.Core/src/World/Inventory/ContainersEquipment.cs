namespace DarkSun.Core.World.Inventory;

/// <summary>Hand-grid region named relative to the selected creature.</summary>
public enum CellRegion
{
    /// <summary>
    /// None is 0, so a default CellRegion names no region.
    /// </summary>
    None = 0,
    Worn = 1, Pack = 2,
    Secondary = 3,
}

/// <summary>Creates an object from a template at a placement.</summary>
public delegate int CreateObject(int template, int handle, int x, int y, int z, int placementClass, int flags);

/// <summary>Instantiates a resource's records for a handle.</summary>
public delegate int InstantiateRecords(int handle, int resource, int priority);

/// <summary>Currency item ids.</summary>
public static class Currency
{
    /// <summary>
    /// First to Last covers 1384 through 1389, six ids; Loose at 1399 lies outside that span, so a
    /// First-to-Last check alone misses it.
    /// </summary>
    public const int First = 1384;
    public const int Last = 1389;
    public const int Loose = 1399;
}
