using DarkSun.Core.Frontend;

namespace DarkSun.Core.World.Inventory;

/// <summary>
/// Navigation, menu and message actions exposed by the inventory HUD.
/// </summary>
public sealed record HudActions(
    Action<short> Spells, Action<short> Effects, Action<short> Classes,
    Action<int> CreateCharacter, Action<int> EditCharacter,
    Action<int> AddFromRoster, Func<bool> RosterComplete, Action RemoveMember,
    Action OpenCommandBar, Action<int> Title, Action SaveGame, Action LoadGame,
    Action Options, Action Stop, Action ForceLevels, Action<short> Highlight,
    Func<long> FreeMemory, Func<(int Mouse, int Window)> Pointer,
    Func<GuiMessage, int> StatisticsMessage, Func<GuiMessage, int> SpellMessage,
    Func<GuiMessage, int> EffectMessage, Func<GuiMessage, int> InventoryMessage);
