namespace DarkSun.Presentation;

/// <summary>
/// A control resource: its size, its icon and its printable label.
/// </summary>
public sealed record GuiControlDef(string Tag, int Id, int Width, int Height, int IconId, string Label);
