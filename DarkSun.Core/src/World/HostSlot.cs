/*
 * Forwards every host request to whichever host Target currently holds, so the engine objects
 * built around one shared slot reach a host attached later without being rebuilt. Target starts as
 * the null host, and swapping it changes what every holder reaches at once.
 */
namespace DarkSun.Core.World;

/// <summary>
/// The proxy the engine objects hold for the host, whose target can be swapped
/// when a host attaches.
/// </summary>
internal sealed class HostSlot : IRequestHost
{
    /// <summary>
    /// No null check here; EngineServices.Host substitutes the null host before assigning.
    /// </summary>
    public IRequestHost Target { get; set; } = NullRequestHost.Instance;

    /// <summary>
    /// Each member reads Target at call time, so a swap applies from the next call.
    /// </summary>
    public bool CursorOverrideActive() => Target.CursorOverrideActive();
    public int CursorOverrideResource() => Target.CursorOverrideResource();
    public void ReleaseOverlayBuffer() => Target.ReleaseOverlayBuffer();
    public void SetCursor(int resource, bool service) => Target.SetCursor(resource, service);
    public short LoadAnimation(int resource) => Target.LoadAnimation(resource);
    public ushort AnimationSelector(int slot, int entry) => Target.AnimationSelector(slot, entry);
    public int ResolveItemTemplate(int actor) => Target.ResolveItemTemplate(actor);
    public int CreateView(int template, int x, int y) => Target.CreateView(template, x, y);
    public void RedrawView() => Target.RedrawView();
    public void AnimateView(int actor) => Target.AnimateView(actor);
    public void ReleaseView() => Target.ReleaseView();

    public int CreateReplacement(int template, int x, int y, int z,
        int visibleClass, int flags)
        => Target.CreateReplacement(template, x, y, z, visibleClass, flags);
}
