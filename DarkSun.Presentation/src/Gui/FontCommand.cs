namespace DarkSun.Presentation.Gui;

/// <summary>The font colours a <c>%C</c> pair names as its source: SystemFont is colour 0, the
/// background of the interface font's glyphs, as in IWindowCanvas.DrawText's <c>0,255,254,fg,20,bg</c>.</summary>
public enum FontCommand
{
    SystemFont = 0,
}
