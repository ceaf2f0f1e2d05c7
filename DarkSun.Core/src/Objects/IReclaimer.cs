/*
 * Declares two drop operations: one by level and kind, one for visible objects.
 */
namespace DarkSun.Core.Objects;

public interface IReclaimer
{
    void DropObjects(int level, int kind);
    void DropVisible(int placementClass, int anyDistance, int removeAtOnce);
}
