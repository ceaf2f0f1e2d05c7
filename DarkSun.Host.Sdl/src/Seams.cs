using DarkSun.Content.Graphics;
using DarkSun.Core.World;
using DarkSun.Presentation;

namespace DarkSun.Host.Sdl;

/// <summary>Moves the party into another region.</summary>
internal interface IRegionSwitch
{
    bool Enter(int region, int tileX, int tileY);
}

/// <summary>An answer that a replay can record or supply.</summary>
internal interface IReplaySeam<T>
{
    T Answer { get; set; }
}

/// <summary>Mouse input on the scene.</summary>
internal interface ISceneInput
{
    string Click(int x, int y, bool right, int sceneMode);
    int PointerAt(int x, int y);
}

/// <summary>
/// ObjectAt with the world already bound, leaving only the view and screen coordinates.
/// </summary>
internal delegate int? ObjectAtPoint(int viewX, int viewY, int screenX, int screenY);

/// <summary>What a walk order came to.</summary>
internal enum WalkResult { Ignored, ToTile, ToCreature, Menu, Attacked, ObjectAction, Targeted }
