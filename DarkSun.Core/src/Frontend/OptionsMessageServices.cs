namespace DarkSun.Core.Frontend;

using System;
using DarkSun.Core.World.Inventory;

/// <summary>The options dialogue's effect services, one per behaviour of its startup-menu frontend.</summary>
public sealed record OptionsMessageServices(
    IHudCallbacks Hud,
    Action RefreshDisplay,
    Action OpenCommandBar,
    Action Present,
    Action Flush,
    Action<int, int> PlayTrack);
