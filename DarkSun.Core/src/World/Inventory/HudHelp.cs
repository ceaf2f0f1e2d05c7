/*
 * Handles pointer messages for the HUD strip by finding the strip control under the pointer and
 * writing that control's help line into the description control through HudText, or clearing that
 * line. Callback routes each message. Scan checks the strip rectangle, then the portrait, leader
 * and computer buttons, then the screen, stat and power ranges. Describe picks the text by id
 * range. Hovering is shared state: Scan sets it when a point lands inside the strip, a kind-2
 * message on the strip clears it, and move messages are ignored while it is false.
 */
using DarkSun.Core.Frontend;
using DarkSun.Core.Text;
using DarkSun.Core.World.Combat;

namespace DarkSun.Core.World.Inventory;

/// <summary>Describes and scans the HUD strip, and clears the mode-10 description.</summary>
public sealed class HudHelp
{
    private HudText _text;

    public const int StripControl = 11200;
    public const int HoverControl = 11269;

    /// <summary>
    /// Portrait, leader and computer buttons are four consecutive ids each (11201-11204,
    /// 11205-11208, 11209-11212), so a member index is the id minus its range's first id.
    /// </summary>
    private const int FirstPortrait = 11201;

    private const int FirstLeaderButton = 11205;
    private const int FirstComputerButton = 11209;
    private const int LastStripButton = 11212;
    private const int FirstScreenButton = 10213;
    private const int LastScreenButton = 10219;
    private const int FirstStatButton = 11261;
    private const int LastStatButton = 11266;
    private const int FirstPowerButton = 11267;
    private const int LastPowerButton = 11268;
    /// <summary>
    /// The first screen button and all stat buttons describe only while World.SceneMode equals this
    /// value; otherwise the old description stays.
    /// </summary>
    private const int SceneSuspended = 2;

    /// <summary>PARTY.C:1653 - `ui.0 != 0x3`. The hover callback takes the pointer position.</summary>
    private const int MoveMessage = 3;

    /// <summary>`GUI_S_POINTER` at frame 6 (PARTY.C:1653-1654).</summary>
    private const int PointerAt = 6;
    /// <summary>
    /// Bits of combatant byte 33 read by ComputerLine; AppendLimit caps the joined computer-control
    /// text.
    /// </summary>
    private const int LockedFlag = 64;
    private const int ComputerFlag = 32;
    private const int AppendLimit = 30;

    /// <summary>
    /// Text ids in the interface data; ScreenHelp starts a run of seven lines and StatHelp a run of
    /// three.
    /// </summary>
    private const int ScreenHelp = 0x3272;
    private const int StatHelp = 0x328E;
    private const int SelectFormat = 0x1A7F;
    private const int PressRight = 0x1A8A;
    private const int LeaderFormat = 0x1AA3;
    private const int MakeLeaderFormat = 0x1AB1;
    private const int Inactive = 0x1AC1;
    private const int ComputerControl = 0x1AD4;
    private const int Locked = 0x1AE9;
    private const int On = 0x1AA0;
    private const int Off = 0x1AF1;

    /// <summary>`P_HELP`, icodes 31/32 (CRP:4688-4697).</summary>
    public HudHelp(GameWorld world, HudText text)
    {
        _text = text;
        World = world ?? throw new ArgumentNullException(nameof(world));
    }

    /// <summary>The loaded GAME world.</summary>
    public GameWorld World { get; }

    /// <summary>`P_HOVER`: true while the pointer is inside the strip (CRP:4809).</summary>
    public bool Hovering { get; set; }

    /// <summary>`P_EXIND`: the inventory window is passive-open (CRP:3686).</summary>
    public bool InventoryWindowOpen { get; set; }

    /// <summary>`P_EXSTR`: the selected power's first help line, null when unknown (CRP:3707).</summary>
    public string? FirstPowerHelp { get; set; }

    /// <summary>`P_EXSTR2`: the selected power's second help line (CRP:3712).</summary>
    public string? SecondPowerHelp { get; set; }

    /// <summary>`fun_2000:171E`: the seg002 clear used on the inventory-open path (CRP:3722).</summary>
    public Action<IWindowCanvas, int>? ClearDescription { get; set; }

    /// <summary>
    /// Throws on first use before the interface data is loaded, so any Describe branch needing text
    /// fails instead of drawing nothing.
    /// </summary>
    private PartsData Data => World.InterfaceData
        ?? throw new InvalidOperationException("The interface data is not loaded (LoadExecutableTables).");

    private IWindowCanvas Hud => _text.Window
        ?? throw new InvalidOperationException("The main window is not set (DS:11A4 is null).");

    /// <summary>`P_HELP` (PARTY.C:1643-1823). Always returns 0.</summary>
    public int Callback(ReadOnlySpan<short> message)
    {
        var hud = Hud;
        int x;
        int y;
        if (message[0] == MoveMessage)
        {
            if (!Hovering)
            {
                return 0;
            }

            (x, y) = hud.PointerPosition();
            // A move that stays inside the hover control is ignored, so the description is
            // rescanned only once the pointer moves outside it.
            hud.Controls.GetRectangle(HoverControl, out var bounds);
            if (Holds(hud, bounds, x, y))
            {
                return 0;
            }
        }
        else
        {
            // Non-move messages are keyed on word 2: kind 2 ends hovering, kind 64 closes item
            // details, kind 4 carries its own point; any other kind does nothing.
            switch ((ushort)message[2])
            {
                case 2:
                {
                    if (message[1] != StripControl)
                    {
                        return 0;
                    }

                    Hovering = false;
                    // With the inventory window open and an item held, the held item's description
                    // replaces the clear.
                    if (InventoryWindowOpen && World.ItemTrade.HasHeldItem)
                    {
                        World.ItemHover.Describe(0);
                    }
                    else
                    {
                        (ClearDescription ?? World.CommandBar.ClearHelp)(hud, HudText.DescriptionControl);
                    }

                    return 0;
                }

                case 64:
                    if (World.ItemUse.DetailsOpen && message[1] == StripControl)
                    {
                        World.ItemUse.CloseDetails();
                    }

                    return 0;

                case 4:
                    break;

                default:
                    return 0;
            }

            // Kind 4 scans at the point in words 6 and 7 rather than the current pointer position.
            x = message[6];
            y = message[7];
        }

        Scan(hud, x, y);
        return 0;
    }

    /// <summary>`d600 + d20c .. d6f8 + d210`: find which strip control holds the point.</summary>
    private void Scan(IWindowCanvas hud, int x, int y)
    {
        // A nonzero result means the strip rectangle could not be read; the scan then neither
        // describes nor clears.
        if (hud.Controls.GetRectangle(StripControl, out var stripRectangle) != 0)
        {
            return;
        }

        var found = false;
        var control = StripControl;

        // d626-d651: the main strip.
        if (Holds(hud, stripRectangle, x, y))
        {
            Hovering = true;
            control = FirstPortrait;

            // Stops at the first hit; a control whose rectangle can't be read also ends the walk,
            // leaving found false so the later ranges are still tried.
            for (; control <= LastStripButton; control++)
            {
                if (hud.Controls.GetRectangle(control, out var rectangle) != 0)
                {
                    break;
                }

                if (Holds(hud, rectangle, x, y))
                {
                    found = true;
                    break;
                }
            }

            // d658 / d6a0 / d6dc: screens, stats, powers keep the last hit.
            if (!found)
            {
                // Each later range runs only when nothing earlier hit, so a point inside both a
                // strip button and a screen button gets the strip button.
                found = ScanLast(hud, FirstScreenButton, LastScreenButton, x, y, ref control);
            }

            if (!found)
            {
                found = ScanLast(hud, FirstStatButton, LastStatButton, x, y, ref control);
            }

            if (!found)
            {
                found = ScanLast(hud, FirstPowerButton, LastPowerButton, x, y, ref control);
            }
        }

        // d6f0: nothing hit; a passive-open inventory window keeps its description.
        if (!found)
        {
            // With the inventory window passive-open, a miss leaves its description in place
            // instead of clearing.
            if (!InventoryWindowOpen)
            {
                (ClearDescription ?? World.CommandBar.ClearHelp)(hud, HudText.DescriptionControl);
            }

            return;
        }

        Describe(hud, control);
    }

    private static bool ScanLast(IWindowCanvas hud, int first, int last, int x, int y, ref int control)
    {
        var found = false;
        // The loop does not stop at a hit, so with overlapping rectangles the highest id wins:
        // hits on 11261 and 11262 leave control at 11262. A read failure ends the range early but
        // keeps any earlier hit.
        for (var next = first; next <= last; next++)
        {
            if (hud.Controls.GetRectangle(next, out var rectangle) != 0)
            {
                break;
            }

            if (Holds(hud, rectangle, x, y))
            {
                control = next;
                found = true;
            }
        }

        return found;
    }

    /// <summary>
    /// Control rectangles are window-relative, so the window's Left and Top are subtracted from the
    /// point first: a window at 10,150 turns point 60,160 into 50,10.
    /// </summary>
    private static bool Holds(IWindowCanvas hud, GuiRectangle rectangle, int x, int y) =>
        GuiGeometry.InRectangle(
            rectangle.Left,
            rectangle.Top,
            rectangle.Right,
            rectangle.Bottom,
            x - hud.Left,
            y - hud.Top);

    /// <summary>`d6f8` onward, keyed on the found control id (PARTY.C:1656 onward).</summary>
    private void Describe(IWindowCanvas hud, int control)
    {
        string text;
        if (control == FirstScreenButton)
        {
            if (World.SceneMode != SceneSuspended)
            {
                return;
            }

            text = Data.Texts(ScreenHelp, 7)[0];
        }
        else if (control is > FirstScreenButton and <= LastScreenButton)
        {
            text = Data.Texts(ScreenHelp, 7)[control - FirstScreenButton];
        }
        else if (control is >= FirstStatButton and <= LastStatButton)
        {
            if (World.SceneMode != SceneSuspended)
            {
                return;
            }

            text = Data.Texts(StatHelp, 3)[(control - FirstStatButton) / 2];
        }
        else if ((uint)(control - FirstPowerButton) <= 1)
        {
            // e6cc-e6e5 (SMLO.C:3397): the power's cached effect line when one is set, else the plain clear.
            var selected = control == FirstPowerButton ? FirstPowerHelp : SecondPowerHelp;
            if (selected is null)
            {
                // d88c-d89b: a cleared line walks to seg002:171E, the plain clear.
                (ClearDescription ?? World.CommandBar.ClearHelp)(hud, HudText.DescriptionControl);
                return;
            }

            text = selected;
        }
        else
        {
            // e700-e722 and onward: the member lines.
            text = control < FirstLeaderButton
                ? PortraitLine(control - FirstPortrait)
                : control < FirstComputerButton
                    ? LeaderLine(control - FirstLeaderButton)
                    : ComputerLine(control - FirstComputerButton);
        }

        // The description drawer skips text whose character sum matches the last drawn one, so
        // repeated hovers over one control don't redraw.
        _text.DrawDescription(hud, HudText.DescriptionControl, text);
    }

    /// <summary>`fun_1000:4C88(member) != 0` - the slot has a live character (UI.C:2568-2593).</summary>
    private bool Present(int member) => CombatRecords.Word(World.CombatRecords.Character(member), 0x10) != 0;

    /// <summary>The first item of `fun_1000:55DC(member)`, the combatant slot (UI.C:2572-2576).</summary>
    private string MemberName(int member) => GameText.CString(World.CombatRecords.Combatant(member)[40..]);

    /// <summary>`fun_2000:1456` (SMLO.C:2952-2978): portrait empty/press-right/name/select.</summary>
    private string PortraitLine(int member)
    {
        // A slot without a live character shows the press-right text rather than a name.
        if (!Present(member))
        {
            return Data.Text(PressRight);
        }

        // The member already selected in the inventory state gets its bare name; any other gets
        // the select format filled with its name.
        return World.Inventory.State.SelectedActor == member
            ? MemberName(member)
            : PrintfFormatter.Format(Data.Text(SelectFormat), MemberName(member));
    }

    /// <summary>`fun_2000:143F` (SMLO.C:2935-2952): the leader line, or INACTIVE.</summary>
    private string LeaderLine(int member)
    {
        if (!Present(member))
        {
            return Data.Text(Inactive);
        }

        // The leader choice compares against the register's selected actor, not the inventory
        // state's, to pick the leader or make-leader format.
        return PrintfFormatter.Format(
            Data.Text(World.Registers.SelectedActor == member ? LeaderFormat : MakeLeaderFormat),
            MemberName(member));
    }

    /// <summary>`fun_2000:14AF` (SMLO.C:3005-3039): the computer-control line, locked and ON/OFF.</summary>
    private string ComputerLine(int member)
    {
        if (!Present(member))
        {
            return Data.Text(Inactive);
        }

        // Byte 33 of the combatant record holds the locked and computer-control bits tested below.
        var state = World.CombatRecords.Combatant(member)[33];
        var text = Data.Text(ComputerControl);

        if ((state & LockedFlag) != 0)
        {
            text = BoundedText.Append(text, Data.Text(Locked), AppendLimit);
        }

        // ON or OFF is appended after the optional locked text, each append capped at AppendLimit,
        // so a long locked text can cut the ON/OFF short.
        return BoundedText.Append(text, Data.Text((state & ComputerFlag) != 0 ? On : Off), AppendLimit);
    }
}
