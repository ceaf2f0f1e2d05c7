namespace DarkSun.Presentation;

/// <summary>
/// Window text alignment carried by the window-text state (<c>param 2</c> of
/// <c>func_6B74</c>). The values are the game's constants; <see cref="Justified"/>
/// is its default and the one every in-window text paint uses.
/// </summary>
public enum TextAlignment : ushort
{
    /// <summary>
    /// The values are the game's constants carried as a ushort, so never renumber them.
    /// </summary>
    Left = 0,
    Right = 1,
    Centred = 2,
    Justified = 3,
}
