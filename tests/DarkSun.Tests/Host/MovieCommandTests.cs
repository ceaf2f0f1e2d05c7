using System.Runtime.InteropServices;
using DarkSun.Content.Gff;
using DarkSun.Host.Sdl;

namespace DarkSun.Tests.Host;

/// <summary>The `movie` verb, headless on the test game folder (SDL's dummy video driver).</summary>
[Collection("Console")]
public class MovieCommandTests
{
    [Fact]
    public void SceneDrawsItsPaletteAndBitmap()
    {
        using var game = new TestGame();
        // Scene 1: load palette 1 (op 22), still 1 into slot 0 (op 40), draw it at 0,0 (op 42), flip (op 43), end.
        ushort[] words = [0x1604, 1, 0x2806, 0, 1, 0x2A08, 0, 0, 0, 0x2B02, 0x0002];
        byte[] palette = new byte[768];
        palette[48 * 3] = 63;                                  // colour 48 is pure red
        File.WriteAllBytes(Path.Combine(game.Folder, "CINE.GFF"), new GffBuilder()
            .Add(GffTag.Parse("ACF "), 1, MemoryMarshal.AsBytes(words.AsSpan()).ToArray())
            .Add(GffTag.Parse("PAL "), 1, palette)
            .Add(GffTag.Parse("BMP "), 1, TestGame.TileImage(48))
            .Build().ToBytes());
        string png = Path.Combine(game.Folder, "movie.png");

        var (code, output) = game.Main("movie", "--scene", "1", "--hidden", "--snapshot", png);

        Assert.Equal(0, code);
        Assert.Contains("scene 1: played", output);
        uint pixel = LauncherPng.Read(File.ReadAllBytes(png)).At(8, 8);
        Assert.True((pixel >> 16 & 0xFF) > 200 && (pixel >> 8 & 0xFF) < 40 && (pixel & 0xFF) < 40, $"{pixel:X8}");
    }

    [Fact]
    public void FolderWithoutCineExitsTwo()
    {
        using var game = new TestGame();
        Assert.Equal(2, game.Main("movie", "--hidden").Code);
    }
}
