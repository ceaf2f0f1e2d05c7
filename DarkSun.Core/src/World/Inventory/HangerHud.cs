namespace DarkSun.Core.World.Inventory;

/// <summary>The window callbacks of the main hud, the portrait and the strip.</summary>
public interface IHudCallbacks
{
    /// <summary>
    /// Each callback receives its close action per call, so a handler can close its own window.
    /// </summary>
    int Main(DarkSun.Core.Frontend.GuiMessage message, System.Action close);
    int Portrait(DarkSun.Core.Frontend.GuiMessage message, System.Action close);
    int Strip(DarkSun.Core.Frontend.GuiMessage message, System.Action close);
}

/// <summary>The surfaces a bar draws onto.</summary>
public interface IBarSurfaces
{
    /// <summary>
    /// The sub-surface is given by its four edges, not by a width and height.
    /// </summary>
    int CreateSubSurface(int parent, int left, int top, int right, int bottom);
    void DrawBitmap(int surface, int x, int y, IPieceBitmap bitmap, int frame);
    /// <summary>
    /// Takes back a surface id from CreateSubSurface; the caller holds it until then.
    /// </summary>
    void ReleaseSurface(int surface);
}

/// <summary>Handles a raw window message.</summary>
public delegate int WindowMessageHandler(System.ReadOnlySpan<short> message);
