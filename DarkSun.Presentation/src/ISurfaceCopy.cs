namespace DarkSun.Presentation;

/// <summary>
/// One platform bitmap surface-to-surface copy. The caller supplies the retained
/// surface identities; each host converts its own surface resources across that
/// boundary, because a <c>HotSpotIndex</c> keys by slot while the rendering
/// runtimes key owned canvases.
/// </summary>
public interface ISurfaceCopy
{
    /// <summary>
    /// Both arguments are retained surface identities; each host maps them to its own surface
    /// resource.
    /// </summary>
    void Copy(short source, short destination);
}
