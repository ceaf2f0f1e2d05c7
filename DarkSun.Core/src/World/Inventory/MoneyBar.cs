using DarkSun.Core.Text;

namespace DarkSun.Core.World.Inventory;

/// <summary>The money bar that the icon of a character starts from (segment 2DC0
/// <c>offset_32010_DrawMoney</c>; ITEM.C:sub_32010).</summary>
public sealed class MoneyBar
{
    /// <summary>The fixed money-bar bitmap, RDFF resource 13000.</summary>
    public const int BarResource = 13000;

    /// <summary>Segment 2DC0 <c>DrawBitmap(57, 183, 0x32A0, 0, 1, 0, -1)</c>.</summary>
    private const int BarX = 57;
    private const int BarY = 183;

    /// <summary>The caption's left edge.</summary>
    private const int TextX = 60;
    private const int TextY = 185;

    /// <summary>Colour index 47.</summary>
    private const int TextColor = 47;

    /// <summary><c>%4u,%03u,%03u,%03u</c>.</summary>
    private const int FourGroups = 6236;

    /// <summary><c>%3u,%03u,%03u</c>.</summary>
    private const int ThreeGroups = 6255;

    /// <summary><c>%2u,%03u</c>.</summary>
    private const int TwoGroups = 6270;

    /// <summary><c>%u</c>.</summary>
    private const int OneGroup = 6280;

    /// <summary><c>%C%C%C%C%s</c>, the segment-431C formatter.</summary>
    private const int CaptionFormat = 6286;

    /// <summary>The bitmap resources the bar is read from.</summary>
    private readonly IPieceBitmapResources? _resources;

    /// <summary>The party's shared bank, whose balance is what is displayed
    /// (segment 2DC0 <c>3: 3B16, 4, 0x132, ...</c>).</summary>
    public GameWorld World { get; }

    /// <summary>The tables' text (<c>PartsData</c>).</summary>
    private PartsData Data => World.InterfaceData
        ?? throw new InvalidOperationException("The interface data is not loaded (LoadExecutableTables).");

    /// <summary>
    /// The thresholds and digit groups below are built from these; the top group of an int is at
    /// most 2.
    /// </summary>
    private const int Thousand = 1000;
    private const int Million = 1000000;
    private const int Billion = 1000000000;

    /// <summary>
    /// The parameter type allows null but null throws, so the ?. in Draw only covers Read returning
    /// no bitmap.
    /// </summary>
    public MoneyBar(GameWorld world, IPieceBitmapResources? resources)
    {
        _resources = resources ?? throw new ArgumentNullException(nameof(resources));
        World = world ?? throw new ArgumentNullException(nameof(world));
    }

    /// <summary>Segment 2DC0 <c>offset_32010_DrawMoney</c>.</summary>
    /// <param name="window">The window whose canvas is drawn to (segment 431C goes to
    /// <c>3AF2:0AB6</c>).</param>
    public void Draw(IWindowCanvas window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // DrawBitmap(57, 183, Resource13000).
        _resources?.Read(BarResource, false)
            ?.Draw(BarX, BarY, 0);
        // Drawn after the bitmap so that the caption lies on top of it.
        window.FormatText(
            TextX, TextY, Data.Text(CaptionFormat),
            0, 255, 254, TextColor, 20, window.ShadeColor,
            Text((int)World.Inventory.State.Currency));
    }

    /// <summary>The amount in groups of three digits, by the amount's size, zero-padded.</summary>
    public string Text(int money)
    {
        // A check of more than Billion - 1 means Billion or more. For example, 1234567890 splits
        // into the groups 1, 234, 567 and 890, and later groups are zero-padded.
        if (money > Billion - 1) // 3B9ACA00 = 1000000000 (segment 2DC0 gt)
            return PrintfFormatter.Format(Data.Text(FourGroups),
                money / Billion % Thousand, money / Million % Thousand, money / Thousand % Thousand, money % Thousand);
        // 1234567 splits into 1, 234 and 567.
        if (money > Million - 1) // 000F4240 = 1000000
            return PrintfFormatter.Format(Data.Text(ThreeGroups),
                money / Million % Thousand, money / Thousand % Thousand, money % Thousand);
        // 1005 splits into 1 and 5, with the 5 zero-padded by the format.
        if (money > Thousand - 1) // 000003E8 = 1000
            return PrintfFormatter.Format(Data.Text(TwoGroups), money / Thousand % Thousand, money % Thousand);
        // For 0 to 999 the remainder is the amount itself.
        return PrintfFormatter.Format(Data.Text(OneGroup), money % Thousand);
    }
}
