using DarkSun.Content.Graphics;
using DarkSun.Content.World;

namespace DarkSun.Presentation;

/// <summary>What a position step inspects about one scene object's art.</summary>
public interface IWorldArt
{
    /// <summary>
    /// Every lookup may return null, so a position step must handle missing art.
    /// </summary>
    IndexedImage? Tile(int id);
    IndexedImage? Wall(int index);
    IndexedImage? Sprite(int bitmapId, int frame);
    ObjectDefinition? Definition(int id);
}
