using System.Buffers.Binary;
using DarkSun.Content.Gff;
using DarkSun.Persistence;

namespace DarkSun.Tests;

/// <summary>The saved characters' roster: the first-start character file and a party member whose
/// accepted edit saves it there.</summary>
public sealed partial class TestGame
{
    /// <summary>The saved-character id <see cref="ReadyToSaveTheMember"/> gives the party member.</summary>
    public const short SavedId = 7;

    /// <summary>The creation window's Done button (control 2000 of window 3011 at 0, 0).</summary>
    public const int DoneX = 10, DoneY = 10;

    /// <summary>
    /// Adds the first-start character file CHARSAVE.GFF with one free resource (id chunk 1 holding
    /// 0), the creation window with its Done button, and gives the party member the saved-character
    /// id <see cref="SavedId"/> (combatant word 6), which no member's character id (word 16) matches:
    /// an accepted edit writes the member to the saves folder's roster as a character outside the party.
    /// The object layout gains the combatant's character reference (field 1, word 4, a traversal edge),
    /// so the saved graph carries the character the roster's load requires.
    /// </summary>
    public void ReadyToSaveTheMember()
    {
        EditLayout(layout =>
        {
            BinaryPrimitives.WriteInt16LittleEndian(layout.AsSpan(2 * (99 + 1)), 4);
            layout[990 + 1] = 4;
            BinaryPrimitives.WriteInt16LittleEndian(layout.AsSpan(1099 + 2 * 17), 1);
        });
        File.WriteAllBytes(Path.Combine(Folder, "CHARSAVE.GFF"),
            new GffBuilder().Add(GffTag.Parse("CACT"), 1, [0, 0]).Build().ToBytes());
        AddWindow(3011, 320, 200, ("BUTN", 2000, DoneX, DoneY, 20, 10));
        EditSave(blocks => BinaryPrimitives.WriteInt16LittleEndian(blocks[SavedObjects.Combatants].AsSpan(6), SavedId));
    }
}
