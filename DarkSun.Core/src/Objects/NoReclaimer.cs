namespace DarkSun.Core.Objects;

/// <summary>The reclaimer that frees nothing.</summary>
public sealed class NoReclaimer : IReclaimer
{
    /// <summary>The shared instance.</summary>
    public static NoReclaimer Instance { get; } = new();

    /// <summary>Nothing on the map is ever cleared.</summary>
    public void DropObjects(int level, int kind)
    {
    }

    /// <summary>Nothing is cleared here either.</summary>
    public void DropVisible(int placementClass, int anyDistance, int removeAtOnce)
    {
    }
}
