namespace DarkSun.Presentation;

/// <summary>
/// A single-cell graphics character written as control-drawing code 129. The
/// visible face opens the code page and holds the GUI frame silent until the
/// page is released, so a caller writing a run of cells draws them as one paint
/// rather than rasterising each in turn; the record face writes nothing.
/// </summary>
public interface IGlyphSink
{
    /// <summary>
    /// Character <paramref name="character"/> of the graphics character set drawn
    /// at the caller's current cursor, which it advances one cell.
    /// </summary>
    void Draw(ushort character);
}
