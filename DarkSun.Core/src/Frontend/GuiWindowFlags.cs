namespace DarkSun.Core.Frontend;

/// <summary>Bits of <see cref="GuiOpenWindow.Flags"/>.</summary>
public static class GuiWindowFlags
{
    /// <summary>The window is skipped in the hit test: clicks pass through it.</summary>
    public const ushort Transparent = 4;
}
