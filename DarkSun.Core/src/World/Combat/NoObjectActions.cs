namespace DarkSun.Core.World.Combat;

/// <summary>An object-action host that does nothing, for callers without a playable world.</summary>
public sealed class NoObjectActions : IObjectActions
{
    /// <summary>Gets the shared instance.</summary>
    public static NoObjectActions Instance { get; } = new();

    /// <inheritdoc />
    public bool Examine(int actor, int target, int screenX, int screenY)
    {
        // False reports that nothing was handled.
        return false;
    }

    /// <inheritdoc />
    public bool ActAt(int actor, int screenX, int screenY, int pixelX, int pixelY)
    {
        // False reports that nothing was handled at this point.
        return false;
    }

    /// <inheritdoc />
    public bool UseWithPending => false;
}
