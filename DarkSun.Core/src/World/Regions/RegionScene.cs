namespace DarkSun.Core.World.Regions;

/// <summary>The source of a region's grid and placements.</summary>
public interface IRegionSource
{
    RegionGrid Grid(int region);

    /// <summary>The region's placement section, raw.</summary>
    byte[] Placements(int region);
}

/// <summary>The host a region scene runs in.</summary>
public interface IRegionHost
{
    void SuspendScene(int region);
    void RebuildScene(int region, bool fresh);
    void Waiting();
    void GuestLeaves(int selected);
    void Message(string text);
}

/// <summary>The automap view.</summary>
public interface IAutomapHost
{
    /// <summary>
    /// Markers arrive through a read-only view.
    /// </summary>
    void Show(int region, System.Collections.Generic.IReadOnlyList<AutomapMarker> markers);
    void Hide();
    (int, int) MousePosition();
}
