using DarkSun.Core.Frontend;
using DarkSun.Core.Text;
using DarkSun.Core.World.Combat;

namespace DarkSun.Core.World.Inventory;

/// <summary>
/// The strip's description, header, level, and caption drawing: `load_object`.
/// </summary>
public sealed class HudText
{
    /// <summary>`OBJ_DESCRIP`: the amber command-bar description line (CRP:105).</summary>
    public const int DescriptionControl = 0x2C06;

    /// <summary>`OBJ_LEVEL`: the character level control, `gui_percent` (fsys.dat GAME entry 13).</summary>
    public const int LevelControl = 0x2C38;

    /// <summary>`OBJ_INFO`: portrait icon, name, and "Press right" info controls (CRP:104).</summary>
    public const int FirstPortraitControl = 0x2C24;

    /// <summary>`sx40`: the description is cut to 30 characters (CRP:156).</summary>
    private const int MaxDescription = 30;

    /// <summary>`sx34`: the appended description capacity (CRP:156).</summary>
    private const int DescriptionLimit = 31;

    /// <summary>`draw_header`: a header is cut to 21 characters.</summary>
    private const int HeaderLimit = 21;

    /// <summary>The caption center lies 0x57 right of the control's left edge.</summary>
    private const int CaptionOffset = 0x57;

    private const int CaptionForeground = 0x1B;
    private const int CaptionShade = 0x11;
    private const int CaptionFill = 0x15;
    private const int CaptionFormat = 0x1CEA;

    /// <summary>`fun_1000:088B(5, nscale(4)->color1)` (SMLO.C:5042).</summary>
    private const int HeaderColor = 5;

    private const int HeaderMode = 4;
    private const int Selected = 4;
    private const int Unselected = 5;

    /// <summary>The level format text (CRP:1903).</summary>
    private const int LevelFormat = 0x1BF6;

    /// <summary>IGpp DS:0x01AC: 6794, the "Press right" line (CRP:1903).</summary>
    private const int DefaultText = 6794;

    /// <summary>`load_object(..., &vu)` (CRP:1903-1907).</summary>
    public HudText(GameWorld world) => World = world ?? throw new ArgumentNullException(nameof(world));

    /// <summary>`vu` (CRP:156).</summary>
    public short DescriptionSum { get; set; }

    /// <summary>`vw` (CRP:157).</summary>
    public short DescriptionWidth { get; set; }

    /// <summary>`vx` (CRP:158).</summary>
    public bool DescriptionIsDefault { get; set; }

    /// <summary>`vz`, the level or stat-improvement count (CRP:160).</summary>
    public sbyte LevelOrPicks { get; set; }

    /// <summary>The loaded GAME world.</summary>
    public GameWorld World { get; }

    /// <summary>`vv`: descriptions and headers draw into the main window (CRP:157 `vv = (int *) ui`).</summary>
    public IWindowCanvas? Window { get; set; }

    private PartsData Data => World.InterfaceData
        ?? throw new InvalidOperationException("The interface data is not loaded (LoadExecutableTables).");

    private IWindowCanvas Hud => Window
        ?? throw new InvalidOperationException("The main window is not set (DS:11A4 is null).");

    /// <summary>`(*ObjectOps->control)(0x49, OBJ_DESCRIP, 35, vs)` plus `draw_description` (CRP:98-161).</summary>
    public void DrawDescription(IWindowCanvas window, int control, string text)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(text);

        // The cut comes before the sum, so characters past 30 never affect the change check.
        if (text.Length > MaxDescription)
        {
            text = text[..MaxDescription];
        }

        // Each character counts as its low byte read signed: 'A' adds 65 and a character 0xE9 adds
        // -23, so "AB" sums to 131.
        var sum = 0;
        foreach (var character in text)
        {
            // C `char` is signed; the sums wrap.
            sum += unchecked((sbyte)character);
        }

        // An unchanged text is not drawn again (CRP:114).
        if (DescriptionSum == unchecked((short)sum))
        {
            return;
        }

        // Only the sum is kept, so any text with an equal sum counts as unchanged.
        DescriptionSum = unchecked((short)sum);

        var capped = ToUpper(BoundedText.Append(string.Empty, text, DescriptionLimit));

        window.Controls.GetRectangle(control, out var rectangle);
        // The band cleared is the previous text's width from the cache. The new width is stored
        // only after drawing, for the next call.
        DrawCaption(window, capped, rectangle.Left + CaptionOffset, rectangle.Top, CaptionForeground, CaptionShade, CaptionFill, DescriptionWidth);
        DescriptionWidth = (short)window.TextWidth(capped);
    }

    /// <summary>`draw_header` (CRP:127-133) and `DETAIL.C draw_actor_name`: `strupr`, 21 characters.</summary>
    public void DrawHeader(IWindowCanvas window, int control, string name)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(name);

        var capped = BoundedText.Append(string.Empty, name, HeaderLimit);

        window.SetMode(HeaderMode);
        window.Colors.Set(HeaderColor, (short)window.TextColor);

        // `strupr(nstr)` in draw_header (CRP:178).
        window.SetControlText(control, ToUpper(capped));
        window.SetMode(HeaderMode);
    }

    /// <summary>`gui_caption` (SMLO.C:4941-5004): center-aligned drawing over a cleared band.</summary>
    public void DrawCaption(
        IWindowCanvas window,
        string text,
        int centerX,
        int y,
        int foreground,
        int shade,
        int fill,
        int clearWidth)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(text);

        // The clear rectangle is `center ± nwidth/2` with the incoming nwidth - which may be the last
        // cached width (CRP:156-157).
        var clear = clearWidth;
        // The band spans rows y+1 to y+8 around the center: with centerX 100 and width 40 it
        // clears x 80 to 120.
        window.FillRectangle(centerX - clear / 2, y + 1, centerX + clear / 2, y + 8, fill);

        var width = window.TextWidth(text);
        window.FormatText(centerX - width / 2, y, Data.Text(CaptionFormat), 0, 255, 254, foreground, 20, shade, text);

        // The presented area covers the wider of the cleared band and the new text, so both
        // shorter and longer text get shown.
        if (width > clear)
        {
            clear = width;
        }

        // Presenting uses screen coordinates, hence the window origin; the fill and text calls
        // above are window-relative.
        window.Present(centerX + window.Left - clear / 2, y + window.Top + 1, centerX + window.Left + clear / 2, y + window.Top + 8);
        // Drawing any caption clears the default flag, even when the text drawn is the default
        // line.
        DescriptionIsDefault = false;
    }

    /// <summary>Writes the level or stat-improvement count into the level control (CRP:1961).</summary>
    public void DrawLevel()
    {
        var window = Hud;
        window.SetControlText(LevelControl, PrintfFormatter.Format(Data.Text(LevelFormat), LevelOrPicks));
        window.Refresh();
    }

    /// <summary>Portrait `down` sets member `vb`; the portraits redraw only when the previous and new
    /// members differ (CRP:2357-2361).</summary>
    public void SelectPortrait(int control)
    {
        var state = World.Inventory.State;
        // The member is the offset from the first portrait control, so 0x2C26 gives member 2.
        var member = unchecked((short)unchecked((ushort)control - FirstPortraitControl));
        if (state.SelectedActor == member)
        {
            return;
        }

        var window = Hud;
        // The old portrait is unselected before SelectedActor changes, because both state calls
        // are keyed by it.
        window.Controls.SetState(state.SelectedActor + FirstPortraitControl, Unselected);
        state.SelectedActor = member;

        // The running screen follows the new member as well.
        if (World.Screens.ActiveActor >= 0)
        {
            World.Screens.ActiveActor = member;
        }

        window.Controls.SetState(state.SelectedActor + FirstPortraitControl, Selected);

        // `gui_redraw` (CRP:2420).
        window.Redraw();
        DescribeMember(member);
    }

    /// <summary>`DETAIL.C:1274 draw_header`: draw `description_actor_name(vb)` on the description line.</summary>
    public void DescribeMember(short member)
    {
        var window = Hud;
        var records = World.CombatRecords;
        // A zero word at 0x10 in the character record marks an empty slot, which shows the default
        // line instead of a name.
        var text = CombatRecords.Word(records.Character(member), 0x10) == 0
            ? Data.Text(DefaultText)
            : GameText.CString(records.Combatant(member)[40..]);

        DrawDescription(window, DescriptionControl, text);
        window.Refresh();
    }

    /// <summary>`fun_1000:0BDE` (SMLO.C:709-718): crude char casing; only 'a'-'z' change.</summary>
    private static string ToUpper(string text) =>
        string.Create(
            text.Length,
            text,
            static (span, source) =>
            {
                for (var index = 0; index < span.Length; index++)
                {
                    // Only ASCII lower case shifts by 32; accented and other letters pass
                    // unchanged, unlike string.ToUpper.
                    span[index] = source[index] is >= 'a' and <= 'z'
                        ? (char)(source[index] - 32)
                        : source[index];
                }
            });
}
