namespace DarkSun.Host.Sdl;

/// <summary>How the world animates, for every world window the process opens: the process-wide defaults
/// that <see cref="HostSettings.Activate"/> sets.</summary>
internal static class WorldFeel
{
    /// <summary>Ticks of the 96-a-second clock per drawn frame.</summary>
    public static int FrameTicks { get; set; } = 4;

    /// <summary>Whether the animations are drawn on the instant clock between the game's ticks.</summary>
    public static bool Smooth { get; set; } = true;
}
