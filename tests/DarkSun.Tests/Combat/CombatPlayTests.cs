using System.Text.RegularExpressions;
using DarkSun.Content.Graphics;
using DarkSun.Host.Sdl;
using Xunit.Abstractions;

namespace DarkSun.Tests.Combat;

/// <summary>Fights, rests and the party's death, run from `play SAVE --snapshot` steps on the test
/// game folder with a hostile creature (<see cref="TestGame.AddFoe"/>) placed beside the party
/// member. The view stands at (40, 16): tile (13, 7) shows at screen (168..184, 104..120).</summary>
[Collection("Console")]
public class CombatPlayTests(ITestOutputHelper log)
{
    private static readonly string[] PlaceFoe = ["--place", $"{TestGame.Foe}", "13", "7"];
    // The world screen's right button puts the input in attack mode; a click on the creature strikes it.
    private static readonly string[] Strike = ["--right", "--click", "180", "108", "--dump", "--frames", "3"];
    // In combat a click on the creature beside the member strikes it.
    private static readonly string[] StrikeAgain = ["--click", "180", "108", "--dump", "--frames", "10"];

    private (int Code, string Output) Play(TestGame game, params string[] steps)
    {
        var run = game.Main(["play", game.SavePath, "--snapshot", Path.Combine(game.Folder, "shot.png"), .. steps]);
        log.WriteLine(run.Output);
        return run;
    }

    /// <summary>An actor's hit points at each --dump, in turn.</summary>
    private static int[] HitPoints(string output, int actor) =>
        [.. Regex.Matches(output, $@"actor {actor}: .* hit points (-?\d+)").Select(m => int.Parse(m.Groups[1].Value))];

    [Theory]
    // The world screen's right button, or a right click on the scene, puts the input in attack mode.
    [InlineData("--right")]
    [InlineData("--rclick", "100", "60")]
    public void AnAttackMissesOrHitsForItsDamage(params string[] attackMode)
    {
        using var game = new TestGame();
        game.AddFoe();

        var (code, output) = Play(game, [.. PlaceFoe, .. attackMode, .. Strike[1..], .. StrikeAgain]);

        Assert.Equal(0, code);
        Assert.Contains("click at (180, 108): Attacked; combat 1", output);
        // The random stream opens with a natural 1, which always misses; the next blow of 1d4+2 hits.
        var hitPoints = HitPoints(output, TestGame.Foe);
        Assert.Equal(TestGame.FoeHitPoints, hitPoints[0]);
        Assert.InRange(TestGame.FoeHitPoints - hitPoints[1], 3, 6);
        Assert.Contains($"damage {TestGame.FoeHitPoints - hitPoints[1]} on {TestGame.Foe}", output);
        Assert.All(HitPoints(output, 0), left => Assert.Equal(TestGame.MemberHitPoints, left));
    }

    [Fact]
    public void ABlowEndsTheStrikersInvisibilityWhateverPowerGaveIt()
    {
        using var game = new TestGame();
        game.AddFoe();
        // Power 190 is not one of the 34 spells a party slot marks, so its end clears no spell mark.
        game.Afflict(DarkSun.Core.World.EffectKind.Invisible, source: 3, power: 190, countdown: 1);

        var (code, output) = Play(game, [.. PlaceFoe, "--dump", .. Strike]);

        Assert.Equal(0, code);
        var effects = Regex.Matches(output, @"actor 0: .*(effects \[.*\])").Select(m => m.Groups[1].Value).ToArray();
        Assert.Equal(["effects [23]", "effects []"], effects);
    }

    [Fact]
    public void StrengthAddsItsDamageBonusToTheBlow()
    {
        // The same random stream rolls the same 1d4+2 for both: strength 18 adds 2, strength 10 nothing.
        int Damage(byte strength)
        {
            using var game = new TestGame();
            game.AddFoe(memberStrength: strength);
            var (code, output) = Play(game, [.. PlaceFoe, .. Strike, .. StrikeAgain]);
            Assert.Equal(0, code);
            return TestGame.FoeHitPoints - HitPoints(output, TestGame.Foe)[1];
        }

        int roll = Damage(10);
        Assert.InRange(roll, 3, 6);
        Assert.Equal(roll + 2, Damage(18));
    }

    [Fact]
    public void ACreatureAtZeroHitPointsIsRemovedAndTheFightEnds()
    {
        using var game = new TestGame();
        game.AddFoe();

        var (code, output) = Play(game, [.. PlaceFoe, .. Strike, .. StrikeAgain, .. StrikeAgain, "--dump"]);

        Assert.Equal(0, code);
        Assert.Equal(2, HitPoints(output, TestGame.Foe).Length);
        Assert.Contains("selected actor 0, mode 0, region 3", output);
        // Neither in the catalog nor on the screen.
        var image = LauncherPng.Read(File.ReadAllBytes(Path.Combine(game.Folder, "shot.png")));
        var foe = Palette.Read(TestGame.PaletteBytes())[TestGame.FoeColour];
        var shown = new HashSet<uint>();
        for (var y = 0; y < image.Height; y++)
            for (var x = 0; x < image.Width; x++)
                shown.Add(image.At(x, y) & 0xFFFFFFu);
        Assert.DoesNotContain((uint)Expand(foe.Red) << 16 | (uint)Expand(foe.Green) << 8 | Expand(foe.Blue), shown);
    }

    private static byte Expand(byte six) => DarkSun.Presentation.IndexedCanvas.Expand(six);

    [Fact]
    public void TheCreatureStrikesBackAndThePartysDeathIsGameOver()
    {
        using var game = new TestGame();
        game.AddFoe(memberHitPoints: 1, foeToHit: 0);

        var (code, output) = Play(game, [.. PlaceFoe, .. Strike, "--dump"]);

        Assert.Equal(0, code);
        Assert.Contains($"damage", output);
        Assert.True(HitPoints(output, 0)[^1] <= 0);
        Assert.Contains("mode 0, region 3, game over", output);
    }

    [Fact]
    public void ARestOnABedRestoresHitPoints()
    {
        using var game = new TestGame();
        game.AddBed(13, 7, memberHitPoints: 2);

        var (code, output) = Play(game, "--dump", "--act", "Rest", "180", "108", "--dump");

        Assert.Equal(0, code);
        Assert.Contains($"object at (180, 108): {TestGame.Bed}, actions Rest", output);
        Assert.Equal([2, TestGame.MemberHitPoints], HitPoints(output, 0));
    }

    [Theory]
    // The 'c' key opens the spell screen (its window at (0, 9)); a click on the spell's row casts
    // it on the member, who is blessed. With no casts left the row only shows its notice.
    [InlineData(1, "effects [7]")]
    [InlineData(0, "effects []")]
    public void ASpellCastFromTheSpellScreenAppliesItsCondition(byte casts, string after)
    {
        using var game = new TestGame();
        game.AddSpell(DarkSun.Core.World.EffectKind.Blessed, casts);

        var (code, output) = Play(game, "--word", "0063", "--gclick", "12", "113", "--dump");

        Assert.Equal(0, code);
        Assert.Matches($@"actor 0: .* {Regex.Escape(after)}", output);
    }

    [Theory]
    // A healer of level 5 casts its spells on the party as it rests: spell 105 frees the slowed
    // member. At level 3 no spell is cast and the condition stays.
    [InlineData(5, "effects []")]
    [InlineData(3, "effects [47]")]
    public void AHealersSpellAtRestLiftsTheCondition(byte level, string after)
    {
        using var game = new TestGame();
        game.AddBed(13, 7, memberHitPoints: 2, memberLevel: level);
        game.Afflict(DarkSun.Core.World.EffectKind.Slowed);

        var (code, output) = Play(game, "--dump", "--act", "Rest", "180", "108", "--dump");

        Assert.Equal(0, code);
        var effects = Regex.Matches(output, @"actor 0: .*(effects \[.*\])").Select(m => m.Groups[1].Value).ToArray();
        Assert.Equal(["effects [47]", after], effects);
    }
}
