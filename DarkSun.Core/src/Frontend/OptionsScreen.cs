namespace DarkSun.Core.Frontend;

using System;
using DarkSun.Core.World.Inventory;

/// <summary>The surface the options dialogue drives its windows and effects through.</summary>
public interface IOptionsScreen
{
    void CloseWindow(DarkSun.Core.World.Inventory.IWindowCanvas window);
    void PlayEffect(byte sound);
    /// <summary>
    /// Does nothing by default, so NullOptionsScreen keeps no redraw callback.
    /// </summary>
    void SetRedrawCallback(DarkSun.Core.World.Inventory.IWindowCanvas window,
        Func<DarkSun.Core.World.Inventory.IWindowCanvas, int> callback) { }
}

/// <summary>The headless screen: closing and playing do nothing.</summary>
public sealed class NullOptionsScreen : IOptionsScreen
{
    /// <summary>
    /// Stateless; one shared instance serves every window.
    /// </summary>
    public static NullOptionsScreen Instance { get; } = new();
    public void CloseWindow(DarkSun.Core.World.Inventory.IWindowCanvas window) { }
    public void PlayEffect(byte sound) { }
}
