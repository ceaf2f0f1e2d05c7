namespace DarkSun.Core.World.Inventory;

/// <summary>
/// The headless presentation: every call returns at once and draws nothing.
/// (ARCHITECTURE.md §3, §8.4)
/// </summary>
public sealed class NullInventoryPresentation : IInventoryPresentation
{
    /// <summary>
    /// One shared instance; the class holds no state.
    /// </summary>
    public static NullInventoryPresentation Instance { get; } = new();

    public void Message(string text)
    {
    }

    public void DrawCellFrame(int cell, int bitmap)
    {
    }

    public void DrawCellItem(int cell)
    {
    }

    public void DrawPortraits(int actor)
    {
    }
}
