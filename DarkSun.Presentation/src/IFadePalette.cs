namespace DarkSun.Presentation;

/// <summary>
/// One-entry VGA-DAC access used by the fade, retrace, and cycle-restore
/// snapshots. <see cref="DarkSun.Core.Frontend.IPaletteFader"/> owns the cadence
/// of those calls; the GUI supplies the platform's 'faded' latch and frame
/// synchronisation.
/// </summary>
public interface IFadePalette
{
    (byte Red, byte Green, byte Blue) Read(int index);
    void Write(int index, byte red, byte green, byte blue);
    /// <summary>
    /// The GUI's frame synchronisation; the fader decides when to call it between palette writes.
    /// </summary>
    void WaitRetrace();
}
