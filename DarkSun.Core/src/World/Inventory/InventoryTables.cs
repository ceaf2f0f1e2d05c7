namespace DarkSun.Core.World.Inventory;

/// <summary>
/// The inventory's tables in the EXE's data segment: its messages, the worn cells' slot classes
/// and names, and the load limits by strength.
/// </summary>
public sealed class InventoryTables
{
    /// <summary>
    /// The three tables' near offsets are not in the code; these are chosen values. Slot classes
    /// are one byte per worn cell 4-17, names one near offset every four bytes, and load limits
    /// <see cref="LoadColumns"/> words per strength.
    /// </summary>
    private const int SlotClasses = 0x1700, CellNames = 0x1710, LoadLimits = 0x1748;

    private const int FirstWornCell = 4, LoadColumns = 2;

    private readonly PartsData _data;

    private InventoryTables(PartsData data) => _data = data;

    /// <summary>Reads the tables through the EXE's data segment.</summary>
    public static InventoryTables FromExecutable(byte[] exe) => new(PartsData.FromExecutable(exe));

    /// <summary>A message at a near offset of the data segment.</summary>
    public string Text(int offset) => _data.Text(offset);

    /// <summary>The slot class a worn cell takes, compared with template byte 9.</summary>
    public int SlotClass(int cell) => (sbyte)_data.Word(SlotClasses + cell - FirstWornCell);

    /// <summary>The weight a strength can carry, from one column of its row.</summary>
    public int LoadLimit(int strength, int column) => (short)_data.Word(LoadLimits + (strength * LoadColumns + column) * 2);

    /// <summary>The name an empty worn cell shows.</summary>
    public string CellName(int cell) => _data.Texts(CellNames + (cell - FirstWornCell) * 4, 1)[0];
}
