using DarkSun.Core.Text;
using DarkSun.Core.World.Combat;

namespace DarkSun.Core.World.Inventory;

/// <summary>How an item is drawn (ITEM.C:sub_22750).</summary>
public sealed class ItemRows
{
    /// <summary>Two rows of 7 pixels.</summary>
    private const int RowHeight = 7;

    /// <summary>The format of an enchanted item's name: the enchantment, then the name.</summary>
    private const int EnchantedNameFormat = 7486;

    /// <summary>The members of the party; only they get the damage row.</summary>
    private const int PartySize = 4;

    public ItemRows(GameWorld world)
    {
        World = world ?? throw new ArgumentNullException(nameof(world));
    }

    public GameWorld World { get; }

    private CombatRecords Records => World.CombatRecords;

    private PartsData Data => World.InterfaceData
        ?? throw new InvalidOperationException("The interface data is not loaded (LoadExecutableTables).");

    /// <summary>Draws an item at (<paramref name="x"/>,<paramref name="y"/>) (ITEM.C:sub_22750).</summary>
    public int Draw(IWindowCanvas window, int item, int x, int y, int foreground, int background, int actor)
    {
        ArgumentNullException.ThrowIfNull(window);
        // The unsigned cast tests a negative actor as its 16-bit wrap (for -1, 65535), not as a
        // small index.
        bool heldByCharacter = (ushort)actor < CombatRecords.End;
        Span<byte> record = Records.Item(item);
        ushort template = (ushort)CombatRecords.Word(record, 10);
        ushort name = (ushort)CombatRecords.Word(record, 18);
        // 26CA – not drawn when it has no template (ITEM.C).
        if (template >= CombatRecords.End)
            return 0;

        // Counts the rows drawn; each row moves y down by seven pixels.
        int rows = 0;

        // 261B – the item's own name.
        if (name < CombatRecords.End)
        {
            string text = GameText.CString(Records.Name(name));
            sbyte enchantment = (sbyte)record[20];
            // Byte 20 is a signed enchantment. Only a non-zero value uses the format that puts the
            // enchantment before the name.
            window.DrawText(enchantment != 0
                ? PrintfFormatter.Format(Data.Text(EnchantedNameFormat), enchantment, text) : text,
                x, y, foreground, background);
            y += RowHeight;
            rows++;
        }

        // 268F – no damage row for a holder outside the party.
        if ((short)actor >= PartySize && heldByCharacter)
            return rows;

        // Read only after the early returns; the template is already known to be below End.
        Span<byte> rule = Records.Template(template);

        // 26B3 – the melee weapons add the strength damage modifier (ITEM.C:26B8).
        bool melee = (sbyte)rule[10] <= 1 && heldByCharacter;
        // A template bonus of 1 and an enchantment of 2 give 3. Melee strength and the size
        // modifier are added below, all kept in 16 bits.
        short bonus = (short)((sbyte)rule[14] + (sbyte)record[20]);
        int blows;
        if (melee)
        {
            bonus = (short)(bonus + World.Objects.StrengthDamage(actor));
            // For melee the blows come from the holder's character record, not from the
            // template's byte 11.
            blows = (sbyte)Records.CharacterOf(actor)[CombatRecords.Blows];
        }
        else
            blows = (sbyte)rule[11];

        // 2720 – the relative size modifier is added (ITEM.C:sub_3B631).
        bonus = (short)(bonus + World.Objects.DamageSizeModifier(item, template));
        window.DrawText(DiceText.Format(Data, blows, (sbyte)rule[13], (sbyte)rule[12], bonus), x, y, foreground, background);
        // The name row, if one was drawn, plus the damage row.
        return rows + 1;
    }
}
