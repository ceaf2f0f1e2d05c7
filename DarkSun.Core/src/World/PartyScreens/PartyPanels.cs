using DarkSun.Core.Frontend;
using DarkSun.Core.World.Combat;
using DarkSun.Core.World.Inventory;
using DarkSun.Core.World.Powers;

namespace DarkSun.Core.World.PartyScreens;

/// <summary>The effect screen's draw.</summary>
public sealed class EffectScreenDraw(GameWorld world, PartyPanel panel, Action<int, int, int, int> drawPicture)
{
    /// <summary>The plate picture.</summary>
    public const int Picture = 20075;

    /// <summary>The plate's centring.</summary>
    public const int Centring = 1;

    /// <summary>Plate x.</summary>
    public const int PictureX = 0x140;

    /// <summary>Plate y.</summary>
    public const int PictureY = 0x0B;

    /// <summary>Text line before the name.</summary>
    public const int InactiveText = 0x230E;

    private GameWorld World { get; } = world ?? throw new ArgumentNullException(nameof(world));
    private PartyPanel Panel { get; } = panel ?? throw new ArgumentNullException(nameof(panel));
    private Action<int, int, int, int> DrawPicture { get; } = drawPicture ?? throw new ArgumentNullException(nameof(drawPicture));

    /// <summary>Draws the screen onto a window canvas.</summary>
    public int Draw(IWindowCanvas window)
    {
        ArgumentNullException.ThrowIfNull(window);
        Panel.DrawMembers(window);
        // The plate is drawn after the members and before the effect list, so the list lands on
        // top of it.
        DrawPicture(Picture, Centring, PictureX, PictureY);
        short actor = World.Inventory.State.SelectedActor;
        // Effects are listed only when the selected actor's character word at +0x10 is nonzero.
        // The plate and the name are drawn either way.
        if (CombatRecords.Word(World.CombatRecords.Character(actor), 0x10) != 0)
        {
            World.EffectScreen.Draw();
        }

        Panel.DrawName(window, InactiveText);
        return 0;
    }
}

/// <summary>The spell-group screen's draw.</summary>
/// <remarks>The member needs a nonzero <c>+0x10</c> before it lists anything.</remarks>
public sealed class SpellScreenDraw(GameWorld world, PartyPanel panel, Action<int, int, int, int> drawPicture)
{
    /// <summary>The group block.</summary>
    public const int Picture = 0x4E70;

    /// <summary>Centring.</summary>
    public const int Centring = 1;

    /// <summary>Plate x.</summary>
    public const int PictureX = 0x140;

    /// <summary>Plate y.</summary>
    public const int PictureY = 0x0B;

    /// <summary>Text line before the name.</summary>
    public const int InactiveText = 0x312F;

    private GameWorld World { get; } = world ?? throw new ArgumentNullException(nameof(world));
    private PartyPanel Panel { get; } = panel ?? throw new ArgumentNullException(nameof(panel));
    private Action<int, int, int, int> DrawPicture { get; } = drawPicture ?? throw new ArgumentNullException(nameof(drawPicture));

    /// <summary>Draws the screen onto a window canvas.</summary>
    public int Draw(IWindowCanvas window)
    {
        ArgumentNullException.ThrowIfNull(window);
        Panel.DrawMembers(window);
        DrawPicture(Picture, Centring, PictureX, PictureY);
        short actor = World.Inventory.State.SelectedActor;
        if (CombatRecords.Word(World.CombatRecords.Character(actor), 0x10) != 0)
        {
            // The list is rebuilt on every draw, before the group picture.
            World.SpellScreenView.BuildList();
            World.SpellScreenView.DrawGroupPicture();
        }

        Panel.DrawName(window, InactiveText);

        // Unlike the effect screen's draw, this one refreshes the window itself.
        window.Refresh();
        return 0;
    }
}
