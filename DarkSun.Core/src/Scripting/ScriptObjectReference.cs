using DarkSun.Core.Objects;

namespace DarkSun.Core.Scripting;

/// <summary>
/// The object ids a script names beyond plain handles: no object, the whole party, and the
/// running object itself.
/// </summary>
public static class ScriptObjectReference
{
    /// <summary>No object, as the object store reports one (9999).</summary>
    public const int None = 9999;

    /// <summary>Every party member.</summary>
    public const int Party = ScriptSelector.Party;

    /// <summary>The object the script runs for; a damage aimed at it does nothing.</summary>
    public const int Self = ScriptSelector.Any;
}
