namespace DarkSun.Core.Cinematics;

/// <summary>
/// A rectangle on the screen in the coordinates the surface service
/// uses.
/// </summary>
public record struct ScreenRect(
    short Left,
    short Top,
    short Right,
    short Bottom)
{
    /// <summary>
    /// The value a coordinate is given when none is wanted.
    /// </summary>
    public const short Unset = -1;

    /// <summary>
    /// Gets a rectangle with all four coordinates unset.
    /// </summary>
    public static ScreenRect AllUnset => new(Unset, Unset, Unset, Unset);

    /// <summary>
    /// Gets a value indicating whether any coordinate is unset.
    /// </summary>
    public bool IsUnset =>
        Left == Unset || Top == Unset || Right == Unset || Bottom == Unset;
}
