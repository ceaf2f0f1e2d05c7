/*
 * Declares factories: one checks and creates actors from templates at pixel positions, another
 * instantiates items from templates.
 */
namespace DarkSun.Core.World;

public interface IActorFactory
{
    (int Status, int? TileBytes) CheckTemplate(int handle, int template, int placementClass);
    int Create(int template, int pixelX, int pixelY, int placementClass);
    void Reclaim(int level);
}

public interface IItemFactory
{
    int Instantiate(int handle, int template);
}
