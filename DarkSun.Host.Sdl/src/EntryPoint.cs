/*
 * Main splits off a verb, resolves the settings from the remaining arguments and prints their
 * warnings, finds the game folder from --game or the stored settings, and sets up problem
 * reporting before dispatching. Each verb that runs the game checks the folder with HasGame first,
 * ending with 2 when it is invalid, then activates the effective settings. Any unmatched verb
 * prints the usage and returns 64.
 */
namespace DarkSun.Host.Sdl;

/// <summary>The program's start: settings first, then the verb.</summary>
internal static class EntryPoint
{
    internal const string Usage =
        "usage: DarkSun.Host.Sdl [launcher --snapshot OUT.png | play SAVE [steps] [--snapshot OUT.png] | " +
        "movie [--scene N,M] [--seconds S] [--hidden] [--snapshot OUT.png]] [--game DIR] [--settings FILE] [settings switches]";

    /// <summary>Reports and the log live beside the saves' default folder.</summary>
    static string DataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DarkSunRewrite");

    public static int Main(string[] args)
    {
        ParentConsole.Attach();
        // A first argument that is not a switch names the verb; none opens the launcher.
        string verb = args.Length > 0 && !args[0].StartsWith("--", StringComparison.Ordinal) ? args[0] : "";
        // The verb is dropped so that switches and positional arguments read the same either way;
        // for "play SAVE 10", rest is ["SAVE", "10"] and rest[0] is the save.
        string[] rest = verb.Length == 0 ? args : args[1..];
        var resolved = HostSettings.Resolve(rest);
        foreach (var warning in resolved.Warnings) Console.Error.WriteLine(warning);
        string? folder = HostSettings.LocateGame(CommandLine.Option(rest, "--game"), resolved.Stored.Game);
        ProblemReport.Context = new ReportContext(Path.Combine(DataFolder, "reports"),
            Path.Combine(DataFolder, "playtest.log"), resolved.Path, SaveMenuWindow.DefaultFolder(), null, rest);
        ProblemReport.GameText = GameFolder.ExecutableLine(folder);
        switch (verb)
        {
            // "launcher" without --snapshot matches no case and falls to the usage.
            case "launcher" when CommandLine.Option(rest, "--snapshot") is { } png:
                Launcher.Snapshot(resolved.Stored, resolved.Path, folder, png);
                return 0;
            case "":
                if (Launcher.Run(resolved.Stored, resolved.Path, folder) != LauncherResult.Play) return 0;
                // Once Play is chosen, the settings are resolved again and the folder is re-read
                // from them, so the report text is rebuilt for that folder.
                resolved = resolved.WithArguments(rest);
                folder = resolved.Stored.Game;
                if (!HasGame(folder)) return 2;
                resolved.Effective.Activate();
                ProblemReport.GameText = GameFolder.ExecutableLine(folder);
                return GameShell.Run(folder, resolved.Effective);
            // "play" with nothing after it falls to the usage.
            case "play" when rest.Length > 0:
                if (!HasGame(folder)) return 2;
                resolved.Effective.Activate();
                return PlayCommand.Run(folder, rest, rest[0]);
            case "movie":
                if (!HasGame(folder)) return 2;
                resolved.Effective.Activate();
                return MovieCommand.Run(folder, rest);
            default:
                Console.Error.WriteLine(Usage);
                return 64;
        }
    }

    /// <summary>A missing or incomplete game folder is reported, and the run ends with 2.</summary>
    static bool HasGame(string? folder)
    {
        if (GameFolder.IsValid(folder)) return true;
        Console.Error.WriteLine(GameFolder.Describe(folder));
        return false;
    }
}
