namespace DarkSun.Presentation.Gui;

/// <summary>
/// Behaviour a presentation frontend supplies to <c>GuiTextWindow</c>: covering
/// the world behind the window, and the release-time present. Kept as an
/// interface so the frontend hosting the service implements it rather than
/// inheriting from a presentation-layer class.
/// </summary>
public interface IGuiTextWindowHost
{
    /// <summary>Covers the screen rectangles the window emptied.</summary>
    void RedrawBehind();

    /// <summary>
    /// The release-time refresh: <c>gui_exit_char_mode</c> shows the window over
    /// the framebuffer and presents it (<c>sub_5B45</c> through
    /// <c>sub_343242a</c>).
    /// </summary>
    void Refresh();
}
