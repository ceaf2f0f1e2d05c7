namespace DarkSun.Core.World;

public enum CatalogList { OrderSlots, Actors, Reserved }

public interface IBurstView
{
    void Begin(); void Particle(int pass, int x, int y, int image, int handle);
    void ShowFrame(); void Restore();
}

public interface IEffectReferences
{
    /// <summary>
    /// Handles are short here but int in IActorFactory, so a handle above 32767 needs narrowing
    /// before it can be passed.
    /// </summary>
    void Rewrite(short oldHandle, short newHandle);
}

public interface IActorFactory
{
    (int handle, int? status) CheckTemplate(int handle, int template, int placementClass);
    int Create(int template, int pixelX, int pixelY, int placementClass);
    void Reclaim(int level);
}

public interface IArrivalEvents
{
    void TileEntered(int handle, int tileX, int tileY, int partyClass);
    void Introduced(int handle);
    (int x, int y) ItemPosition(int x, int y);
}

public interface IItemFactory
{
    int Instantiate(int handle, int template);
}
