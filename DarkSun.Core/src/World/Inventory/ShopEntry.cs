using DarkSun.Core.Objects;

namespace DarkSun.Core.World.Inventory;

/// <summary>Ending a dialog with a shopkeeper selector opens it for the player (NPC.C:2B5C →
/// scripts.c branch 3 → SELABORT.C:OpenInventory, selector 0xFFFF).</summary>
public sealed class ShopEntry
{
    public ShopEntry(GameWorld world)
    {
        World = world ?? throw new ArgumentNullException(nameof(world));
    }

    public GameWorld World { get; }

    /// <param name="selector">The operand of a branch-3 script test: the reference of the shop
    /// whose window follows it in PAGE[1], or negative for the default window (selector 0).</param>
    public bool Open(int selector)
    {
        int start = 0;
        // The search starts from 0 each time; NoOperand means no match, and no window opens.
        int result = World.Objects.Next(ref start, selector);
        if (result == GameWorld.NoOperand)
            return false;

        // The shop opens for the selected actor, with the found reference as its second owner.
        World.Screens.OpenInventory(World.Registers.SelectedActor, (short)result);
        return true;
    }
}
