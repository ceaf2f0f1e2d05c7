using DarkSun.Core.World;
using DarkSun.Presentation.Gui;
using DarkSun.Presentation.Gui.Interface;

namespace DarkSun.Host.Sdl;

/// <summary>
/// The request host once a scene is standing: the cursor goes to the GUI
/// stack's cursor images and view animation to the world presentation; all
/// else is answered by the null host.
/// </summary>
internal sealed class SdlRequestDevices(GuiInterface ui, WorldPresentation presentation,
    GuiStack stack) : IRequestHost
{
    /// <summary>
    /// One shared null host answers every request this host does not take over.
    /// </summary>
    private static NullRequestHost Null => NullRequestHost.Instance;

    /// <summary>
    /// Passed to WaitAnimation on every AnimateView.
    /// </summary>
    private const int AnimationPasses = 2;

    public bool CursorOverrideActive() => Null.CursorOverrideActive();
    public int CursorOverrideResource() => Null.CursorOverrideResource();
    public void ReleaseOverlayBuffer() => Null.ReleaseOverlayBuffer();
    /// <summary>
    /// The service flag becomes 1 or 0 as the selector's second argument.
    /// </summary>
    public void SetCursor(int resource, bool service) =>
        stack.CursorImages.Select(resource, service ? 1 : 0);

    public short LoadAnimation(int resource) => Null.LoadAnimation(resource);
    public ushort AnimationSelector(int slot, int entry) => Null.AnimationSelector(slot, entry);
    public int ResolveItemTemplate(int actor) => Null.ResolveItemTemplate(actor);
    public int CreateView(int template, int x, int y) => Null.CreateView(template, x, y);

    public void RedrawView() => Null.RedrawView();

    public void AnimateView(int actor)
    {
        // The display stays held after the wait returns; only ReleaseView lets it go, so the two
        // calls must pair.
        ui.HoldDisplay();
        presentation.WaitAnimation(actor, AnimationPasses);
    }
    public void ReleaseView() => ui.ReleaseDisplay();

    public int CreateReplacement(int template, int x, int y, int z, int visibleClass, int flags) =>
        Null.CreateReplacement(template, x, y, z, visibleClass, flags);
}
