using DarkSun.Core.Characters;
using DarkSun.Core.World;
using DarkSun.Core.World.Combat;
using DarkSun.Core.World.Inventory;

namespace DarkSun.Core.Frontend;

/// <summary>
/// Brings the selected saved character into the party (<c>ADD_PARTY.C</c> <c>add_selected_to_party</c>, 0x473cd): read the saved
/// file into the selected party slot, note the name on the roster, show the row, place the combat figure in the stage, close.
/// </summary>
public sealed class RosterMemberAdd
{
    private readonly GameWorld _world;
    private readonly CharacterRoster _roster;
    private readonly IRosterScreen _screen;
    private readonly ISavedCharacterFile _file;
    private readonly SlotSpellChunks _spells;
    public MemberPlacement Placement { get; }

    public RosterMemberAdd(GameWorld world, CharacterRoster roster, IRosterScreen screen, ISavedCharacterFile file, SlotSpellChunks spells)
    {
        _world = world;
        _roster = roster;
        _screen = screen;
        _file = file;
        _spells = spells;
        // One placement object backs both PartyPlace and Create below, so a test override set here
        // is the one Place uses.
        Placement = new MemberPlacement(_world);
    }

    /// <summary>Where an arriving member stands when the player has led nothing (<c>jump(x, y)</c>, <c>ADD_PARTY.C</c>:175-181; (488, 152)).</summary>
    public Func<(int X, int Y)> PartyPlace { get => Placement.PartyPlace; set => Placement.PartyPlace = value; }

    /// <summary>Creates the figure (<c>ADD_PARTY.C</c>:185), overridable in tests. Default delegates to <see cref="MemberPlacement.Create"/>.</summary>
    public CreateObject Create { get => Placement.Create; set => Placement.Create = value; }

    /// <summary>
    /// Brings the <see cref="CharacterRoster.Selected"/> saved character into the party - <c>add_selected_to_party</c>
    /// (<c>ADD_PARTY.C</c>:60-219): the selected actor's slot, the save file, the roster row, and the new figure's place in the combat
    /// order and the walk.
    /// </summary>
    /// <remarks>
    /// The file is explicitly opened and closed here around <see cref="ISavedCharacterFile.Load"/>; the slot's spells are loaded
    /// only when the character itself was.
    /// </remarks>
    public void Add()
    {
        // This is the slot RosterWindow.Open stored; the character being read in fills it.
        short slot = _world.Inventory.State.SelectedActor;
        // Selected is not checked here. RosterWindow.Add returns before calling in when Selected
        // is -1.
        var entry = _roster.Entry(_roster.Selected);
        _file.Open();
        _screen.SetNameField(entry.Name);
        // A failed load skips only the spells. The row is still shown and the figure still placed.
        if (_file.Load(slot, entry.Resource))
        {
            _spells.Load(slot, entry.Resource);
        }
        _roster.ShowRow(_roster.Selected);
        // Placement reads the slot's combat record (the template word and the saved status), so it
        // has to run after the load. The file stays open until placement is done.
        Placement.Place(slot);
        _file.Close();
    }
}
