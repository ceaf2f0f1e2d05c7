/*
 * Turns a GameWorld into the numbered byte blocks of one saved-game bank. Serialize first
 * rewrites, in place, the script references held by the orders and, for bank zero, the global
 * triggers into record numbers from the reference table. It then builds the blocks through Blocks
 * and decodes the references again in a finally step, so the world is restored. Every bank gets
 * blocks 1 to 16 from the world; bank zero also fills blocks 17 to 60, seeded from a previous bank
 * and then partly overwritten by the world's globals. Every block except block 8 is cut or
 * zero-padded to its registered capacity.
 */
using System.Buffers.Binary;
using DarkSun.Content.Gff;
using DarkSun.Core.Objects;
using DarkSun.Core.Scripting;
using DarkSun.Core.World;

namespace DarkSun.Persistence;

/// <summary>
/// Builds the blocks of a saved-game bank from the world.
/// </summary>
public static class SavedBanks
{
    /// <summary>
    /// Matches the sixteen block numbers, 1 through 16, that PutCommonBlocks writes for every bank.
    /// </summary>
    public const int RegionBankBlocks = 16;

    /**
     * <summary>
     * Replaces the script references of the orders and, when globals are included, of the
     * global triggers with their record numbers in the reference table.
     * </summary>
     */
    public static void EncodeScriptReferences(GffArchive gplData, OrderTable orders, TriggerTable triggers, bool includeGlobals)
    {
        ArgumentNullException.ThrowIfNull(gplData);
        ArgumentNullException.ThrowIfNull(orders);
        ArgumentNullException.ThrowIfNull(triggers);

        // Each reference record is six bytes, three little-endian 16-bit words: word 0 is the
        // record number written back, and words 1 and 2 are the pair being matched. Word reads
        // field of record at byte record * 6 + field * 2, and it is only called after the length
        // check below.
        byte[] table = gplData.ReadChunk(SavedWorld.ReferenceType, 1);
        short Word(int record, int field) => BinaryPrimitives.ReadInt16LittleEndian(table.AsSpan(record * 6 + field * 2));
        // A missing table, or one shorter than a single record, leaves every reference unchanged.
        if (table is null || table.Length < 6)
        {
            return;
        }

        // Trailing bytes past whole records are ignored, so a 20-byte table gives 3 records.
        short count = (short)(table.Length / 6);
        int walked = 0;
        // Walks the order list from Head through Next. A next value of 0xFF reads as -1 through
        // the sbyte cast and ends the walk, an index outside 0 to 47 stops it, and the walk ends
        // after 256 steps even if the links loop.
        for (int i = orders.Head; i != -1 && (uint)i < 48 && walked++ < 256; i = (sbyte)orders.Next(i))
        {
            // Each order carries two references, slot 0 the base and slot 1 the overlay, and each
            // is encoded on its own.
            for (int slot = 0; slot < 2; slot++)
            {
                bool overlay = slot == 1;
                short script = (short)orders.Entry(i, overlay);
                short chunk = orders.Chunk(i, overlay);
                // The first matching record wins; when none matches, the reference is kept as it
                // is.
                for (short record = 0; record < count; record++)
                {
                    if (script == Word(record, 1) && chunk == Word(record, 2))
                    {
                        orders.SetScript(i, overlay, Word(record, 0), chunk);
                        break;
                    }
                }
            }
        }

        // With includeGlobals false the condition fails at once and no trigger is touched;
        // otherwise all 200 triggers are checked, skipping those whose script is 0.
        for (int trigger = 0; includeGlobals && trigger < 200; trigger++)
        {
            (short script, ushort chunk) = triggers.Script(trigger);
            if (script == 0)
            {
                continue;
            }

            for (short record = 0; record < count; record++)
            {
                /// <summary>
                /// Triggers are matched the other way round from orders: the chunk against word 1
                /// and the script against word 2. The script is passed through unchanged and word 0
                /// is stored with it.
                /// </summary>
                if ((short)chunk == Word(record, 1) && script == Word(record, 2))
                {
                    triggers.SetScript(trigger, script, Word(record, 0));
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Packs the two visibility planes into the save's bit layout.
    /// </summary>
    /// <remarks>
    /// A bit is written for each of the 128 by 98 cells, set when flag 0x40 is on and flag 0x20 is off,
    /// then a second plane with a bit for each cell whose flag 0x80 is on.
    /// </remarks>
    public static byte[] PackVisibility(RegionGrid map)
    {
        // 1568 bytes hold one bit for each of the 128 × 98 = 12544 cells.
        const int plane = 1568;
        byte[] packed = new byte[2 * plane];
        int bit = 0;
        for (int y = 0; y < 128; y++)
        {
            for (int x = 0; x < 98; x++)
            {
                // % binds tighter than <<, so bits fill each byte from the low bit up. The cell y
                // = 1, x = 2 is bit 100: byte 12, mask 0x10, and byte 1580 in the second plane.
                byte mask = (byte)(1 << bit % 8);
                if (RegionGrid.GetFlag40(map, y, x) != 0 && RegionGrid.GetFlag20(map, y, x) == 0)
                {
                    packed[bit / 8] |= mask;
                }

                if (RegionGrid.GetFlag80(map, y, x) != 0)
                {
                    packed[plane + bit / 8] |= mask;
                }

                bit++;
            }
        }

        return packed;
    }

    /// <summary>
    /// Returns the saved-game blocks one bank supplies.
    /// </summary>
    /// <remarks>
    /// Every bank gets the common blocks; bank zero also gets the world's global blocks.
    /// </remarks>
    public static IReadOnlyDictionary<int, byte[]> Blocks(GameWorld world, int bank, SaveBank? previous = null, ScriptVariables? variables = null, Func<int, byte[]?>? engineBlocks = null)
    {
        ArgumentNullException.ThrowIfNull(world);

        Dictionary<int, byte[]> blocks = new();
        PutCommonBlocks(world, blocks);
        if (bank == 0)
        {
            PutBankZeroBlocks(world, blocks, previous, variables, engineBlocks);
        }

        return blocks;
    }

    /// <summary>
    /// Block 8 keeps the length it is given; any other block is cut or zero-padded by Fit to the
    /// capacity SaveBlocks registers for its number.
    /// </summary>
    private static void PutBlock(Dictionary<int, byte[]> blocks, int number, ReadOnlySpan<byte> bytes) =>
        blocks[number] = Fit(bytes, number == 8 ? bytes.Length : SaveBlocks.Get(number).Capacity);

    private static void PutCommonBlocks(GameWorld world, Dictionary<int, byte[]> blocks)
    {
        PutBlock(blocks, 1, world.Actors.Records);
        PutBlock(blocks, 2, world.Orders.Records);
        PutBlock(blocks, 3, world.Objects.Catalog);
        PutBlock(blocks, 4, world.Paths.Records);
        // A missing pool is written as an empty span, which Fit turns into a zero-filled block of
        // full capacity.
        PutBlock(blocks, 5, world.Objects.Pool(ObjectKind.Combatant) ?? Array.Empty<byte>());
        PutBlock(blocks, 6, world.Objects.Pool(ObjectKind.Character) ?? Array.Empty<byte>());
        PutBlock(blocks, 7, world.Objects.Pool(ObjectKind.Item) ?? Array.Empty<byte>());
        VisibleObjects visible = world.Resolver.Visible;
        // Only the used part of the visible-object table is written, at eight bytes per record and
        // never more than the records array holds; block 8 keeps that length.
        PutBlock(blocks, 8, visible.Records[..Math.Min((ushort)(visible.Count << 3), visible.Records.Length)]);
        PutBlock(blocks, 9, PackVisibility(world.Map));
        CatalogFreeLists free = world.Resolver.FreeLists;
        // Blocks 10 to 16 are single 16-bit little-endian words: list heads, the free item record
        // and two list counts.
        PutBlock(blocks, 10, Word(free.Head(CatalogList.OrderSlots)));
        PutBlock(blocks, 11, Word(world.Orders.Head));
        PutBlock(blocks, 12, Word(free.Head(CatalogList.Actors)));
        PutBlock(blocks, 13, Word((short)world.Objects.FreeItemRecord));
        PutBlock(blocks, 14, Word(free.Head(CatalogList.Reserved)));
        PutBlock(blocks, 15, Word(free.Count(CatalogList.Actors)));
        PutBlock(blocks, 0x10, Word(free.Count(CatalogList.Reserved)));
    }

    private static void PutBankZeroBlocks(GameWorld world, Dictionary<int, byte[]> blocks, SaveBank? previous, ScriptVariables? variables, Func<int, byte[]?>? engineBlocks)
    {
        // Blocks 17 to 60 are seeded from the previous bank before bank zero's blocks overwrite them.
        for (int number = 17; number <= 60; number++)
        {
            // Blocks the previous bank lacks, or every block when there is no previous bank, start
            // zero-filled at capacity.
            blocks[number] = previous is not null && previous.Blocks.TryGetValue(number, out byte[]? carried)
                ? Fit(carried, SaveBlocks.Get(number).Capacity)
                : new byte[SaveBlocks.Get(number).Capacity];
        }

        (byte[] effectsInMotion, byte[] effectParameters, byte[] actorEffects, byte[] freeRecords) = world.Spells.Save();
        PutBlock(blocks, 19, effectsInMotion);
        PutBlock(blocks, 20, effectParameters);
        PutBlock(blocks, 21, actorEffects);
        PutBlock(blocks, 22, freeRecords);

        // Runs after the spell blocks, so a block the engine supplies for 19 to 22 replaces the
        // one built from world.Spells; a null result keeps the spell block.
        for (int make = 19; make <= 22; make++)
        {
            byte[]? loaded = engineBlocks?.Invoke(make);
            if (loaded is not null)
            {
                PutBlock(blocks, make, loaded);
            }
        }

        PutBlock(blocks, 17, Word(world.Region));
        PutBlock(blocks, 18, world.Statuses.Bytes);
        // Without an effects table, blocks 23 and 25 keep their seeded contents.
        if (world.Effects is not null)
        {
            PutBlock(blocks, 23, world.Effects.Table.Bytes);
            PutBlock(blocks, 25, Word(world.Effects.Table.Count));
        }

        foreach ((int number, byte[] bytes) in SavedWorld.TimeBlocks(world))
        {
            PutBlock(blocks, number, bytes);
        }

        if (variables is not null)
        {
            foreach ((int number, byte[] bytes) in SavedScriptVariables.Write(variables))
            {
                PutBlock(blocks, number, bytes);
            }
        }

        PutBlock(blocks, 37, world.Triggers.Pool);
        // Money and game time are four-byte little-endian values, unlike the 16-bit words used for
        // registers and list heads.
        byte[] money = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(money, world.Registers.Money);
        PutBlock(blocks, 38, money);
        byte[] gameTime = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(gameTime, world.Registers.Time);
        PutBlock(blocks, 39, gameTime);

        foreach ((int register, int number) in SavedWorld.RegisterBlocks)
        {
            // Register values are truncated to 16 bits.
            PutBlock(blocks, number, Word((short)world.Registers.Read(register)));
        }

        PutBlock(blocks, 50, Word((short)world.Triggers.FreeHead));
        // Trigger list heads go to blocks 51 onward, one block per list, in ascending order of the
        // enum's values.
        TriggerList[] lists = Enum.GetValues<TriggerList>().Order().ToArray();
        for (int i = 0; i < lists.Length; i++)
        {
            PutBlock(blocks, 51 + i, Word(world.Triggers.Head(lists[i])));
        }
    }

    public static SaveBank Serialize(
        GameWorld world,
        GffArchive gplData,
        int bank,
        SaveBank? previous = null,
        ScriptVariables? variables = null,
        Func<int, byte[]?>? engineBlocks = null)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(gplData);
        // Only Serialize checks the bank number; Blocks treats any non-zero bank as a plain one.
        if (bank < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(bank), bank, "A bank is not negative.");
        }

        bool global = bank == 0;
        // The references are encoded in place in the world, so the blocks built next see record
        // numbers rather than the live references.
        EncodeScriptReferences(gplData, world.Orders, world.Triggers, global);
        IReadOnlyDictionary<int, byte[]> blocks;
        try
        {
            blocks = Blocks(world, bank, previous, variables, engineBlocks);
        }
        finally
        {
            // The references are decoded again even when building the blocks fails.
            SavedWorld.DecodeScriptReferences(gplData, world.Orders, world.Triggers, global);
        }

        return new SaveBank(bank, blocks);
    }
    /// <summary>
    /// Returns the two-byte little-endian form of a 16-bit value.
    /// </summary>
    private static byte[] Word(short value)
    {
        byte[] bytes = new byte[2];
        BinaryPrimitives.WriteInt16LittleEndian(bytes, value);
        return bytes;
    }

    /// <summary>
    /// The new array is zero-filled, so shorter input is padded with zeros and longer input is cut
    /// at length.
    /// </summary>
    private static byte[] Fit(ReadOnlySpan<byte> bytes, int length)
    {
        byte[] block = new byte[length];
        bytes[..Math.Min(bytes.Length, length)].CopyTo(block);
        return block;
    }
}
