namespace DarkSun.Presentation.Gui;

/// <summary>The mirror flags a bitmap blit takes (GuiSurfaceDrawing's bits 0x01 and 0x02); Source draws
/// the bitmap as stored.</summary>
public static class DrawMode
{
    public const int Source = 0;
}
