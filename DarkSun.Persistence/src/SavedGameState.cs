/*
 * Maps bank 0 of a save to a GameState and back. Read takes the region from block 17, four party
 * members from the combatant, character, actor and visible-object blocks, the held items from the
 * item pool, and the script variables. It rejects a save that lacks bank 0 or a needed block, or
 * whose party index points past its pool. Write copies every block of bank 0, overwrites the same
 * fields in the copies from the state, replaces the script variable blocks and returns a save
 * built with that new bank, leaving the given save's arrays untouched.
 */
using System.Buffers.Binary;
using DarkSun.Content.Records;
using DarkSun.Core.Characters;
using DarkSun.Core.Game;
using DarkSun.Core.Scripting;

namespace DarkSun.Persistence;

/// <summary>
/// The consumer seam between <see cref="SaveGame"/> and the game's <see cref="GameState"/>.
/// </summary>
/// <remarks>
/// The blocks are the actor list 1 with each actor's location at its offset 1,
/// the combatant list 5, the pools 6 and 7 and the visible-object table 8.
/// </remarks>
public static class SavedGameState
{
    /// <summary>Block 1: the actor list, whose records point into the visible-object table.</summary>
    public const int Actors = 1;

    /// <summary>Block 5: the party's combatants.</summary>
    public const int Combat = 5;

    /// <summary>Block 6: the character pool, at seventy-one-byte records.</summary>
    public const int Characters = 6;

    /// <summary>Block 17: the current region.</summary>
    public const int Region = 17;

    /// <summary>Block 7: the item pool, at twenty-one-byte records.</summary>
    public const int Items = 7;

    /// <summary>Block 8: the visible-object table.</summary>
    public const int Visible = 8;

    /// <summary>
    /// Actor records are 32 bytes with a 16-bit index into the visible-object table at offset 1;
    /// visible records are 8 bytes with X at offset 0 and Y at offset 2.
    /// </summary>
    private const int ActorSize = 32;
    private const int VisibleSize = 8;

    /// <summary>
    /// Reads a saved game's current state: the region, the party, the inventory and the variables.
    /// </summary>
    /// <param name="save">An opened save.</param>
    public static GameState Read(SaveGame save)
    {
        ArgumentNullException.ThrowIfNull(save);
        if (!save.Banks.TryGetValue(0, out SaveBank? bank))
        {
            throw new InvalidDataException("The save has no bank 0.");
        }

        // A missing block throws instead of yielding an empty array.
        byte[] Block(int number) => bank.Blocks.TryGetValue(number, out byte[]? block)
            ? block
            : throw new InvalidDataException($"The save has no block {number}.");

        byte[] actors = Block(Actors);
        byte[] combatants = Block(Combat);
        byte[] characters = Block(Characters);
        byte[] visible = Block(Visible);
        List<PartyMember> party = new(4);
        // The party is always read as four members, and combatant records are 58 bytes each, at
        // number * 58.
        for (int number = 0; number < 4; number++)
        {
            Combatant combatant = CombatantRecord.Read(combatants.AsSpan(number * 58, 58)).Combatant;
            int slot = combatant.CharacterIndex;
            // For member 2 the index is read at byte 2 * 32 + 1 = 65; an index of 10 needs visible
            // bytes 80 to 87, so the table must be at least 88 bytes long.
            int at = BinaryPrimitives.ReadUInt16LittleEndian(actors.AsSpan(number * ActorSize + 1));
            // The uint cast makes a negative character index fail the same check as one past the
            // last whole 71-byte record.
            if ((uint)slot >= characters.Length / 71
                || at * VisibleSize + VisibleSize > visible.Length)
            {
                throw new InvalidDataException($"Party slot {number} points outside the saved pools.");
            }

            Character character = CharacterRecord.Read(characters.AsSpan(slot * 71, 71)).Character;
            Span<byte> record = visible.AsSpan(at * VisibleSize);
            party.Add(new PartyMember(
                slot,
                combatant,
                character,
                new Position(
                    BinaryPrimitives.ReadUInt16LittleEndian(record),
                    BinaryPrimitives.ReadUInt16LittleEndian(record[2..]))));
        }

        byte[] pool = Block(Items);
        List<PoolItem> items = new();
        // Reads at most 400 records and stops at the last whole 21-byte record. Only entries with
        // a negative id count as held items, and each keeps its pool index as its slot.
        for (int index = 0; index < 400 && (index + 1) * 21 <= pool.Length; index++)
        {
            ItemRecord entry = ItemRecord.Read(pool.AsSpan(index * 21, 21));
            if (entry.Item.Id < 0)
            {
                items.Add(new PoolItem(index, entry.Item, entry.Enchantment));
            }
        }

        return new GameState(
            BinaryPrimitives.ReadUInt16LittleEndian(Block(Region)),
            party,
            items,
            SavedScriptVariables.Read(bank));
    }

    /// <summary>Writes the party and the inventory back into a save.</summary>
    public static SaveGame Write(GameState state, SaveGame save)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(save);
        if (!save.Banks.TryGetValue(0, out SaveBank? current))
        {
            throw new InvalidDataException("The save has no bank 0.");
        }

        // Each block array is cloned so the edits below never reach the save passed in.
        Dictionary<int, byte[]> blocks = current.Blocks.ToDictionary(pair => pair.Key, pair => (byte[])pair.Value.Clone());
        byte[] Block(int number) => blocks.TryGetValue(number, out byte[]? block)
            ? block
            : throw new InvalidDataException($"The save has no block {number}.");

        BinaryPrimitives.WriteUInt16LittleEndian(Block(Region), (ushort)state.Region);
        byte[] actors = Block(Actors);
        byte[] combatants = Block(Combat);
        byte[] characters = Block(Characters);
        byte[] visible = Block(Visible);
        // Member order is taken as the combatant and actor record order, as in Read. Each record
        // is read back and only its combatant or character part is replaced, so the other fields
        // keep their saved bytes.
        for (int number = 0; number < state.Party.Count; number++)
        {
            PartyMember member = state.Party[number];
            Span<byte> combatRecord = combatants.AsSpan(number * 58, 58);
            (CombatantRecord.Read(combatRecord) with { Combatant = member.Combatant }).ToBytes().CopyTo(combatRecord);
            Span<byte> pooled = characters.AsSpan(member.CharacterIndex * 71, 71);
            (CharacterRecord.Read(pooled) with { Character = member.Character }).ToBytes().CopyTo(pooled);
            int at = BinaryPrimitives.ReadUInt16LittleEndian(actors.AsSpan(number * ActorSize + 1));
            Span<byte> saved = visible.AsSpan(at * VisibleSize);
            BinaryPrimitives.WriteUInt16LittleEndian(saved, member.Position.X);
            BinaryPrimitives.WriteUInt16LittleEndian(saved[2..], member.Position.Y);
        }

        byte[] pool = Block(Items);
        // ToDictionary throws on two items with the same slot, and slots outside the pool's whole
        // records are never visited.
        Dictionary<int, PoolItem> inventory = state.Items.ToDictionary(item => item.Slot);
        for (int index = 0; index < 400 && (index + 1) * 21 <= pool.Length; index++)
        {
            Span<byte> record = pool.AsSpan(index * 21, 21);
            ItemRecord entry = ItemRecord.Read(record);
            // A slot listed in the state overwrites the item and enchantment in its record and
            // keeps the rest of the record.
            if (inventory.TryGetValue(index, out PoolItem item))
            {
                (entry with
                   {
                       Item = item.Item,
                       Enchantment = item.Enchantment,
                   })
                    .ToBytes()
                    .CopyTo(record);
            }
            else if (entry.Item.Id < 0)
            {
                throw new NotSupportedException($"Item slot {index} is no longer held; freeing a pool slot is not ported yet.");
            }
        }

        // The blocks SavedScriptVariables builds replace the cloned ones whole.
        foreach ((int number, byte[] block) in SavedScriptVariables.Write(state.Variables))
        {
            blocks[number] = block;
        }

        return save.WithBank(new SaveBank(0, blocks));
    }
}
