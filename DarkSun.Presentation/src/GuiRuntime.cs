namespace DarkSun.Presentation;

/// <summary>
/// One control of a window's layout: the tag it is referred to by, its
/// id and its position.
/// </summary>
public sealed record GuiControl(string Tag, int Id, int X, int Y);

/// <summary>
/// A window of the layout: its id, size and controls.
/// </summary>
public sealed record GuiWindow(int Id, int Width, int Height, IReadOnlyList<GuiControl> Controls);
