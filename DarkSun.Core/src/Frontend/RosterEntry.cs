namespace DarkSun.Core.Frontend;

/// <summary>One saved character in the roster: its id, the saved-file
/// resource that holds it, and its name.</summary>
public sealed record RosterEntry(short Id, short Resource, string Name)
{
    /// <summary>An unused roster slot.</summary>
    public static RosterEntry Empty { get; } = new(0, 0, "");
}
