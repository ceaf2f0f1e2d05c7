/*
 * Resource kinds, and a source that reads each kind's bytes by number.
 */
namespace DarkSun.Core.World;

public enum ResourceKind { Records, Definition, Animation, Encounters }

public interface IResourceSource
{
    byte[] Read(ResourceKind kind, int resource);
}
