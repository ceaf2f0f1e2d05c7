namespace DarkSun.Core;

/// <summary>An observer hook on what the engine does, as (kind, detail) pairs such as ("music", "12");
/// nothing sets it unless a test does.</summary>
public static class Exercise
{
    public static Action<string, string>? Observer { get; set; }
}
