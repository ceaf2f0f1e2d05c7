namespace DarkSun.Core.World;

using System;

/// <summary>
/// The concrete request host: asset <em>loading</em> replaces the
/// absent device host; without a device host the remaining links stay
/// defaults. Sound and cursor draw are headless devices.
/// </summary>
public sealed class WorldRequestHost(GameWorld world, IRequestHost? devices = null) : IRequestHost
{
    private readonly GameWorld _world = world ?? throw new ArgumentNullException(nameof(world));
    /// <summary>
    /// Without a device host, every device link falls through to NullRequestHost.
    /// </summary>
    private readonly IRequestHost _devices = devices ?? NullRequestHost.Instance;

    /// <summary>
    /// Cursor override comes from the world's held item, never from the device host.
    /// </summary>
    public bool CursorOverrideActive() => _world.ItemTrade.HasHeldItem;
    public int CursorOverrideResource() => _world.Containers.HeldIcon();
    public void ReleaseOverlayBuffer() => _devices.ReleaseOverlayBuffer();
    public void SetCursor(int resource, bool service) => _devices.SetCursor(resource, service);

    /// <summary>
    /// With an animation cache the resource goes to it as 16 bits with a 0x8000 flag word; without
    /// one, to the devices.
    /// </summary>
    public short LoadAnimation(int resource) =>
        _world.Engine.Animations.Cache is { } cache
            ? cache.Acquire(unchecked((ushort)resource), unchecked((short)0x8000))
            : _devices.LoadAnimation(resource);

    /// <summary>
    /// Only slots 0-63 use the cache; the unsigned cast also sends negative slots to the devices.
    /// </summary>
    public ushort AnimationSelector(int slot, int entry) =>
        _world.Engine.Animations.Cache is { } cache && unchecked((uint)slot) < 64
            ? cache.Selector(slot, entry)
            : _devices.AnimationSelector(slot, entry);

    public int ResolveItemTemplate(int actor) => _world.ItemTrade.ResolveItemTemplate(actor);

    // The display arena and the draw of the active view stay devices.
    public int CreateView(int template, int x, int y) =>
        _devices.CreateView(template, x, y);
    public void RedrawView() => _devices.RedrawView();
    public void AnimateView(int actor) => _devices.AnimateView(actor);
    public void ReleaseView() => _devices.ReleaseView();

    /// <summary>The template's plane-1 back-reference survives on the
    /// record (the TemplateCatalog ref contract); the renderer-facing
    /// placement stays on the visual-table owner.</summary>
    public int CreateReplacement(int template, int x, int y, int z,
        int visibleClass, int flags) =>
        _devices.CreateReplacement(template, x, y, z, visibleClass, flags);
}
