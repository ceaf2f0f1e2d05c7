namespace DarkSun.Core.Frontend;

using System;

/// <summary>
/// The services the save menu needs from its hosting frontend, one per original behaviour: a message
/// box, the game delay, leaving the game for the main menu, and the preference blob the dialogue
/// carries along. Every member has no-op defaults, so tests replace only what they assert on.
/// </summary>
public interface ISaveMenuServices
{
    /// <summary>Down the stack a game was launched from the main menu's Continue choice.</summary>
    public bool InScene => true;
    /// <summary>
    /// Message and Delay do nothing by default: no box is shown and no time passes.
    /// </summary>
    void Message(SaveMenuMessage message) { }
    void Delay(int ticks) { }
    /// <summary>Leave the dialogue, back to an already running game, or to the menu game from it.</summary>
    void Left(bool confirmed) { }
    /// <summary>Restore a saved preference blob through the preferences reader.</summary>
    void RestorePreferences(ReadOnlySpan<byte> frame) { }
    /// <summary>
    /// Defaults: no preference blob (null), never stopped, and ending the program or beginning a
    /// load does nothing.
    /// </summary>
    public byte[]? Preferences() => null;
    public bool Stopped => false;
    public void EndProgram() { }
    public void BeginLoad() { }
}

/// <summary>
/// The default services: every member keeps the interface's no-op default.
/// </summary>
public sealed class DefaultSaveMenuServices : ISaveMenuServices
{
    /// <summary>
    /// Holds no state, so one shared instance serves every caller.
    /// </summary>
    public static DefaultSaveMenuServices Instance { get; } = new();
}
