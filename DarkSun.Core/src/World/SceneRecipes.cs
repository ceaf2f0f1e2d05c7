/*
 * Scene mode numbers 0 to 4 and two animation gate flags.
 */
namespace DarkSun.Core.World;

public static class SceneModes
{
    public const short None = 0, Running = 1, Suspended = 2, Resuming = 3, RegionChange = 4;
}

public interface IAnimationGates
{
    bool CommandsEnabled { get; }
    bool ResourcesEnabled { get; }
}
