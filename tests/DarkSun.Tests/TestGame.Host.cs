using DarkSun.Content.Gff;
using DarkSun.Core.Scripting;

namespace DarkSun.Tests;

/// <summary>What the game shell needs in the test game: the title, game over, save menu and creation
/// windows, the saved characters' seed and a region master script.</summary>
public sealed partial class TestGame
{
    /// <summary>Where the save menu's window sits on the screen (SaveMenuWindow places it at 0,10).</summary>
    public const int SaveMenuTop = 10;

    /// <summary>The save menu's first slot row and its Confirm and Cancel buttons, in the window.</summary>
    public static readonly (int X, int Y) FirstSlot = (20, 20), Confirm = (250, 60), Cancel = (250, 90);

    /// <summary>Adds the title (WIND 3000: Start, Create, Load, Exit), game over (WIND 3004: its
    /// OK button 2099 centred on 159,99) and the save menu (WIND 3009: ten slot rows 2059-2068,
    /// the buttons 2056-2058 and caption box 4001, with its backdrop BMP 3009), and the message
    /// popup (WIND 10501) the saved note shows in.</summary>
    public void AddShellWindows()
    {
        AddWindow(3000, 320, 200, [.. Enumerable.Range(0, 4).Select(i => ("BUTN", 2048 + i, 120, 60 + 25 * i, 80, 20))]);
        AddWindow(3004, 320, 200, ("BUTN", 2099, 139, 89, 40, 20));
        AddWindow(3009, 320, 180, [.. Enumerable.Range(0, 10).Select(i => ("BUTN", 2059 + i, FirstSlot.X, FirstSlot.Y + 14 * i, 200, 12)),
            ("BUTN", 2056, 240, 20, 60, 20), ("BUTN", 2057, 240, 50, 60, 20), ("BUTN", 2058, 240, 80, 60, 20),
            ("EBOX", 4001, 20, 162, 200, 12)]);
        AddWindow(10501, 188, 40);
        AddResources(("BMP ", 3009, TileImage(Colour(1))));
    }

    /// <summary>Gives a region the master script its scene runs when it opens: one that exits at once.</summary>
    public void AddMasterScript(int region) => AddChunks("GPLDATA.GFF", ("MAS ", region, [ScriptCode.ExitScript]));

    /// <summary>Where creation's Done button sits (window 3011 at 0,0).</summary>
    public static readonly (int X, int Y) CreationDone = (250, 170);

    /// <summary>Adds creation's main window (WIND 3011, full screen) with its Done button 2000, and
    /// the game's CHARSAVE.GFF with no characters: the seed of the saved characters' file.</summary>
    public void AddCreationWindow()
    {
        AddWindow(3011, 320, 200, ("BUTN", 2000, CreationDone.X, CreationDone.Y, 60, 20));
        Write("CHARSAVE.GFF", new GffBuilder());
    }
}
