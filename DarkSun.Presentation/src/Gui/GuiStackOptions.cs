using DarkSun.Content.Gff;
using DarkSun.Core.Frontend;
using DarkSun.Core.World.Inventory;

namespace DarkSun.Presentation.Gui;

/// <summary>Host hooks for the GUI stack: window canvas, backdrop, modes, fading, inventory parts and object archives.</summary>
public sealed record GuiStackOptions(
    Func<GuiOpenWindow, IWindowCanvas>? Canvas = null,
    Func<int, IPieceBitmap>? LoadPieces = null,
    Action? DrawBackdrop = null,
    Func<int>? ModeButton = null,
    Func<short>? PartyMode = null,
    Action<int>? Fatal = null,
    Action? FlipPages = null,
    Func<uint>? Clock = null,
    IFadePalette? Dac = null,
    PartsData? Parts = null,
    IReadOnlyList<GffArchive>? Objects = null);
