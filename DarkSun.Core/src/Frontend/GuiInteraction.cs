/*
 * Holds pointer and menu interaction state: the current hover target, window and index, a press
 * snapshot of the window, target, tag, index and button, and flag bits. Hover packages Target,
 * Index and HoverFlag into one GuiMenuHover value.
 */
namespace DarkSun.Core.Frontend;

public sealed class GuiInteraction
{
    public const ushort ChainRedrawFlag = 1024;
    public const ushort PopupClosingFlag = 32768;

    public object? Target { get; set; }
    public string? TargetTag { get; set; }
    public GuiOpenWindow? HitWindow { get; set; }
    public ushort Flags { get; set; }
    public short MenuOpen { get; set; }
    public GuiMenu? OpenRoot { get; set; }
    /// <summary>
    /// Index fields start at -1 until assigned.
    /// </summary>
    public short Index { get; set; } = -1;
    public int HoverFlag { get; set; }
    public short DisplayLocked { get; set; }
    public GuiOpenWindow? PressWindow { get; set; }
    public object? PressTarget { get; set; }
    public string? PressTag { get; set; }
    public short PressIndex { get; set; } = -1;
    public object? PressedButton { get; set; }
    public short PressedButtonIndex { get; set; } = -1;
    public short ButtonToggleResult { get; set; }

    public GuiMenuHover Hover => new(Target, Index, HoverFlag);
}
