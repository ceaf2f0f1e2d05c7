using System.Buffers.Binary;
using DarkSun.Core.Frontend;
using DarkSun.Core.Scripting;

namespace DarkSun.Persistence;

/// <summary>The save a new game starts from: an empty world in the starting region.</summary>
public static class NewGameBank
{
    /// <summary>
    /// Bank 0 with the blocks a world cannot be read without, all empty: every actor slot and
    /// order slot free (0xFF), no objects, nothing discovered, every script variable clear, and
    /// the region set to the start region. Every other block keeps its default.
    /// </summary>
    public static SaveBank Create()
    {
        var blocks = new Dictionary<int, byte[]>();
        foreach (int number in new[] { SavedObjects.Catalog, SavedObjects.Combatants,
                     SavedObjects.Characters, SavedObjects.Items, SavedWorld.MapFlags })
            blocks[number] = new byte[SaveBlocks.Get(number).Capacity];
        foreach (int number in new[] { SavedWorld.Actors, SavedWorld.Orders })
            blocks[number] = Enumerable.Repeat((byte)0xFF, SaveBlocks.Get(number).Capacity).ToArray();
        foreach (var (number, bytes) in SavedScriptVariables.Write(new ScriptVariables()))
            blocks[number] = bytes;
        blocks[SavedWorld.Region] = new byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(blocks[SavedWorld.Region], NewGame.StartRegion);
        return new SaveBank(0, blocks);
    }

    /// <summary>The working save of a new game: bank 0 alone, no caption.</summary>
    public static SaveGame WorkingSave() =>
        new(new Dictionary<int, SaveBank> { [0] = Create() }, null, [], [SaveGame.SaveType], 0, 1);
}
