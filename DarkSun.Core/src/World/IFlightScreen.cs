namespace DarkSun.Core.World;

/// The screen a flight draws on while its body is airborne: the part that
/// belongs to the engine and window that own the terrain rasterizer away
/// from the body's sprite. The body animation, the pacing, the audible cue
/// and the landing ceremony are the flights own.
public interface IFlightScreen
{
    void Present();

    /// Takes over the screen: after this the engine draws the body only
    /// where its rectangle is asked for (3A12:B055). The terrain under it
    /// is the terrain at the level the flight started; changing levels
    /// mid-flight would need the screen for this actor replaced.
    bool Open();

    /// Moves the body: erase where it was, draw where it is (3A12:B293,
    /// 3668:0CD1). The body may have been off every terrain tile the whole
    /// time: a terrain that does not cover the new position draws nothing
    /// there, and the erase brings back what the spell covered.
    void Frame(FlightFrame frame);

    void Close();
}

/// The rectangle of an airborne body and the sprite it is standing at,
/// passed as one value so that the two always travel together.
public readonly record struct FlightFrame(int Left, int Top, int Right, int Bottom, int Actor, int X, int Y, int Slot, int BitmapFrame, bool Mirrored);

/// <summary>
/// Draws nothing at all.
/// </summary>
public sealed class NullFlightScreen : IFlightScreen
{
    public static NullFlightScreen Instance { get; } = new();

    public void Present()
    {
    }

    /// <summary>
    /// Answering true lets a flight run through every frame as if the screen had been taken over.
    /// </summary>
    public bool Open() => true;

    public void Frame(FlightFrame frame)
    {
    }

    public void Close()
    {
    }
}
