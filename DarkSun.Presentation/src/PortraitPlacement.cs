namespace DarkSun.Presentation;

/// <summary>
/// Where the active character's portrait is put on the screen — PortraitWindStart &lt;0507&gt;:
/// in the text window at CharRC + (3, 3)₁₆₀×₂₀₀; in the inventory window at CharRC + (244, 5).
/// The destination is the whole 39-px-square CharList.BMP region; the portrait itself is the
/// variable-size set bits in its upper half (PortraitAlone &lt;0518&gt;).
/// </summary>
public static class PortraitPlacement
{
    /// <summary>
    /// These are fixed screen pixel positions, not offsets from the window.
    /// </summary>
    public static readonly (int X, int Y) InTextWindow = (16, 13);
    /// <summary>
    /// When both windows are open, Where picks this inventory position.
    /// </summary>
    public static readonly (int X, int Y) InInventoryWindow = (260, 18);

    /// Which window — if either — the portrait is drawn into (the picture window only: a full-screen
    /// identify window does not carry one, PortraitWindStart &lt;0507&gt;). null when neither is open.
    public static (int X, int Y)? Where(bool textWindowOpen, bool inventoryWindowOpen)
        => inventoryWindowOpen ? InInventoryWindow : textWindowOpen ? InTextWindow : null;

    /// The picture window pairs a portrait with the frame below it: frame 0 is plain (empty, dark
    /// backgrounds), frame 1 carries the brass corners and the grey fill (CharList.BMP <00003>, rect1).
    /// PortraitWindStart <0507> picks 1 when the portrait number is 0.
    /// </summary>
    public static int Frame(int portrait) => portrait == 0 ? 1 : 0;
}
