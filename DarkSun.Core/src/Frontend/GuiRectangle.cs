namespace DarkSun.Core.Frontend;

/// <summary>A screen rectangle given by its edges.</summary>
public readonly record struct GuiRectangle(int Left, int Top, int Right, int Bottom);
