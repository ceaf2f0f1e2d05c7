using DarkSun.Core.Objects;
using DarkSun.Core.World.Combat;

namespace DarkSun.Core.World.Inventory;

/// <summary>The name of what the pointer is over, in the influence area (ITEM.C:sub_1EBAC).</summary>
public sealed class ItemHover
{
    /// <summary>
    /// The world is held, not copied; every description reads its current inventory state and
    /// records.
    /// </summary>
    public ItemHover(GameWorld world)
    {
        World = world ?? throw new ArgumentNullException(nameof(world));
        // One node per secondary cell, indexed from cell 30, so cell 30 uses entry 0 and cell 35
        // uses entry 5.
        SecondaryNodes = new short[SecondaryCells];
    }

    public GameWorld World { get; }

    /// <summary>The graph of the secondary owner last shown (ITEM.C:<c>3AF2:012E</c>), null when
    /// none has been.</summary>
    public byte[]? SecondaryGraph { get; set; }

    public const int HeldCell = 0;
    public const int FirstSecondaryCell = 30;
    public const int SecondaryCells = 6;

    /// <summary>The node each secondary cell was last built from (ITEM.C:<c>sub_27BB0</c>).</summary>
    public short[] SecondaryNodes { get; }

    private int ItemOf(byte[] graph, int node)
    {
        return new ContentEntry(graph, node).Index;
    }

    private const int NodeSize = 10;
    private const int IndexAt = 4;

    /// <summary>The influence area is four lines deep; a third name would leave it (ITEM.C:69A2).</summary>
    private const int Limit = 40;

    /// <summary>", " between a material and a name.</summary>
    private const int Separator = 6295;

    /// <summary>The record templates (ITEM.C <c>3AF2:0238</c>).</summary>
    private CombatRecords Records => World.CombatRecords;

    private PartsData Data => World.InterfaceData
        ?? throw new InvalidOperationException("The interface data is not loaded (LoadExecutableTables).");

    private const int NonMaterialFlag = 0x40;
    private const int MaterialMask = 0x0F;

    /// <summary>Describes <paramref name="cell"/>: the material and name of its item (ITEM.C:sub_1EBAC).</summary>
    public string Describe(int cell)
    {
        InventoryState state = World.Inventory.State;
        // Cells 30–35 read the secondary owner's graph, which must be set first or this throws.
        // Cell 0 reads the hand. Any other cell goes through the selected actor's cell map.
        int item = cell >= FirstSecondaryCell && cell < FirstSecondaryCell + SecondaryCells ? ItemOf(SecondaryGraph
            ?? throw new InvalidOperationException("The secondary owner's graph is not set."), SecondaryNodes[cell - FirstSecondaryCell])
            : cell == HeldCell ? ItemOf(state.HeldGraph, state.HeldNode)
            : ItemOf(state.CharacterGraphs[state.SelectedActor], state.CellMap[cell]);
        Span<byte> record = Records.Item(item);
        ushort template = (ushort)CombatRecords.Word(record, 10);
        short nameIndex = CombatRecords.Word(record, 18);
        // Starts empty, so an item with no material and no valid name still sends an empty
        // message.
        string description = string.Empty;
        if (template < CombatRecords.End)
        {
            // The signed byte 8 carries both the 0x40 flag and a material class in its low four
            // bits. Only classes 0–5 have a material text.
            sbyte specialByte = (sbyte)Records.Template(template)[8];
            if ((specialByte & NonMaterialFlag) == 0 && (specialByte & MaterialMask) < 6)
                description = BoundedText.Append(Data.Material(specialByte & MaterialMask), Data.Text(Separator), Limit);
        }

        // The name is appended after the material, so the limit covers both together. A negative
        // or out-of-range name index adds nothing.
        if (nameIndex >= 0 && nameIndex < CombatRecords.End)
            description = BoundedText.Append(description, GameText.CString(Records.Name(nameIndex)), Limit);

        World.Inventory.Presentation.Message(description);
        return description;
    }
}
