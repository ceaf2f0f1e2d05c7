namespace DarkSun.Host.Sdl;

/// <summary>The command line's switches that carry a value.</summary>
internal static class CommandLine
{
    /// <summary>The argument after the first <paramref name="name"/>, or null when the switch is absent or last.</summary>
    public static string? Option(string[] args, string name)
    {
        int at = Array.IndexOf(args, name);
        return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
    }
}
