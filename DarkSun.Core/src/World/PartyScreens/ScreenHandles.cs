using DarkSun.Core.Frontend;

namespace DarkSun.Core.World.PartyScreens;

/// <summary>The per-screen window handles.</summary>
/// <param name="Message">The window's message handler.</param>
/// <param name="AfterControls">The window callback that draws the screen's body.</param>
/// <param name="BeforeControls">The window callback that puts the background back.</param>
/// <param name="ListButton">The list button's control data.</param>
public sealed record ScreenHandles(
    Func<GuiMessage, int> Message,
    Func<GuiOpenWindow, int> AfterControls,
    Func<GuiOpenWindow, int> BeforeControls,
    uint ListButton);
