using DarkSun.Core.Frontend;

namespace DarkSun.Presentation.Gui.Interface;

/// <summary>
/// The interface windows a party screen can close. The class and picker windows are released silently; the spell and effect
/// windows run their close hooks after closing.
/// </summary>
/// <param name="Class">The class window.</param>
/// <param name="Picker">The picker window.</param>
/// <param name="Spell">The spell window.</param>
/// <param name="Effect">The effect window.</param>
/// <param name="SpellClosed">Runs after the spell window is closed.</param>
/// <param name="EffectClosed">Runs after the effect window is closed.</param>
public sealed record GuiInterfaceWindows(
    Func<GuiOpenWindow?> Class,
    Func<GuiOpenWindow?> Picker,
    Func<GuiOpenWindow?> Spell,
    Func<GuiOpenWindow?> Effect,
    Action? SpellClosed = null,
    Action? EffectClosed = null);
