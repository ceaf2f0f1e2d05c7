/*
 * Records which menu and item the pointer hovers, plus a flag.
 */
namespace DarkSun.Core.Frontend;

public readonly record struct GuiMenuHover(object? Target, int Index, int Flag);
