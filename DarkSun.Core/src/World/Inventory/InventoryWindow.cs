namespace DarkSun.Core.World.Inventory;

/// <summary>The drawing the inventory window asks of its presentation.</summary>
public interface IInventoryPresentation
{
    void Message(string text);
    /// <summary>
    /// Frame and item are drawn by separate calls on the same cell index.
    /// </summary>
    void DrawCellFrame(int cell, int bitmap);
    void DrawCellItem(int cell);
    void DrawPortraits(int actor);
}

/// <summary>The host of the item details view.</summary>
public interface IItemDetailsHost
{
    /// <summary>
    /// ItemPicture takes an item, while Icon and Description take ids.
    /// </summary>
    IPieceBitmap ItemPicture(int item);
    IPieceBitmap Icon(int id);
    string Description(int id);
    void SetMode(int mode);
    IWindowCanvas OpenDescriptionWindow(int x, int y);
    void SetControlCallback(IWindowCanvas window, int control, int mask);
}
