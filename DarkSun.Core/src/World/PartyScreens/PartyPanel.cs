using DarkSun.Core.Frontend;
using DarkSun.Core.World.Inventory;

namespace DarkSun.Core.World.PartyScreens;

using DarkSun.Core.Objects;
using DarkSun.Core.World.Combat;
using System;

/// <summary>
/// The party members panel. Each member has a cell with its portrait, hit points,
/// status and psionic points; the two columns hold the members whose slot is even and
/// odd and the two rows the members in the upper and lower half of the party. A
/// member whose hit points carry the mark flag has its mark control set, the members
/// other than the selected one are drawn in another colour and the name of the
/// caption line belongs to the selected member.
/// </summary>
public sealed class PartyPanel
{
    /// <summary>The screen columns of the cells with an odd and with an even slot.</summary>
    public const int OddColumn = 105;
    /// <summary>
    /// Odd slots take the right column. Slots 0 and 2 share the left one.
    /// </summary>
    public const int EvenColumn = 54;

    /// <summary>The screen rows of the top of the cells of the two rows.</summary>
    public const int LowerRow = 90;
    /// <summary>
    /// Slots 0 and 1 take the upper row, and slots 2 and 3 the lower one.
    /// </summary>
    public const int UpperRow = 30;

    /// <summary>The first portrait control of the cells.</summary>
    public const int PortraitControl = 0x2C24;

    /// <summary>The first mode button control of the cells.</summary>
    public const int ModeRow = 0x2C2D;

    /// <summary>The first mark control of the cells.</summary>
    public const int MarkRow = 0x2C31;

    /// <summary>The text box of the caption name and the control of its header.</summary>
    public const int NameBox = 0xFA3;
    public const int HeaderControl = 0x2C36;

    /// <summary>The colour of the text of a member that is not selected, of the psionic
    /// points and of the panel.</summary>
    public const int OtherColor = 0x34;
    public const int PointsColor = 39;
    public const int PanelColor = 0x2F;

    /// <summary>The offsets from the upper corner of a cell to the member's picture, to
    /// the hit point value, to the status and to the psionic points.</summary>
    private const int PortraitDown = 10;
    /// <summary>
    /// The psionic points use the hit point column offset, drawn 7 pixels lower (40 against 33).
    /// </summary>
    private const int HitPointsRight = 13;
    private const int HitPointsDown = 33;
    private const int StatusLeft = 13;
    private const int StatusDown = 47;
    private const int PointsDown = 40;

    /// <summary>The flag of the hit points record that sets the member's mark.</summary>
    private const byte MarkedFlag = 0x20;

    /// <summary>The record offsets of the hit points, their flags and the name, and the
    /// length of the name.</summary>
    private const int HitPoints = 16;
    private const int HitPointsFlags = 33;
    private const int CombatantName = 40;
    private const int NameLength = 18;
    private readonly GameWorld _world;
    private readonly PortraitBox _portraits;

    public PartyPanel(GameWorld world, PortraitBox portraits)
    {
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _portraits = portraits ?? throw new ArgumentNullException(nameof(portraits));
    }

    /// <summary>
    /// The party interface data (its text and its tables).
    /// </summary>
    private PartsData Data =>
        _world.InterfaceData ??
        throw new InvalidOperationException("The interface data is not loaded (LoadExecutableTables).");

    /// <summary>
    /// The screen position of the cell of a member.
    /// </summary>
    /// <param name="slot">The member.</param>
    /// <returns>The column and row of the cell.</returns>
    public static (int Column, int Row) Cell(int slot) =>
        ((slot & 1) != 0 ? OddColumn : EvenColumn, slot > 1 ? LowerRow : UpperRow);

    /// <summary>
    /// Draws the members panel on the window it is given.
    /// </summary>
    /// <param name="window">The window to draw on.</param>
    public void DrawMembers(IWindowCanvas window)
    {
        ArgumentNullException.ThrowIfNull(window);

        CombatRecords records = _world.CombatRecords;
        var active = _world.Inventory.State.SelectedActor;
        var numbers = new SheetNumbers(Data);
        for (var member = 0; member < 4; member++)
        {
            var controls = window.Controls;
            // Zero hit points mark an empty slot.
            if (CombatRecords.Word(records.Character(member), HitPoints) == 0)
            {
                // An empty slot resets its portrait, mode and mark controls.
                controls.SetState(PortraitControl + member, 1);
                controls.SetState(PortraitControl + member, 0);
                controls.SetState(ModeRow + member, 1);
                controls.SetState(MarkRow + member, 1);
                continue;
            }

            Span<byte> combatant = records.Combatant(member);
            Span<byte> character = records.Character(member);
            // A set flag puts the mark control in state 4. A clear flag leaves the control as it
            // was.
            if ((combatant[HitPointsFlags] & MarkedFlag) != 0)
                controls.SetState(MarkRow + member, 4);
            // The selected member draws in the colour already set, which after the first cell is
            // PanelColor from the end of the previous cell.
            if (active != member) window.SetTextColor(OtherColor);
            (int column, int row) = Cell(member);
            _portraits.Draw(combatant, column, row + PortraitDown);
            numbers.HitPoints(window, character, combatant, column + HitPointsRight, row + HitPointsDown, 0xFF);
            _world.StatusText.Draw(member, column - StatusLeft, row + StatusDown);
            window.SetTextColor(PointsColor);
            numbers.PsionicPoints(window, character, combatant, column + HitPointsRight, row + PointsDown, 0xFF);
            // Restored last, so the next cell and later drawing start from the panel colour.
            window.SetTextColor(PanelColor);
        }
    }

    /// <summary>
    /// Draws the caption line with the name of the selected member.
    /// </summary>
    /// <param name="window">The window to draw on.</param>
    /// <param name="inactiveText">The text shown when the slot is empty.</param>
    public void DrawName(IWindowCanvas window, int inactiveText)
    {
        ArgumentNullException.ThrowIfNull(window);

        CombatRecords records = _world.CombatRecords;
        var active = _world.Inventory.State.SelectedActor;
        // An empty selected slot shows the resource text instead of a name. The name is read from
        // at most 18 bytes and ends at its terminator.
        var character = CombatRecords.Word(records.Character(active), HitPoints) != 0
            ? GameText.CString(records.Combatant(active)[CombatantName..(CombatantName + NameLength)])
            : Data.Text(inactiveText);

        window.SetTextBox(NameBox, character);
        // The box and the header show the same text.
        _world.HudText.DrawHeader(window, HeaderControl, character);
    }
}
