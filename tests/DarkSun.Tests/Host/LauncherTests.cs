using DarkSun.Host.Sdl;

namespace DarkSun.Tests.Host;

[Collection("Console")]
public class LauncherTests
{
    private static string NewFolder() => Directory.CreateTempSubdirectory("dsun-host").FullName;

    /// <summary>Runs the program's start, returning the exit code and what it wrote to standard error.</summary>
    internal static (int Code, string Errors) Run(params string[] args)
    {
        var saved = Console.Error;
        var errors = new StringWriter();
        Console.SetError(errors);
        try { return (EntryPoint.Main(args), errors.ToString()); }
        finally { Console.SetError(saved); }
    }

    private static LauncherImage Snapshot(string settingsJson)
    {
        string folder = NewFolder();
        string settings = Path.Combine(folder, "settings.json"), png = Path.Combine(folder, "out.png");
        File.WriteAllText(settings, settingsJson);
        Assert.Equal(0, Run("launcher", "--snapshot", png, "--settings", settings).Code);
        return LauncherPng.Read(File.ReadAllBytes(png));
    }

    [Fact]
    public void SnapshotShowsTheGameFolderFromTheSettingsFile()
    {
        string game = NewFolder();
        var shown = Snapshot($$"""{ "game": "{{game.Replace("\\", "\\\\")}}" }""");
        var empty = Snapshot("{}");

        Assert.Equal((1280, 720), (shown.Width, shown.Height));
        // The folder's field on the General tab: its text differs from the empty field's prompt.
        bool differs = false;
        for (int y = 212; y < 242 && !differs; y++)
            for (int x = 680; x < 960 && !differs; x++)
                differs = shown.At(x, y) != empty.At(x, y);
        Assert.True(differs);
    }

    [Fact]
    public void SettingsFileReadsBackTheValuesWritten()
    {
        string path = Path.Combine(NewFolder(), "settings.json");
        var written = new HostSettings { Game = NewFolder() }.ApplyArguments(
            ["--fullscreen", "--scale", "3", "--filter", "linear", "--frame-ticks", "6", "--no-smooth",
             "--no-intro", "--no-sound", "--music-device", "fm", "--music-volume", "90", "--mt32-roms", "/roms"]);
        Assert.True(written.Save(path, out _));

        var read = HostSettings.Resolve(["--settings", path]);

        Assert.Empty(read.Warnings);
        Assert.Equal(written.ToJson(), read.Stored.ToJson());
        Assert.Equal((3, MusicDevice.Fm, 90, false), (read.Stored.Scale, read.Stored.MusicDevice, read.Stored.MusicVolume, read.Stored.Sound));
    }

    [Fact]
    public void GameFolderLackingARequiredFileIsReported()
    {
        string game = NewFolder();
        foreach (var name in GameFolder.RequiredFiles.Where(n => n != "SEGOBJEX.GFF"))
            File.WriteAllBytes(Path.Combine(game, name), []);

        var (code, errors) = Run("play", "SAVE01.SAV", "--game", game, "--settings", Path.Combine(game, "settings.json"));

        Assert.Equal(2, code);
        Assert.Contains("missing SEGOBJEX.GFF", errors);
    }
}
