using DarkSun.Content.Graphics;
using DarkSun.Core.Scripting;
using DarkSun.Core.World;
using DarkSun.Host.Sdl;
using DarkSun.Presentation;
using Xunit.Abstractions;

namespace DarkSun.Tests.World;

/// <summary>The world's own jobs run from `play SAVE --snapshot` steps on the test game folder.</summary>
[Collection("Console")]
public class WorldPlayTests(ITestOutputHelper log)
{
    /// <summary>Runs the program's start with the output captured.</summary>
    private (int Code, string Output) Play(TestGame game, params string[] steps)
    {
        var run = game.Main(["play", game.SavePath, "--snapshot", Path.Combine(game.Folder, "shot.png"), .. steps]);
        log.WriteLine(run.Output);
        return run;
    }

    [Fact]
    public void AClickOnAFreeTileWalksTheLeaderThere()
    {
        using var game = new TestGame();
        game.ReadyToWalk();

        // The view stands at (40, 16): screen (100, 100) is tile (8, 7), four tiles left of the leader.
        var (code, output) = Play(game, "--click", "100", "100", "--frames", "30");

        Assert.Equal(0, code);
        Assert.Contains("click at (100, 100): ToTile", output);
        Assert.Contains("party 0: pixel (136, 120) tile (8, 7)", output);
    }

    [Fact]
    public void AClickOnAFlaggedTileGivesNoOrder()
    {
        using var game = new TestGame();
        game.ReadyToWalk();
        game.FlagTile(8, 7);

        var (code, output) = Play(game, "--click", "100", "100", "--frames", "30");

        Assert.Equal(0, code);
        Assert.Contains("click at (100, 100): Ignored", output);
        Assert.Contains($"party 0: pixel ({TestGame.PartyX}, {TestGame.PartyY}) tile (12, 7)", output);
    }

    [Fact]
    public void TportLandsThePartyInTheOtherRegion()
    {
        using var game = new TestGame();
        game.AddRegion();

        var (code, output) = Play(game, "--tport", $"{TestGame.OtherRegion}", "20", "10");

        Assert.Equal(0, code);
        Assert.Contains($"region {TestGame.OtherRegion}", output);
        Assert.Contains("party 0: pixel (328, 168) tile (20, 10)", output);
    }

    [Fact]
    public void TportToARegionTheFolderLacksKeepsThePartyWhereItWas()
    {
        using var game = new TestGame();

        var (code, output) = Play(game, "--tport", "9", "20", "10");

        Assert.Equal(0, code);
        Assert.Contains("Region 9: the game folder has no RGN9.GFF", output);
        Assert.Contains("party not teleported to region 9", output);
        Assert.Contains($"region {TestGame.Region}", output);
        Assert.Contains($"party 0: pixel ({TestGame.PartyX}, {TestGame.PartyY})", output);
    }

    [Fact]
    public void ADoorWhoseScriptTeleportsThePartyChangesTheRegion()
    {
        using var game = new TestGame();
        game.AddRegion();
        // Teleport the party (0x7FFE) to the other region's tile (20, 10), stop.
        game.AddSpeaker([(byte)ScriptOpcode.Teleport, 0x7F, 0xFE, 0x00, TestGame.OtherRegion, 0x00, 20, 0x00, 10,
            0x00, 0x00, (byte)ScriptOpcode.ExitScript], TriggerList.DoorAction);

        var (code, output) = Play(game, "--act", "Open", "200", "110");

        Assert.Equal(0, code);
        Assert.Contains("Open: a script ran", output);
        Assert.Contains($"region {TestGame.OtherRegion}", output);
        Assert.Contains("party 0: pixel (328, 168) tile (20, 10)", output);
    }

    [Fact]
    public void FramesAdvanceTheGameTimeUntilATimedEffectExpires()
    {
        using var game = new TestGame();
        game.AddTimedEffect(EffectKind.Blessed, due: 1);

        // A game minute is 64 ticks of the 96 Hz clock; 30 frames of 33 ms are 95 ticks.
        var (code, output) = Play(game, "--dump", "--frames", "30", "--dump");

        Assert.Equal(0, code);
        var dumps = output.Split("frames;");
        Assert.Contains($"effects [{(int)EffectKind.Blessed}]", dumps[0]);
        Assert.Contains("time 0", dumps[0]);
        Assert.Contains("effects []", dumps[1]);
        Assert.Contains("time 1", dumps[1]);
    }

    [Fact]
    public void TheAutomapOpensOnTheTilesThePartyWalked()
    {
        using var game = new TestGame();
        game.ReadyToWalk();

        var (code, output) = Play(game, "--click", "100", "100", "--frames", "30", "--key", "o", "--frames", "1");

        Assert.Equal(0, code);
        Assert.Contains("key o: map of region 3, 1 marks", output);
        // The map area from (67, 30), at 1:11: the party's mark (colour 15) where the leader
        // walked to, pixel (136, 120), and the plain field (colour 0) elsewhere.
        var image = LauncherPng.Read(File.ReadAllBytes(Path.Combine(game.Folder, "shot.png")));
        Assert.Equal(Shown(15), image.At(67 + 136 / 11, 30 + 120 / 11) | 0xFF000000u);
        Assert.Equal(Shown(0), image.At(67 + 200 / 11, 30 + 120 / 11) | 0xFF000000u);
    }

    [Fact]
    public void EscClosesTheAutomapAndTheSceneRuns()
    {
        using var game = new TestGame();

        var (code, output) = Play(game, "--key", "o", "--key", "esc", "--frames", "1");

        Assert.Equal(0, code);
        Assert.Contains("key esc: map closed", output);
        Assert.Contains("scene mode 1", output.Split("key esc: map closed")[1]);
    }

    [Fact]
    public void ATalkRunsItsScriptAndItsQuestionIsAnswered()
    {
        using var game = new TestGame();
        // Print "Hello" (an inline string), ask yes or no, print the answer times ten, stop.
        game.AddSpeaker([(byte)ScriptOpcode.PrintText, 0x00, 0x00, (byte)ExpressionToken.InlineString, 5,
            .. Packed("Hello"), (byte)ScriptOpcode.AskYesNo, (byte)ScriptOpcode.PrintValue, 0x00, 0x00,
            (byte)ExpressionToken.Accumulator, (byte)ExpressionToken.Multiply, 0x00, 10, (byte)ScriptOpcode.ExitScript]);

        // The view stands at (40, 16): the speaker's sprite at tile (14, 7) covers screen (192, 104)
        // to (208, 120). The menu answers its second item, No (0).
        var (code, output) = Play(game, "--menu", "2", "--act", "Talk", "200", "110");

        Assert.Equal(0, code);
        Assert.Contains($"object at (200, 110): {TestGame.Speaker}, actions Talk", output);
        // "Hello" was shown with the question and cleared; "0" is left.
        Assert.Contains("Talk: a script ran; text window open, 1 bytes unshown", output);
        Assert.Contains("shot-text1.png: a text screen the script showed", output);
    }

    [Theory]
    [InlineData(false, "2 bytes")]
    [InlineData(true, "1 bytes")]
    public void TheLineOfSightToTheSpeakerIsClearUntilATileBlocksIt(bool blocked, string unshown)
    {
        using var game = new TestGame();
        // Print ten times the line of sight from the leader (0) to the speaker within 10 tiles.
        game.AddSpeaker([(byte)ScriptOpcode.PrintValue, 0x00, 0x00, 0x00, 10, (byte)ExpressionToken.Multiply,
            (byte)ExpressionToken.OpcodeResult, (byte)ScriptOpcode.LineOfSight, 0x00, 0x00, 0x00, TestGame.Speaker,
            0x00, 10, (byte)ScriptOpcode.ExitScript]);
        if (blocked) game.FlagTile(13, 7, 0x80);

        var (code, output) = Play(game, "--act", "Talk", "200", "110");

        Assert.Equal(0, code);
        Assert.Contains($"Talk: a script ran; text window closed, {unshown} unshown", output);
    }

    /// <summary>Text packed as the script's inline strings are: 7-bit characters, most significant
    /// bit first, ended by 3.</summary>
    private static byte[] Packed(string text)
    {
        var bits = string.Concat(text.Select(c => Convert.ToString(c, 2).PadLeft(7, '0'))) + "0000011";
        bits = bits.PadRight((bits.Length + 7) / 8 * 8, '0');
        return [.. Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2))];
    }

    /// <summary>The screen colour of a test palette entry.</summary>
    private static uint Shown(int index)
    {
        var colour = Palette.Read(TestGame.PaletteBytes())[index];
        return 0xFF000000u | (uint)IndexedCanvas.Expand(colour.Red) << 16
            | (uint)IndexedCanvas.Expand(colour.Green) << 8 | IndexedCanvas.Expand(colour.Blue);
    }
}
