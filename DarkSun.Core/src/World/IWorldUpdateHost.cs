namespace DarkSun.Core.World;

/// The services the presentation adds to the world-update pass: the timed
/// and event-driven sounds (3A12:2398), the animated sprites beside a
/// planted one (3A12:85B6), and the heads-up repaint changes (3A12:8890).
public interface IWorldUpdateHost
{
    void PlaySound(byte sound);

    void Introduced(int actor);

    void HuntArrived(int tileX, int tileY);

    /// The greet sound of a speaking creature, played when somebody
    /// conversible walks on its tile (5C57:1325). The cue playback itself
    /// is the presentation's.
    void Greeted(int actor, int target);

    /// The background rectangles the world update changed, each to be put
    /// back with the restore service (3A12:8890).
    void Changed(IReadOnlyList<UpdateRect> rectangles);

    /// <summary>
    /// A default body, so implementers need not define it; a call on NullWorldUpdateHost through
    /// the interface reaches this empty one.
    /// </summary>
    public void Scrolled(int direction)
    {
    }
}

/// Top left corner, size and the actor the rectangle belongs to: the four
/// fields the drawing-box rectangle (BRECT) is read through at 1700:157E.
public readonly record struct UpdateRect(int X, int Y, int Width, int Height, int Actor);

/// For the batch utilities and tests: nothing introduces, says or lights
/// up, and nothing asks for a repeated round.
public sealed class NullWorldUpdateHost : IWorldUpdateHost
{
    public static NullWorldUpdateHost Instance { get; } = new();
    public void PlaySound(byte sound)
    {
    }
    public void Introduced(int actor)
    {
    }
    public void HuntArrived(int tileX, int tileY)
    {
    }
    public void Greeted(int actor, int target) { }
    public void Changed(IReadOnlyList<UpdateRect> rectangles) { }
}
