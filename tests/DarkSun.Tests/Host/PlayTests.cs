/*
 * Runs the game headless, both through its command-line entry and through the game shell, on a
 * generated test game folder. Each test checks exit codes, printed reports or a PNG snapshot. The
 * play tests pass a save and a snapshot path to TestGame.Main and read the image back with
 * LauncherPng. The new-game test instead sets the static GameShell.TitleOpened hook to press the
 * title's exit button, and it must clear that hook afterwards.
 */
using DarkSun.Content;
using DarkSun.Content.Gff;
using DarkSun.Content.Graphics;
using DarkSun.Core.Frontend;
using DarkSun.Host.Sdl;

namespace DarkSun.Tests.Host;

/// <summary>The game in the SDL window (SDL's dummy drivers), on the test game folder:
/// `play SAVE` through the program's start, and a new game through the game shell.</summary>
[Collection("Console")]
public class PlayTests
{
    [Fact]
    public void PlaySnapshotDrawsTheRegionsTilesAndPrintsTheParty()
    {
        using var game = new TestGame();
        var png = Path.Combine(game.Folder, "shot.png");

        var (code, output) = game.Main("play", game.SavePath, "--snapshot", png);

        Assert.Equal(0, code);
        Assert.Contains($"region {TestGame.Region}", output);
        Assert.Contains($"party 0: pixel ({TestGame.PartyX}, {TestGame.PartyY})", output);
        var image = LauncherPng.Read(File.ReadAllBytes(png));
        Assert.Equal((320, 200), (image.Width, image.Height));
        // Every tile colour shows somewhere on the screen.
        var shown = new HashSet<uint>();
        // Each pixel is gathered with its alpha forced to opaque, so the comparison ignores
        // whatever alpha the PNG reader returns.
        for (var y = 0; y < image.Height; y++)
            for (var x = 0; x < image.Width; x++)
                shown.Add(image.At(x, y) | 0xFF000000u);
        var palette = Palette.Read(TestGame.PaletteBytes());
        for (var tile = 1; tile <= TestGame.Tiles; tile++)
        {
            // The tile's palette entry holds six-bit components (up to 63, as in the movie test's
            // red). Each one is expanded the way IndexedCanvas does it, so the expected value
            // matches the snapshot's 8-bit colour.
            var colour = palette[TestGame.Colour(tile)];
            var expected = 0xFF000000u | ((uint)IndexedCanvasColour(colour.Red) << 16)
                | ((uint)IndexedCanvasColour(colour.Green) << 8) | IndexedCanvasColour(colour.Blue);
            Assert.Contains(expected, shown);
        }
    }

    private static byte IndexedCanvasColour(byte six) => DarkSun.Presentation.IndexedCanvas.Expand(six);

    [Fact]
    public void PlayWithoutTheSaveEndsWithTwo()
    {
        using var game = new TestGame();

        // The test does not create SAVE09.SAV, so the verb has no save to load and must end with
        // code 2.
        var (code, _) = game.Main("play", Path.Combine(game.Folder, "SAVE09.SAV"), "--snapshot",
            Path.Combine(game.Folder, "shot.png"));

        Assert.Equal(2, code);
    }

    [Fact]
    public void TitleStepPressesTheTitlesButton()
    {
        using var game = new TestGame();

        var (code, output) = game.Main("play", game.SavePath, "--snapshot", Path.Combine(game.Folder, "shot.png"),
            "--title", "exit");

        Assert.Equal(0, code);
        Assert.Contains("title exit: window closed, running False", output);
    }

    [Fact]
    public void NewGameReachesTheTitleScreen()
    {
        using var game = new TestGame();
        StartInTheTestRegion(game);
        TitleScreen? reached = null;
        // The hook runs when the shell opens its title screen. It keeps the screen for the asserts
        // and sends an exit press, so GameShell.Run returns instead of waiting for input.
        GameShell.TitleOpened = title =>
        {
            reached = title;
            // Exit ends the title, and the shell with it.
            title.Callback(GuiMessage.ControlPressed(TitleScreen.ExitButton));
        };
        try
        {
            var settings = new HostSettings { NoIntro = true, Sound = false, Music = false };
            settings.Activate();

            Assert.Equal(0, GameShell.Run(game.Folder, settings));
        }
        finally
        {
            // The hook is static. It is cleared in finally so a failed assert cannot leave it set
            // for later tests.
            GameShell.TitleOpened = null;
        }

        Assert.NotNull(reached);
        Assert.False(reached.IsOpen);
        Assert.False(reached.Running);
    }

    /// <summary>Gives the test game the new game's start region: the test region's archive and
    /// palette written again under the start region's number.</summary>
    internal static void StartInTheTestRegion(TestGame game)
    {
        // There are two passes. GPLDATA.GFF is rewritten under its own name, and the test region's
        // archive is written under the start region's file name.
        foreach (var (from, to) in new[] { ("GPLDATA.GFF", "GPLDATA.GFF"),
            (GameFiles.RegionFileName(TestGame.Region), GameFiles.RegionFileName(NewGame.StartRegion)) })
        {
            var archive = GffArchive.Parse(File.ReadAllBytes(Path.Combine(game.Folder, from)));
            var copy = new GffBuilder();
            foreach (var type in archive.Types)
                foreach (var chunk in archive.Chunks(type.Tag))
                {
                    copy.Add(chunk.Type, chunk.Id == TestGame.Region ? NewGame.StartRegion : chunk.Id, archive.Read(chunk));
                    // When the file is rewritten in place, the chunk is also kept under the test
                    // region's own id. That way both regions find their data in GPLDATA.GFF.
                    if (chunk.Id == TestGame.Region && from == to) copy.Add(chunk.Type, chunk.Id, archive.Read(chunk));
                }
            File.WriteAllBytes(Path.Combine(game.Folder, to), copy.Build().ToBytes());
        }
    }
}
