namespace DarkSun.Core.World.Combat;

/// <summary>What the host gives back to the turn machinery, entering the user interface and sleeping.</summary>
public interface ICombatHost
{
    /// <summary>Entering the user interface, runs the queued work and returns.</summary>
    void Pump();

    /// <summary>Draws the narrative window and blits the dirty part of the screen.</summary>
    void Redraw();

    /// <summary>Moves the camera onto an actor.</summary>
    void CenterOn(int actor);

    /// <summary>A choice among options.</summary>
    int Menu(string title, IReadOnlyList<string> options);

    /// <summary>A line from the narrative window.</summary>
    void Message(string text);

    /// <summary>Plays one of the sound entries.</summary>
    void Sound(int id);

    /// <summary>Starts a music track.</summary>
    void Music(int id);

    /// <summary>Animates an actor for a number of cycles, by default a single pump.</summary>
    void Animate(int actor, int cycles) => Pump();

    /// <summary>Redraws a number of animation passes.</summary>
    void Passes(int count) { }

    /// <summary>Draws a missile on its way to a target.</summary>
    void Missile(int missile, int target) { }
}

/// <summary>A host that does nothing, for tests and headless runs.</summary>
public sealed class NullCombatHost : ICombatHost
{
    /// <summary>Shared instance.</summary>
    public static NullCombatHost Instance { get; } = new();
    /// <summary>
    /// Does nothing. Because Animate is not overridden, its default call to Pump also returns at
    /// once.
    /// </summary>
    public void Pump() { }
    public void Redraw() { }
    public void CenterOn(int actor) { }
    /// <summary>
    /// Always answers 0, the first option, even when the list is empty.
    /// </summary>
    public int Menu(string title, IReadOnlyList<string> options) => 0;
    public void Message(string text) { }
    public void Sound(int id) { }
    public void Music(int id) { }
}
