namespace DarkSun.Core.World.PartyScreens;

/// <summary>
/// Control ids shared by the statistics panel and the strip's modal.
/// </summary>
public static class ScreenIds
{
    /// <summary>
    /// Read as an inclusive range, 11213 to 11247 spans 35 list controls.
    /// </summary>
    public const int FirstListControl = 11213, LastListControl = 11247;
    public const int CloseControl = 17302, ArtControl = 15200;
    public const int SpellIconBase = 21000, PsionicIconBase = 2862, UnknownIcon = 11103;
}

/// <summary>
/// The xp-entry and strip-modal control ids.
/// </summary>
public static class PartyStripControls
{
    /// <summary>
    /// ModeRow at 11309 leaves 11300 to 11308 below it.
    /// </summary>
    public const int FirstPortrait = 11300;
    public const int ModeRow = 11309;
    public const int MarkRow = 11313;
    /// <summary>
    /// NameBox at 4003 lies outside the 113xx block, so a range test on those ids never matches it.
    /// </summary>
    public const int NameBox = 4003;
    public const int Header = 11318;
    public const int HeaderLabelA = 11319;
    public const int HeaderLabelB = 11320;
}
