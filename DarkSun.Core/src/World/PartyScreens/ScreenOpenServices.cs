namespace DarkSun.Core.World.PartyScreens;

using DarkSun.Core.Frontend;
using DarkSun.Core.Scripting;
using DarkSun.Core.World.Inventory;

/// <summary>
/// Explicit services for party-screen window opening.  It wraps the live
/// GUI dispatcher and bitmap boundary without carrying global state.
/// </summary>
public sealed record ScreenOpenServices(GuiManager Gui, GuiManagerServices Services, GuiDispatcher Dispatcher, InputQueue Input, IGuiDisplay Display, Func<int, int, int, Func<GuiMessage, int>, GuiOpenWindow> OpenWindow, Func<GuiOpenWindow, IWindowCanvas> Canvas, Action<int> SetInputMode, Action<int, int> SelectCursor, Action DrawBackdrop, Func<int, IPieceBitmap> LoadPieces, Action EnableDisplay, Func<int> ModeButton, Func<short> PartyMode, Action<int>? Fatal = null);
