/*
 * Bitmap data access and the internal request codes.
 */
namespace DarkSun.Core.World;

public interface IBitmapData { byte[] Resource(int bitmap); }

/// <summary>
/// Codes start at 1; Count follows GameOver and so equals 20, one past the last code.
/// </summary>
internal enum RequestCode : ushort
{
    RestRevive = 1, PortalState = 2, SkillCheck = 3, Rest = 4, Toggle = 5,
    PlayEffect = 6, Trap = 7, Monster = 8, Replace = 9, SetBlocked = 10,
    ClearBlocked = 11, SetBlocksSight = 12, ClearBlocksSight = 13, Story = 14,
    InputMode = 15, Music = 16, View = 17, SetAllegiance = 18, GameOver = 19, Count,
}
