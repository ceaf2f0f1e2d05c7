using DarkSun.Core.Objects;
using DarkSun.Core.World.Combat;
using DarkSun.Core.World.PartyScreens;

namespace DarkSun.Core.World.Inventory;

/// <summary>
/// The inventory cells 4 to 47 and their controls: control 11216 is cell 4, so a cell's control is
/// the cell plus <see cref="SecondaryOwnerCells.ControlBase"/>.
/// </summary>
public sealed class InventoryCells(GameWorld world)
{
    private const int FirstCell = 4, CellsEnd = 48, QuantityWord = 2;

    public static int ControlOfCell(int cell) => cell + SecondaryOwnerCells.ControlBase;

    public static int CellOfControl(int control) => control - SecondaryOwnerCells.ControlBase;

    public static bool IsCellControl(int control) => CellOfControl(control) is >= FirstCell and < CellsEnd;

    /// <summary>Rebuilds the cell map for the actor.</summary>
    public void Build(short actor) => world.Inventory.Rebuild(actor);

    /// <summary>The item record in a cell, or -1 when the cell is empty.</summary>
    public int ItemAt(int cell)
    {
        // Cells 30-35 show the secondary owner's goods; every other cell the selected member's.
        int first = SecondaryOwnerCells.FirstDisplayCell;
        if (cell >= first && cell < first + SecondaryOwnerCells.Cells)
        {
            var secondary = world.SecondaryCells;
            short shown = secondary.CellNodes[cell - first];
            return shown < 0 || secondary.Graph is null ? -1 : ObjectGraphs.Node(secondary.Graph, shown).Index;
        }
        var state = world.Inventory.State;
        short node = state.CellMap[cell];
        return node < 0 ? -1 : ObjectGraphs.Node(state.CharacterGraphs[state.SelectedActor], node).Index;
    }

    /// <summary>The stack count of an item, word 2 of its record.</summary>
    public int Quantity(int item) => CombatRecords.Word(world.CombatRecords.Item(item), QuantityWord);
}
