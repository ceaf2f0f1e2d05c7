using DarkSun.Core.Frontend;
using DarkSun.Core.World.Combat;

namespace DarkSun.Core.World.Inventory;

/// <summary>The per-frame double buffer of ACTION.C: the edge and the portrait (sub_255B8 perform
/// 0x17 and 0x15).</summary>
///
/// <remarks>
/// The engine clears and blits a plain copy into <c>g_engineArea</c> it reaches through the view's
/// gameplay member at <c>this + 0x6F</c> (INTRO.C:601) and falls back to a class-4 view's
/// <c>g_windowSurface</c> at <c>this + 0x93</c> (INTRO.C:198, :603), and the swap of
/// <c>g_framebuffer</c> and those planes is the host frame's.
/// </remarks>
public sealed class PartyPortraits
{
    /// <summary>The frame of the edge to draw (EXT.C <c>MemberCall1_0_0_Bitmap(PW+0x12, PH+0x12, 3)</c>).</summary>
    public const int FramePicture = 3;

    /// <summary>The offset added to a combatant's picture to reach its portrait bitmap.</summary>
    public const int PortraitBase = 18;

    /// <summary>Added to both coordinates of the edge (EXT.C:232A–2332).</summary>
    private const int FrameOffset = 18;

    /// <summary>The portrait's centre relative to the panel's corner.</summary>
    private const int PortraitX = 63;
    private const int PortraitY = 78;

    /// <summary>EXT.C:233D–2340 – reads the 16-bit picture at record offset 24.</summary>
    private const int PictureAt = 24;
    private readonly PieceBitmaps _pieces;

    /// <summary>Segment 3B6A's <c>3B6A:0034</c> edge and <c>3B6A:003C</c> portrait (EXT.C <c>0x02C4</c>)
    /// – <c>null</c> until the selector is shown.</summary>
    public GuiControls? Window { get; set; }

    public GameWorld World { get; }

    public PartyPortraits(GameWorld world, PieceBitmaps pieces)
    {
        _pieces = pieces ?? throw new ArgumentNullException(nameof(pieces));
        World = world ?? throw new ArgumentNullException(nameof(world));
    }

    /// <summary>EXT.C:2329–2332 – the edge offset by eighteen from the panel's own corner.</summary>
    public void DrawFrame()
    {
        (int left, int top) = CellRectangles.PanelCorner(RequiredWindow);
        // With the panel corner at (100, 50), the edge is drawn at (118, 68).
        _pieces.Draw(FramePicture, (short)(left + FrameOffset), (short)(top + FrameOffset), 0);
    }

    /// <summary>EXT.C:233D–2347.</summary>
    public void DrawPortrait()
    {
        // The inventory's selected seat, read on every call, so the portrait follows a change of
        // selection.
        short seat = World.Inventory.State.SelectedActor;
        CombatRecords records = World.CombatRecords;
        // A zero character word 16 marks an empty seat, and nothing is drawn.
        if (CombatRecords.Word(records.Character(seat), 16) == 0)
            return;

        (int left, int top) = CellRectangles.PanelCorner(RequiredWindow);
        // The picture word at offset 24 plus 18 is the bitmap index, centred at the corner plus
        // (63, 78). Picture 4 draws bitmap 22.
        _pieces.DrawCentred((short)(CombatRecords.Word(records.Combatant(seat), PictureAt) + FrameOffset), (short)(left + PortraitX), (short)(top + PortraitY), 0);
    }

    /// <summary>
    /// Throws until Window is set, so neither draw works before the selector is shown.
    /// </summary>
    private GuiControls RequiredWindow => Window
        ?? throw new InvalidOperationException("The inventory window is not open (3B6A:003C is null).");
}
