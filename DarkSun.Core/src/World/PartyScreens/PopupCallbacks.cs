using DarkSun.Core.Frontend;
using System;

namespace DarkSun.Core.World.PartyScreens;

/// <summary>
/// The callbacks of the pop-up windows: the entry callback, which does nothing, and
/// the paint callback, which draws the window's frame through the party
/// presentation.
/// </summary>
public static class PopupCallbacks
{
    /// <summary>The interface bitmap the pop-up window's frame is drawn from.</summary>
    public const int PopupFrameBitmap = 13;

    /// <summary>
    /// The pop-up window's entry callback; it does nothing.
    /// </summary>
    /// <returns>The window event.</returns>
    public static int RestoreScreen() => WindowResult.Continue;

    /// <summary>
    /// The popup window's paint callback: its frame.
    /// </summary>
    /// <param name="presentation">The party presentation.</param>
    /// <param name="windowLeft">The window's left.</param>
    /// <param name="windowTop">The window's top.</param>
    /// <returns>The window event.</returns>
    public static int DrawBackdrop(IPartyPresentation presentation, int windowLeft,
                                   int windowTop)
    {
        // The presentation must be given. The window's own corner is the frame's position.
        ArgumentNullException.ThrowIfNull(presentation);

        // The frame bitmap is drawn at the window's top-left, so it follows wherever the window
        // opens.
        presentation.DrawInterfaceBitmap(PopupFrameBitmap, windowLeft, windowTop, 0);
        return WindowResult.Continue;
    }
}
