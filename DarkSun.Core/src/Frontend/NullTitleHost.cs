namespace DarkSun.Core.Frontend;

/// <summary>
/// A title-screen host that draws nothing.
/// </summary>
/// <remarks>
/// Opening it reports the four title buttons, ids 2048 to 2051, so the screen can
/// be used without a platform shell.
/// </remarks>
public sealed class NullTitleHost : ITitleHost
{
    public static NullTitleHost Instance { get; } = new();

    /// <summary>
    /// Every call builds new 1x1 buttons at the origin, so Flash always finds the four ids.
    /// </summary>
    public GuiControls OpenWindow(bool fresh)
        => new(Enumerable.Range(2048, 4).Select(static id => new GuiControlRecord("BUTN", id, 0, 0, 1, 1)));

    public void CloseWindow(bool toWorld) { }

    public void Present() { }

    public void Refresh() { }
}
