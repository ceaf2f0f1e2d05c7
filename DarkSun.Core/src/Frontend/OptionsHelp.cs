namespace DarkSun.Core.Frontend;

using System;
using DarkSun.Core.World.Inventory;

/// <summary>
/// The pointer handler of the options dialogue, on the main window's coordinates: the help line of the
/// control under the pointer. 40..172 wide, 24..40 and 43..59 music and sound rows (x 65 splits the
/// toggle from the volume bar), 62..78 difficulty, 78..94 animations, about, game menu and return.
/// </summary>
public sealed class OptionsHelp
{
    private const int DefaultHelp = 9073, MusicToggle = 9105, MusicVolume = 9125, SoundToggle = 9138,
        SoundVolume = 9159, Difficulty = 9179, Animations = 9195, About = 9213, GameMenu = 9219,
        ReturnToGame = 9229;
    private const int ActionAt = 2, PointerAt = 6;

    private readonly HudText _hud;

    public OptionsHelp(HudText hud) => _hud = hud ?? throw new ArgumentNullException(nameof(hud));

    /// <summary>The hover handler: for pointer actions 2, 4 and 8 the description under the pointer is
    /// drawn; any other action is ignored. Always replies zero.</summary>
    public int Hover(ReadOnlySpan<short> message)
    {
        // Word 2 is the pointer action; words 6 and 7 are the pointer's x and y.
        short action = message[ActionAt];
        if (action != 2 && action != 4 && action != 8)
        {
            return 0;
        }

        DarkSun.Core.World.Inventory.IWindowCanvas window =
            _hud.Window ?? throw new InvalidOperationException("The main window is not set (DS:11A4 is null).");
        PartsData data = _hud.World.InterfaceData ?? throw new InvalidOperationException(
            "The interface data is not loaded (LoadExecutableTables).");
        // The pointer is made relative to the main window, the same frame that HelpOffset's ranges
        // use.
        short dx = (short)(message[PointerAt] - window.Left), dy = (short)(message[7] - window.Top);
        _hud.DrawDescription(window, 11270, data.Text(HelpOffset(dx, dy)));
        return 0;
    }

    /// <summary>
    /// Maps window-relative coordinates to a help string id. Anything outside a control's band gets
    /// the default help. Example: dx 70, dy 30 gives the music volume text.
    /// </summary>
    private static int HelpOffset(short dx, short dy)
    {
        if (dx < 40 || dx >= 172)
        {
            return DefaultHelp;
        }

        if (dy is >= 24 and < 40)
        {
            return dx >= 65 ? MusicVolume : MusicToggle;
        }

        if (dy is >= 43 and < 59)
        {
            return dx >= 65 ? SoundVolume : SoundToggle;
        }

        if (dy is >= 62 and < 78)
        {
            return Difficulty;
        }

        // This row includes y 78, which the difficulty row excludes. Within it, dx 84..108 and
        // 137..138 get the default help.
        if (dy is >= 78 and < 94)
        {
            if (dx < 65)
            {
                return Animations;
            }

            if (dx < 84)
            {
                return About;
            }

            if (dx is >= 109 and < 137)
            {
                return GameMenu;
            }

            if (dx >= 139)
            {
                return ReturnToGame;
            }
        }

        return DefaultHelp;
    }
}
