/*
 * Builds a world over a bare object store, a character roster whose saved-character file is a
 * stub, and a roster window on that roster. The arrow-key test then checks the page top and the
 * absolute character position. The stub's Open, Close, Select, DeleteChunk and WriteId do nothing
 * or succeed, so only ReadId and Load shape the list.
 */
using DarkSun.Core.Frontend;
using DarkSun.Core.Objects;
using DarkSun.Core.World;
using DarkSun.Core.World.Combat;

namespace DarkSun.Tests.CoreFrontend;

/// <summary>The saved characters' window over fifteen saved characters, none of them in the party.</summary>
public class RosterWindowTests
{
    private sealed class SavedCharacters(GameWorld world) : ISavedCharacterFile
    {
        public void Open() { }
        public void Close() { }
        // Resources 1 to 15 hold characters 101 to 115.
        public short? ReadId(int resource) => resource <= 15 ? (short)resource : null;
        public bool Load(int slot, int resource)
        {
            // Load writes 100 plus the resource into the slot's external id word, so resource 3
            // gives id 103.
            CombatRecords.SetWord(world.CombatRecords.Combatant(slot), CombatRecords.ExternalId, 100 + resource);
            return true;
        }
        public bool Select() => true;
        public void DeleteChunk(int resource) { }
        public void WriteId(int resource, short value) { }
    }

    private static (RosterWindow Window, CharacterRoster Roster) Listed()
    {
        // Each kind's record size; its pool below holds eight records of that size.
        int[] strides = [21, 58, 18, 71, 20];
        var objects = new ObjectStore(new ObjectLayout(new short[5 * ObjectLayout.FieldCount], new byte[ObjectLayout.FieldCount], strides),
            new byte[600 * 3], [.. strides.Select(s => new byte[s * 8])]);
        var world = new GameWorld(objects, new ActorTable(new byte[ActorTable.Capacity * 32]), new WorldRegisters(), null);
        var roster = new CharacterRoster(world, null, new SavedCharacters(world));
        var window = new RosterWindow(world, roster, NullRosterScreen.Instance, null!);
        roster.Build(20);
        roster.SelectFirstOutsideParty();
        return (window, roster);
    }

    [Fact]
    public void TheArrowsCrossThePageToTheNextAndPreviousCharacter()
    {
        var (window, roster) = Listed();
        // Absolute character index: page top plus selected row, so top 5 and row 5 give 10.
        int At() => roster.Top + roster.Selected;

        for (var press = 0; press < 10; press++) window.Handle(GuiMessage.KeyPressed(BiosKey.Down));
        // Down from the last row shows the page that ends at the last character, on character 10.
        Assert.Equal((5, 10), (roster.Top, At()));

        for (var press = 0; press < 6; press++) window.Handle(GuiMessage.KeyPressed(BiosKey.Up));
        Assert.Equal((0, 4), (roster.Top, At()));
    }
}
