using DarkSun.Core.Frontend;
using DarkSun.Core.World.Inventory;

namespace DarkSun.Core.World.PartyScreens;

/// <summary>
/// The drawing the party screens do, and the <see cref="NullPartyPresentation"/> that
/// draws nothing.
/// </summary>
public interface IPartyPresentation
{
    /// <summary>Draws an interface bitmap.</summary>
    void DrawInterfaceBitmap(int number, int x, int y, int mode) { }

    /// <summary>Draws a slot frame.</summary>
    void DrawSlotFrame(int x, int y, int frame) { }

    /// <summary>Draws an icon.</summary>
    void DrawIcon(int icon, int x, int y) { }

    /// <summary>Draws a bitmap's frame onto the screen.</summary>
    void DrawBitmap(object? bitmap, int x, int y, int frame, bool present) { }

    /// <summary>Closes the command bar.</summary>
    void CloseCommandBar() { }

    /// <summary>Loads a game icon.</summary>
    IPieceBitmap? LoadIcon(int icon) => null;

    /// <summary>Loads a bitmap.</summary>
    IPieceBitmap? LoadBitmap(int id) => null;

    /// <summary>
    /// Draws a bitmap clipped to a rectangle; <c>false</c> means it could not be drawn.
    /// </summary>
    bool DrawBitmapClipped(IPieceBitmap bitmap, int x, int y,
        int clipLeft, int clipTop, int clipRight, int clipBottom) => true;

    /// <summary>Closes the class window.</summary>
    void CloseClassWindow() { }

    /// <summary>Closes the picker window.</summary>
    void ClosePickerWindow() { }

    /// <summary>Closes the spell window.</summary>
    void CloseSpellWindow() { }

    /// <summary>Closes the effect window.</summary>
    void CloseEffectWindow() { }

    /// <summary>Waits <paramref name="ticks"/> ticks.</summary>
    void Delay(int ticks) { }

    /// <summary>Draws the text window's portrait.</summary>
    void DrawTextWindowPortrait() { }
}

/// <summary>
/// The presentation with everything true and nothing drawn.
/// </summary>
public sealed class NullPartyPresentation : IPartyPresentation
{
    /// <summary>Shared instance - stateless.</summary>
    public static NullPartyPresentation Instance { get; } = new();
}
