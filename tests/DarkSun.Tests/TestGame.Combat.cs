using System.Buffers.Binary;
using DarkSun.Content;
using DarkSun.Core.World;
using DarkSun.Core.World.Combat;
using DarkSun.Core.World.PartyScreens;
using DarkSun.Persistence;

namespace DarkSun.Tests;

/// <summary>The combat and rest scenarios: the party member a living fighter, a hostile creature
/// and a bed added to the save, each a 16×16 square of its own colour.</summary>
public sealed partial class TestGame
{
    /// <summary>The creature: catalog entry 5, combatant and character record 1, visible record 1.</summary>
    public const int Foe = 5;
    /// <summary>The bed: catalog entry 6, item record 0 of item template <see cref="BedTemplate"/>.</summary>
    public const int Bed = 6;
    public const int MemberHitPoints = 12, FoeHitPoints = 8;
    public const int FoeBitmap = 100, BedBitmap = 101;
    public const byte FoeColour = 200, BedColour = 220;
    public const int BedTemplate = 1;

    /// <summary>
    /// Makes actor 0 a fighter of <see cref="MemberHitPoints"/> at most with
    /// <paramref name="memberHitPoints"/> now, and adds <see cref="Foe"/>, a hostile creature the
    /// computer runs, with <see cref="FoeHitPoints"/> and a to-hit of <paramref name="foeToHit"/>
    /// (0 always hits, 20 hits only on a natural 20), at tile (<paramref name="tileX"/>,
    /// <paramref name="tileY"/>). Both strike one blow of 1d4+2; the member's to-hit is 0 and its
    /// strength <paramref name="memberStrength"/>.
    /// </summary>
    public void AddFoe(int tileX = 14, int tileY = 7, short memberHitPoints = MemberHitPoints, byte foeToHit = 20,
        byte memberStrength = 10)
    {
        AddChunks("SEGOBJEX.GFF", ("BMP ", FoeBitmap, TileImage(FoeColour)));
        EditSave(blocks =>
        {
            ReadyToFight(blocks, memberHitPoints);
            blocks[SavedObjects.Combatants][CombatRecords.Abilities] = memberStrength;
            Fighter(blocks, 1, 2, FoeHitPoints, FoeHitPoints, foeToHit);
            "Foe"u8.CopyTo(blocks[SavedObjects.Combatants].AsSpan(58 + CombatRecords.NameOffset));
            Place(blocks, Foe, 2, 1, tileX, tileY, FoeBitmap, 0);
        });
    }

    /// <summary>
    /// Makes actor 0 a fighter with <paramref name="memberHitPoints"/> of <see cref="MemberHitPoints"/>,
    /// of level <paramref name="memberLevel"/> in class 1 (from 5 up a healer, whose spells the party's
    /// rest casts), and adds <see cref="Bed"/> at tile (<paramref name="tileX"/>, <paramref name="tileY"/>): an
    /// item whose actor shows the bed icon 1307, which offers a rest. GPLDATA.GFF gets the item
    /// templates' pool (stride 20, <see cref="BedTemplate"/> + 1 blank templates), RESOURCE.GFF the
    /// message window.
    /// </summary>
    public void AddBed(int tileX, int tileY, short memberHitPoints, byte memberLevel = 3)
    {
        AddChunks("SEGOBJEX.GFF", ("BMP ", BedBitmap, TileImage(BedColour)));
        byte[] layout = ObjectLayout();
        BinaryPrimitives.WriteInt16LittleEndian(layout.AsSpan(1089 + 2 * 4), 20);
        AddChunks("GPLDATA.GFF", ("GPLX", 1, layout), ("IT1R", 1, new byte[20 * (BedTemplate + 1)]));
        // The notice the party's rest shows.
        AddWindow(MessageWindow.Template, 188, 60, ("APFM", 11270, 8, 8, 172, 44));
        EditSave(blocks =>
        {
            ReadyToFight(blocks, memberHitPoints);
            blocks[SavedObjects.Characters][CombatRecords.ClassLevels] = memberLevel;
            BinaryPrimitives.WriteInt16LittleEndian(blocks[SavedObjects.Items].AsSpan(CombatRecords.ItemType), BedTemplate);
            Place(blocks, Bed, 1, 0, tileX, tileY, BedBitmap, 1307);
        });
    }

    /// <summary>The wizard spell <see cref="AddSpell"/> gives the party member.</summary>
    public const int Spell = 1;

    /// <summary>
    /// Makes actor 0 a fighter of class 1, a wizard class, with the level-1 wizard spell
    /// <see cref="Spell"/> to cast <paramref name="casts"/> times from the spell screen (window
    /// 11500, its first list row at (8, 100)). In the executable: the spell's group and kinds, its
    /// descriptor (cast on the caster, no visuals, the condition <paramref name="condition"/>), the
    /// school and one level-1 slot of class 1. In the save: the member present, the spell held and
    /// the casts left (blocks 19 to 22).
    /// </summary>
    public void AddSpell(EffectKind condition, byte casts = 1)
    {
        var exe = File.ReadAllBytes(Path.Combine(Folder, GameFiles.ExecutableName));
        // A power's record: its group (the spell level) and its kinds, whose byte also opens its
        // school mask. Kind 2 is a wizard spell and school bit 2 one of class 1's; power 69's school
        // gives the caster level that caps the wizard levels.
        exe[0x44F90 + 412 + 7 * Spell] = 1;
        exe[0x44F90 + 412 + 7 * Spell + 1] = 2 | 4;
        exe[0x44F90 + 412 + 7 * 69 + 1] = 4;
        // The descriptor: target kind 7 (the caster), no launch, projectile, impact or visual.
        var descriptor = exe.AsSpan(0x41F70 + 32 * Spell, 32);
        descriptor[12] = 7;
        BinaryPrimitives.WriteInt16LittleEndian(descriptor[13..], -1);
        descriptor[16] = 255;
        BinaryPrimitives.WriteInt16LittleEndian(descriptor[20..], -1);
        descriptor[23] = 255;
        descriptor[25] = (byte)condition;
        // Class 1's slot row names limit 1: spell level 0, at most 5 slots.
        exe[298948 + 1] = 1;
        BinaryPrimitives.WriteInt16LittleEndian(exe.AsSpan(298968 + 2), 0x510);
        File.WriteAllBytes(Path.Combine(Folder, GameFiles.ExecutableName), exe);
        AddWindow(11500, 320, 190, ("APFM", 11213, 8, 100, 16, 16), ("APFM", 11247, 100, 100, 16, 16),
            ("BUTN", 11300, 0, 0, 30, 30), ("BUTN", 11305, 120, 0, 20, 10), ("BUTN", 11308, 140, 0, 20, 10),
            ("BUTN", 11309, 160, 0, 20, 10), ("BUTN", 11319, 200, 0, 40, 10), ("BUTN", 11320, 240, 0, 40, 10));
        EditSave(blocks =>
        {
            ReadyToFight(blocks, MemberHitPoints);
            // A member present on the screens has a character id.
            CombatRecords.SetWord(blocks[SavedObjects.Characters], CombatRecords.CharacterExternalId, 1);
            blocks[19] = new byte[4 * 138];
            blocks[19][Spell] = 1;
            blocks[20] = new byte[136];
            blocks[21] = new byte[28];
            blocks[22] = new byte[120];
            // The wizard counters of member 0 start at byte 20, one per level from 1.
            blocks[22][20 + 1] = casts;
        });
    }

    /// <summary>Puts a condition of <paramref name="kind"/> on actor 0, from party slot
    /// <paramref name="source"/> by <paramref name="power"/>, lasting <paramref name="countdown"/>
    /// ticks (0 for ever): the save's effect list (block 23) and its count (block 25).</summary>
    public void Afflict(EffectKind kind, byte source = 0, byte power = 0, byte countdown = 0) => EditSave(blocks =>
    {
        var list = new byte[EffectTable.BlockSize];
        (list[2], list[4], list[6], list[8]) = (source, power, (byte)kind, countdown);
        blocks[SavedWorld.EffectList] = list;
        blocks[SavedWorld.EffectCount] = [1, 0];
    });

    /// <summary>Actor 0 a fighter, and every order slot empty as the engine clears it (kind 0,
    /// unlinked): a kind of -1 reads as an order.</summary>
    private static void ReadyToFight(Dictionary<int, byte[]> blocks, short memberHitPoints)
    {
        var orders = blocks[SavedWorld.Orders];
        for (int slot = 0; slot < OrderTable.Slots; slot++)
            orders.AsSpan(slot * OrderTable.RecordSize, OrderTable.RecordSize - 2).Clear();
        Fighter(blocks, 0, 1, memberHitPoints, MemberHitPoints, 0);
    }

    /// <summary>Catalog entry <paramref name="handle"/> (kind, record index), its actor drawn and
    /// standing at the middle of a tile with a bitmap and an icon template, and a visible record
    /// that it owns.</summary>
    private static void Place(Dictionary<int, byte[]> blocks, int handle, byte kind, int index, int tileX, int tileY,
        int bitmap, short template)
    {
        ushort x = (ushort)(tileX * 16 + 8), y = (ushort)(tileY * 16 + 8);
        byte[] visible = [.. blocks[SaveBlocks.VisibleObjects], 0, 0, 0, 0, 0, 0x08, (byte)handle, 0];
        BinaryPrimitives.WriteUInt16LittleEndian(visible.AsSpan(visible.Length - 8), x);
        BinaryPrimitives.WriteUInt16LittleEndian(visible.AsSpan(visible.Length - 6), y);
        blocks[SaveBlocks.VisibleObjects] = visible;
        var actor = blocks[SavedWorld.Actors].AsSpan(handle * 32, 32);
        actor.Clear();
        BinaryPrimitives.WriteInt16LittleEndian(actor[1..], (short)(visible.Length / 8 - 1));
        BinaryPrimitives.WriteUInt16LittleEndian(actor[3..], x);
        BinaryPrimitives.WriteUInt16LittleEndian(actor[5..], y);
        BinaryPrimitives.WriteUInt16LittleEndian(actor[9..], x);
        BinaryPrimitives.WriteUInt16LittleEndian(actor[11..], y);
        BinaryPrimitives.WriteUInt16LittleEndian(actor[24..], (ushort)bitmap);
        BinaryPrimitives.WriteInt16LittleEndian(actor[26..], template);
        blocks[SavedObjects.Catalog][handle * 3] = kind;
        BinaryPrimitives.WriteInt16LittleEndian(blocks[SavedObjects.Catalog].AsSpan(handle * 3 + 1), (short)index);
    }

    /// <summary>Combatant and character record <paramref name="index"/>: alive, of one allegiance
    /// (2, hostile, is run by the computer), level 3, abilities of 10, one blow of 1d4+2.</summary>
    private static void Fighter(Dictionary<int, byte[]> blocks, int index, byte allegiance, short hitPoints, short most, byte toHit)
    {
        Span<byte> combatant = blocks[SavedObjects.Combatants].AsSpan(index * 58, 58),
            character = blocks[SavedObjects.Characters].AsSpan(index * 71, 71);
        CombatRecords.SetWord(combatant, CombatRecords.HitPoints, hitPoints);
        CombatRecords.SetWord(combatant, CombatRecords.CharacterIndex, index);
        CombatRecords.SetWord(combatant, CombatRecords.ExternalId, index == 0 ? -1 : 0);
        combatant[CombatRecords.Status] = 1;
        combatant[CombatRecords.Allegiance] = allegiance;
        combatant[CombatRecords.ToHit] = toHit;
        // Byte 33 bit 0x20: the computer runs the creature's turns.
        combatant[CombatRecords.Flags] = (byte)(allegiance == 2 ? 0x20 : 0);
        for (int ability = 0; ability < 6; ability++) combatant[CombatRecords.Abilities + ability] = 10;
        CombatRecords.SetWord(character, CombatRecords.BaseHitPoints, most);
        character[CombatRecords.ClassIds] = 1;
        character[CombatRecords.ClassLevels] = 3;
        character[CombatRecords.Blows] = 1;
        character[CombatRecords.AttackCounts] = 2;
        character[CombatRecords.AttackDice] = 1;
        character[CombatRecords.AttackSides] = 4;
        character[CombatRecords.AttackBonuses] = 2;
    }
}
