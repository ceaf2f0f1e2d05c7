using DarkSun.Core.Objects;
using DarkSun.Core.World.Combat;

namespace DarkSun.Core.World.Inventory;

/// <summary>The per-object context-flag runs and an item's row flags (EXT.C:2AEB–2B9C, 2BA0–2BE9).</summary>
public sealed class ObjectMenuFlags
{
    public ObjectMenuFlags(GameWorld world, ItemTrade trade)
    {
        // The trade is stored without a null check; For fails on first use if it is null.
        _trade = trade;
        World = world ?? throw new ArgumentNullException(nameof(world));
    }

    public GameWorld World { get; }

    /// <summary>The record templates (EXT.C <c>3AF2:022A/0230</c>).</summary>
    private CombatRecords Records => World.CombatRecords;
    private ItemTrade _trade;

    public const byte Takeable = 0x01;
    public const byte Creature = 0x08;
    public const byte Usable = 0x10;
    public const byte Container = 0x40;

    /// <summary>An item record and the template's special byte (EXT.C:2B19–2B4D).</summary>
    private const int ItemFlags = 0x8;
    private const int NamedItemFlags = 0x80;
    private const int CountField = 6;
    private const int IconField = 12;
    private const int SpecialField = 15;
    private const int QuantityField = 2;
    private const int NameField = 18;
    private const int EquipmentMask = 0x13;

    /// <summary>How a held item's row is drawn (EXT.C sub_2AEB).</summary>
    public int ForItem(int item)
    {
        // -1 means no item and gives no flags.
        if (item == -1)
            return 0;

        // Each test below overwrites the face rather than combining with it, so the result is 0,
        // 0x08 or 0x80, and a name always wins.
        int face = 0;
        Span<byte> record = Records.Item(item);
        ushort template = (ushort)CombatRecords.Word(record, 10);
        // The template checks below run only for a template below End.
        bool realItem = template < CombatRecords.End;

        // A stack or an enchanted magic weapon (EXT.C:2B19–2B31).
        if (CombatRecords.Word(record, 6) > 1 || record[SpecialField] != 0)
            face = ItemFlags;

        // Usable magic uses the template's byte 15, not offset 10 (EXT.C:2B38–2B44).
        if (realItem && CombatRecords.Word(record, 2) != 0 && (Records.Template(template)[SpecialField] & 0x2) != 0)
            face = ItemFlags;

        // Non-zero item/armour class in the template's low word (EXT.C:2B49–2B56).
        if (realItem && (CombatRecords.Word(Records.Template(template), 0) & EquipmentMask) != 0)
            face = ItemFlags;

        // Special byte bit 7 (EXT.C:2B5B–2B62, 350E).
        if (realItem && (Records.Template(template)[SpecialField] & 0x80) != 0)
            face = ItemFlags;

        // Any name word below NoOperand yields 0x80, replacing an earlier 0x08.
        if ((ushort)CombatRecords.Word(record, NameField) < GameWorld.NoOperand)
            face = NamedItemFlags;
        return face;
    }

    /// <summary>A world object's menu row (EXT.C:2BA0–2BE9), memoising an absent icon by writing
    /// the object's own bitmap into offset 12 (itself a bitmap index).</summary>
    public byte For(int handle)
    {
        byte flags = 0;
        // Resolving first instantiates an unborn object, so the Entry below sees its born kind and
        // index.
        int template = _trade.ResolveItemTemplate(handle);
        (ObjectKind kind, int index) = World.Objects.Entry(handle);
        if (kind == ObjectKind.Item && (ushort)index < CombatRecords.End)
        {
            flags |= (byte)ForItem(index);

            // EXT.C:2BCF–2BD9 – a real template only.
            if ((ushort)template < CombatRecords.End)
            {
                // When template byte 15 bit 0 is set, a portal icon replaces every flag gathered
                // so far with Usable alone, dropping Takeable, Container and the row flags.
                Span<byte> rule = Records.Template(template);
                if ((rule[SpecialField] & ItemFlags) != 0)     // EXT.C <c>3AF2:0257h & 8</c>
                    flags |= Container;
                // Here ItemFlags is used as a byte index: template byte 8 bit 32, the same bit
                // ItemTrade treats as not carried.
                if ((rule[ItemFlags] & 32) == 0)
                {
                    flags |= Takeable;
                    Span<byte> item = Records.Item(index);
                    // Zero means no icon yet. The object's bitmap is written once, so later calls
                    // keep it.
                    if (CombatRecords.Word(item, IconField) == 0)
                        CombatRecords.SetWord(item, IconField, World.Actors.BitmapId(handle));
                }

                // A usable object is the portal across the game's portal icons, and any other is
                // simply usable (EXT.C:2BD9–2BE9).
                if ((rule[15] & 0x01) != 0)
                    flags = Portals.IsPortalIcon(World.Actors.Template(handle)) ? Usable : (byte)(flags | Usable);
            }
        }

        // Combatants get only Creature.
        if (kind == ObjectKind.Combatant && (ushort)index < CombatRecords.End)
            flags |= Creature;

        return flags;
    }
}
