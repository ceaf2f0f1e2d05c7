using DarkSun.Host.Sdl;

namespace DarkSun.Tests.Screens;

/// <summary>The party's screens from `play SAVE --snapshot` steps, on the test game folder with
/// its screen windows (<see cref="TestGame.AddScreenWindows"/>).</summary>
[Collection("Console")]
public class ScreensTests
{
    /// <summary>Plays the save with the steps and returns the output and the snapshot's pixels.</summary>
    private static (string Output, uint[] Pixels) Play(TestGame game, string name, params string[] steps)
    {
        var png = Path.Combine(game.Folder, name + ".png");
        var (code, output) = game.Main(["play", game.SavePath, "--snapshot", png, .. steps]);
        Assert.True(code == 0, output);
        var image = LauncherPng.Read(File.ReadAllBytes(png));
        return (output, [.. Enumerable.Range(0, image.Width * image.Height).Select(i => image.At(i % image.Width, i / image.Width))]);
    }

    [Theory]
    [InlineData("16500@", "--open", "options", "0")]
    [InlineData("3024@", "--open", "roster", "1")]
    [InlineData("17502@", "--open", "class", "0")]
    [InlineData("17500@", "--open", "spells", "0")]
    [InlineData("17501@", "--open", "powers", "0")]
    [InlineData("3011@", "--open", "create", "1")]
    [InlineData("3011@", "--open", "edit", "0")]
    [InlineData("gclick at (20, 15): screen", "--gclick", "20", "15")]
    [InlineData("grclick at (20, 15): quick spells", "--grclick", "20", "15")]
    [InlineData("container 9999: screen Inventory", "--container", "9999")]
    public void EachScreenOpensOverTheWorld(string shown, params string[] steps)
    {
        using var game = new TestGame();
        game.AddScreenWindows();
        game.ReadyForAClass();
        var (_, world) = Play(game, "world");

        var (output, shot) = Play(game, "screen", steps);

        // The window the step opened (template@x,y), or the step's report.
        Assert.Contains(shown, output);
        Assert.NotEqual(world, shot);
    }

    [Fact]
    public void TheOptionsMusicToggleTurnsTheMusicOff()
    {
        using var game = new TestGame();
        game.AddScreenWindows();
        // At the top volume the music bar's fill shows from its start.
        File.WriteAllText(Path.Combine(game.Folder, "settings.json"), "{\"musicVolume\": 127}");
        var fill = IndexedCanvasColour(TestGame.Colour(4));
        // The music bar is at (75, 26) in the options window (55, 42); the fill starts one pixel in.
        int Lit(uint[] shot) => Enumerable.Range(131, 20).Count(x => (shot[70 * 320 + x] & 0xFFFFFF) == fill);

        var (_, open) = Play(game, "open", "--open", "options", "0");
        var (output, off) = Play(game, "off", "--open", "options", "0",
            "--gclick", TestGame.MusicToggleX.ToString(), TestGame.MusicToggleY.ToString());

        Assert.Contains("16500@", output);
        Assert.True(Lit(open) > 1);
        // Off, the bar is lit no further than its first column.
        Assert.True(Lit(off) <= 1);
    }

    [Fact]
    public void AnItemMovedFromThePackToAHandStaysThereAfterTheScreenCloses()
    {
        using var game = new TestGame();
        game.AddScreenWindows();
        game.AddPackItem();
        string[] pack = ["--click", $"{TestGame.PackX + 8}", $"{TestGame.CellY + 8}"];
        string[] hand = ["--click", $"{TestGame.HandX + 8}", $"{TestGame.CellY + 8}"];
        // --container 9999: the selected member's inventory with no container beside it.
        string[] open = ["--container", "9999"], close = ["--key", "esc"];
        string LastClick(string output) => output.Split('\n').Last(line => line.StartsWith("click at"));

        var (moved, _) = Play(game, "moved", [.. open, .. pack, .. hand, .. close, .. open, .. hand]);
        var (untouched, _) = Play(game, "untouched", [.. open, .. close, .. open, .. hand]);

        Assert.Contains("container 9999: screen Inventory", moved);
        // Reopened, a click on the hand picks the item up; without the move the hand is empty.
        Assert.Contains("held node 0,", LastClick(moved));
        Assert.Contains("held node -1,", LastClick(untouched));
    }

    [Theory]
    [InlineData(1000, "held node -1,")]
    [InlineData(TestGame.Money / 2, "held node 0,")]
    public void APurchaseTakesThePriceFromThePartysMoney(short price, string second)
    {
        using var game = new TestGame();
        game.AddScreenWindows();
        game.AddPackItem();
        game.AddShop(price);
        string[] shop = ["--click", $"{TestGame.ShopX + 8}", $"{TestGame.CellY + 8}"];
        string[] hand = ["--click", $"{TestGame.HandX + 8}", $"{TestGame.CellY + 8}"];
        string[] Clicks(string output) => [.. output.Split('\n').Where(line => line.StartsWith("click at"))];

        // The shopkeeper's goods beside the member's inventory: buy, put the good in a hand, buy again.
        var (output, _) = Play(game, "shop", ["--container", $"{TestGame.Shopkeeper}", .. shop, .. hand, .. shop]);

        var clicks = Clicks(output);
        Assert.Contains("held node 0,", clicks[0]);
        Assert.Contains("held node -1,", clicks[1]);
        // Of the party's 1234, a first good of 1000 leaves too little for the second; of 617, enough.
        Assert.Contains(second, clicks[2]);
    }

    [Theory]
    // A rest memorises the book's spell, the spell screen's row ('c' opens it) casts it, and the
    // quick-spell list (a right press on the frame) shows its icon in the first slot. Unrested
    // nothing is cast, and the empty list gives way to the spell screen.
    [InlineData(true)]
    [InlineData(false)]
    public void ASpellMemorisedAndCastShowsInTheQuickSpellList(bool rest)
    {
        using var game = new TestGame();
        game.AddSpellToMemorise();
        string[] memorise = rest ? ["--act", "Rest", "180", "108"] : [];

        var (output, _) = Play(game, "quick", [.. memorise, "--word", "0063", "--gclick", "12", "113",
            "--word", "011B", "--grclick", "20", "15"]);

        // The list is a modal: its window is saved as it waits.
        var modal = Path.Combine(game.Folder, "quick-modal.png");
        Assert.Equal(rest, output.Contains("modal wait: windows [14002@0,0]"));
        Assert.Equal(rest, File.Exists(modal) && (LauncherPng.Read(File.ReadAllBytes(modal))
            .At(TestGame.QuickSlotX + 8, TestGame.QuickSlotY + 8) & 0xFFFFFF) == IndexedCanvasColour(TestGame.SpellIconColour));
    }

    [Fact]
    public void TheRosterListsACharacterTheEditSaved()
    {
        using var game = new TestGame();
        game.AddScreenWindows();
        game.ReadyToSaveTheMember();
        var saves = Environment.GetEnvironmentVariable("DSUN_SAVES");
        Environment.SetEnvironmentVariable("DSUN_SAVES", Path.Combine(game.Folder, "saves"));
        try
        {
            // The accepted edit writes the member to saves/CHARSAVE.GFF; the roster on slot 1 loads it.
            Play(game, "edit", "--open", "edit", "0", "--click", $"{TestGame.DoneX + 5}", $"{TestGame.DoneY + 5}");
            var (output, _) = Play(game, "roster", "--open", "roster", "1");

            // The roster stays open over the world, with no "no characters" notice (10501) before it.
            Assert.Contains("open roster 1: windows [3024@", output);
            Assert.DoesNotContain("10501@", output);
        }
        finally
        {
            Environment.SetEnvironmentVariable("DSUN_SAVES", saves);
        }
    }

    private static uint IndexedCanvasColour(byte index)
    {
        var colour = DarkSun.Content.Graphics.Palette.Read(TestGame.PaletteBytes())[index];
        return (uint)DarkSun.Presentation.IndexedCanvas.Expand(colour.Red) << 16
            | (uint)DarkSun.Presentation.IndexedCanvas.Expand(colour.Green) << 8
            | DarkSun.Presentation.IndexedCanvas.Expand(colour.Blue);
    }
}
