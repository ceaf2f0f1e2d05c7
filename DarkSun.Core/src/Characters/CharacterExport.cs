/*
 * Saves one party slot's character into the saved-character file. It takes the id stored at byte 6
 * of the slot's combatant record, looks for a resource entry in 1..19 holding that id or else an
 * empty entry, and rewrites that entry's id. It then writes the character chunk under that entry's
 * number and, only if that write succeeds, the slot's spell chunks under the same number. The file
 * is opened before the scan and closed afterwards.
 */
using System.Buffers.Binary;
using DarkSun.Core.Frontend;
using DarkSun.Core.World;
using DarkSun.Core.World.Regions;

namespace DarkSun.Core.Characters;

/// <summary>The save-game side of player's option 3: write the current character as a chunk.</summary>
public sealed class CharacterExport(
    GameWorld world, ISavedCharacterFile file, ICharacterChunks chunks, SlotSpellChunks spells)
{
    /// <summary>'CHAR'.</summary>
    public const uint CharacterTag = 0x52414843;

    /// <summary>The x0101AAA5 scan begins at 1.</summary>
    private const int FirstResource = 1;

    /// <summary>One past the persisted resource table.</summary>
    private const int ResourceLimit = 20;

    private const int NoResource = -1;

    /// <summary>x0101AA40-AAE2.</summary>
    public void Export(int slot)
    {
        var target = BinaryPrimitives.ReadInt16LittleEndian(world.CombatRecords.Combatant(slot)[6..]);
        int unused = NoResource, free = NoResource;
        file.Open();
        // The loop stops at the first entry whose id equals the target. An entry whose id is null
        // or 0 is remembered as free, and a later empty entry replaces an earlier one. For
        // example, ids 5, 0 and the target at entries 1 to 3 stop the scan with unused 3 and free
        // 2.
        for (var resource = FirstResource; resource < ResourceLimit && unused == NoResource; resource++)
        {
            var id = file.ReadId(resource);
            if (id is null or 0)
                free = resource;
            else if (id == target)
                unused = resource;
        }

        // A matching entry is preferred over a free one. When both stay -1, nothing is deleted or
        // written, but the file is still closed.
        var chunk = unused == NoResource ? free : unused;
        if (chunk != NoResource)
        {
            if (file.Select())
            {
                file.DeleteChunk(chunk);
                file.WriteId(chunk, target);
            }
            // The record is built before the second Select. A failed Select or a failed chunk
            // write returns false, which skips the spell chunks.
            if (WriteCharacter(slot, chunk))
                spells.Save(slot, chunk);
        }
        file.Close();
    }

    private bool WriteCharacter(int slot, int chunk)
    {
        var record = GraphBlob.Build(world, world.Contents.Graphs, slot);
        if (!file.Select())
            return false;
        chunks.Delete(CharacterTag, chunk);
        return chunks.Write(CharacterTag, chunk, record);
    }
}
