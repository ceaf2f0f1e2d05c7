using DarkSun.Core.Objects;

namespace DarkSun.Core.World.Inventory;

/// <summary>
/// The inventory screens' shared cells: the selected member, the held item, the cell map,
/// the open pack and pouch, the six-cell container, the secondary owner and the item in use.
/// </summary>
public sealed class InventoryState
{
    /// <summary>No owner or object: the 9999 every screen tests with <c>&lt; 9999</c>.</summary>
    private const short NoOwner = 9999;

    /// <summary>
    /// The hand's object handle. Handles 520-523 are kept off the free lists; 522, the item handle
    /// nothing else takes, holds the item on the pointer (the value is not in the code).
    /// </summary>
    private const short HandHandle = 522;

    private readonly WorldRegisters _registers;

    /// <summary>Allocates one graph per party member and empties the cell maps.</summary>
    public InventoryState(PartyRoster party, WorldRegisters registers)
    {
        ArgumentNullException.ThrowIfNull(party);
        _registers = registers ?? throw new ArgumentNullException(nameof(registers));
        CharacterGraphs = new byte[PartyRoster.Size][];
        for (int member = 0; member < CharacterGraphs.Length; member++)
            CharacterGraphs[member] = new byte[ObjectGraphs.BufferSize];
        Array.Fill(CellMap, (short)-1);
        Array.Fill(SixCellNodes, (short)-1);
    }

    /// <summary>The member the screens show; apart from the register of the same name.</summary>
    public short SelectedActor { get; set; }

    /// <summary>The party's money, kept in the saved money register.</summary>
    public uint Currency { get => (uint)_registers.Money; set => _registers.Money = (int)value; }

    /// <summary>Each member's gathered graph, <see cref="ObjectGraphs.BufferSize"/> bytes.</summary>
    public byte[][] CharacterGraphs { get; }

    /// <summary>The node shown in each of the 48 cells, -1 when empty.</summary>
    public short[] CellMap { get; } = new short[48];

    public bool CellMapPresent { get; set; }

    public bool ActiveRecordsSet { get; set; }

    public bool PackOpen { get; set; }

    public bool PouchOpen { get; set; }

    /// <summary>The cells the open pack, pouch and their container come from.</summary>
    public short PackCell { get; set; }

    public short PouchCell { get; set; }

    public short ContainerParent { get; set; }

    /// <summary>The shop or body whose goods fill cells 30-35; 9999 for none.</summary>
    public short SecondaryOwner { get; set; } = NoOwner;

    /// <summary>The held item's graph and node; node -1 when nothing is held.</summary>
    public byte[] HeldGraph { get; } = new byte[ObjectGraphs.BufferSize];

    public short HeldNode { get; set; } = -1;

    public short HeldOwner { get; } = HandHandle;

    /// <summary>The six-cell container window: its owner, graph, nodes and open state.</summary>
    public short SixCellOwner { get; set; } = NoOwner;

    public byte[] SixCellGraph { get; set; } = new byte[ObjectGraphs.BufferSize];

    public short[] SixCellNodes { get; } = new short[6];

    public short SixCellState { get; set; }

    public short CharacterDialog { get; set; }

    public short PortraitTarget { get; set; }

    public short PendingDescriptor { get; set; }

    /// <summary>The item on the details card, -1 when closed.</summary>
    public short DetailsItem { get; set; } = -1;

    public short DetailsToggle { get; set; }

    public short DetailsUse { get; set; }

    /// <summary>The item power in use: index 9999, mode 255 and actor 15 when none.</summary>
    public short ActiveIndex { get; set; } = NoOwner;

    public byte ActiveMode { get; set; } = 255;

    public byte ActiveActor { get; set; } = 15;

    public ushort ActivePrompt { get; set; }
}
