using DarkSun.Core.World;

namespace DarkSun.Core.Characters;

/// <summary>The character-save and character-load spell-chunk bridge for one party slot.</summary>
public sealed class SlotSpellChunks(GameWorld world, ICharacterChunks chunks)
{
    /// <summary>'SPST'.</summary>
    public const uint SpellTag = 0x54535053;
    /// <summary>'PSST'.</summary>
    public const uint PsionicTag = 0x54535350;
    /// <summary>'PSIN'.</summary>
    public const uint SphereTag = 0x4E495350;

    private const int SphereRow = 7;

    /// <summary>x18C7:0D10 for one slot's character id and three in-core spell tables.</summary>
    public bool Save(int slot, int id)
    {
        var (spells, psionics, spheres) = Tables(slot);
        // Short-circuits: a failed write skips later tables, while earlier chunks stay replaced.
        return Replace(SpellTag, id, spells)
            && Replace(PsionicTag, id, psionics)
            && Replace(SphereTag, id, spheres);
    }

    /// <summary>x1734:53B3-5564 for one character's three chunks.</summary>
    public bool Load(int slot, int id)
    {
        var (spells, psionics, spheres) = Tables(slot);
        // Stops at the first missing chunk; tables before it are already overwritten.
        return Fill(SpellTag, id, spells) && Fill(PsionicTag, id, psionics) && Fill(SphereTag, id, spheres);
    }

    private bool Replace(uint tag, int id, Memory<byte> table)
    {
        // The old chunk is removed first so the id holds only the new data.
        chunks.Delete(tag, id);
        return chunks.Write(tag, id, table.Span);
    }

    private bool Fill(uint tag, int id, Memory<byte> table)
    {
        var chunk = chunks.Read(tag, id);
        if (chunk is null)
            return false;
        // Copies the shorter length: a short chunk leaves the table tail unchanged, a long one is
        // cut.
        chunk.AsSpan(0, Math.Min(chunk.Length, table.Length)).CopyTo(table.Span);
        return true;
    }

    /// <summary>The per-slot strides are one 138-byte memorization row, one 34-byte power-flag row,
    /// and one seven-byte known-sphere row.</summary>
    private (Memory<byte> Spells, Memory<byte> Psionics, Memory<byte> Spheres) Tables(int slot)
    {
        // The unsigned cast rejects negative slots and slots past 3 in one test.
        if ((uint)slot >= 4)
            throw new ArgumentOutOfRangeException(nameof(slot), $"No party slot {slot}.");

        // These views alias the world arrays, so Fill writes straight into live state.
        var spells = world.CombatAi.Book.PartyBytes.AsMemory(slot * 138, 138);
        var flags = world.CombatState.PowerFlags.AsMemory(slot * 34, 34);
        var spheres = world.Spells.Spheres.AsMemory(slot * SphereRow, SphereRow);
        return (spells, flags, spheres);
    }
}
