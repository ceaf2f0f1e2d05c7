using DarkSun.Core.Audio;
using DarkSun.Core.Frontend;
using DarkSun.Core.World.PartyScreens;

namespace DarkSun.Core.World.Inventory;

/// <summary>
/// Optional sound, music and UI service wiring for an <see cref="InventoryHud"/>.
/// </summary>
public sealed record HudServices(
    ScreenOpenServices Screen, Func<GuiOpenWindow> Active,
    Func<int, int, string, int, string[], int> Menu,
    AudioSettings? Audio = null, MusicState? Music = null,
    SoundEngine? Sound = null, HudActions? Do = null);
