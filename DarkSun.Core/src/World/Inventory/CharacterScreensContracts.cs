namespace DarkSun.Core.World.Inventory;

/// <summary>
/// The screen system's internal dispatch verdict.
/// </summary>
public enum ScreenResult
{
    /// <summary>
    /// Ignored is 0, so a default ScreenResult reads as ignored.
    /// </summary>
    Ignored = 0, Handled = 1, Closed = 2, NotPorted = 3,

    /// <summary>A handled control leaves its view to be drawn again.</summary>
    Redraw = Handled,
}

/// <summary>
/// The last visited screen mode.
/// </summary>
public enum RememberedScreenKind : short
{
    /// <summary>
    /// Values come from member order, with None as 0; inserting a member renumbers every one after
    /// it.
    /// </summary>
    None, Statistics, Inventory, Spells, Effects
}

/// <summary>
/// Character-screen state.
/// </summary>
public enum CharacterScreen : byte { None = 0, Statistics = 1, Inventory = 2 }
