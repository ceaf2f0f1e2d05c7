namespace DarkSun.Presentation.Gui.Inventory;

/// <summary>
/// The interface colour registers: the text colour and the shade.
/// </summary>
public sealed class InterfaceColours
{
    /// <summary>The initial text colour.</summary>
    public const int InitialText = 52;

    /// <summary>The initial shade.</summary>
    public const int InitialShade = 17;

    /// <summary>
    /// Both start from the initial constants; only these setters change them.
    /// </summary>
    public int Text { get; set; } = InitialText;
    public int Shade { get; set; } = InitialShade;
}
