namespace DarkSun.Presentation;

/// <summary>
/// Port of <c>struct palette_cycle</c>: one animated palette entry. The original
/// field names are kept so a caller reads the palette object's memory cells
/// directly.
/// </summary>
public struct PaletteCycleSlot
{
    /// <summary>
    /// Callers read these fields as memory cells, so keep their order and widths unchanged.
    /// </summary>
    public ushort Flags;
    public ushort Counter;
    public ushort Reload;
    public byte First;
    public byte Count;
}
