/*
 * Host hooks for character creation. The defaults report no saved character and no name text,
 * ignore every power, equipment and placement request, and decline to open the spells or effects
 * screens.
 */
namespace DarkSun.Core.Frontend;

public interface ICreationServices
{
    int? SavedCharacterId(int chunk) => null;
    string? NameText(int id) => null;
    void ForgetPower(int slot, int power) { }
    void LearnPower(int slot, int power) { }
    void SetUpSpellLists(
        int slot, int preserverLevel, int priestClass, bool arcane, bool divine) { }
    void GiveStartingEquipment(int slot) { }
    void ExportCharacter(int slot) { }
    void PlaceMember(int slot) { }
    bool OpenSpells(int slot) => false;
    bool OpenEffects(int slot) => false;
    void ClearActionTable(int slot) { }
}

// Defaults change no host state and request no neighboring screen.
public sealed class DefaultCreationServices : ICreationServices
{
    /// <summary>
    /// Adds no members, so every call falls through to the interface defaults.
    /// </summary>
    public static DefaultCreationServices Instance { get; } = new();
}
