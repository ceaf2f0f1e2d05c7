/*
 * Plays DRT movie scenes from the command line. --scene takes a comma-separated list that defaults
 * to scene 1, and --seconds caps play time. Inside SdlRuntime.Run a GUI session is opened, visible
 * unless --hidden, and the chosen shell is wrapped in a time limit. Each scene opens and closes
 * the scene file and ends the player in turn, and the loop stops after the first scene that does
 * not play. With --snapshot the final screen is written as a PNG.
 */
namespace DarkSun.Host.Sdl;

using System.Globalization;
using DarkSun.Presentation;

/// <summary>Plays the given scenes' DRT movies in a window, or headless with <c>--hidden</c>, optionally for
/// a limited time, and can save the last screen as a PNG.</summary>
internal static class MovieCommand
{
    public static int Run(string folder, string[] args)
    {
        // int.Parse throws on any entry that is not a whole number.
        var scenes =
            (CommandLine.Option(args, "--scene") ?? "1").Split(',').Select(s => int.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        var seconds = CommandLine.Option(args, "--seconds") is { } value
            ? double.Parse(value, CultureInfo.InvariantCulture)
            : double.PositiveInfinity;
        var hidden = args.Contains("--hidden");
        var output = CommandLine.Option(args, "--snapshot"); // the last screen, as a PNG
        return SdlRuntime.Run(() =>
        {
            using var gui = new GuiSession(folder, visible: !hidden);
            IMovieShell shell = hidden ? new ManualMovieShell() : new SdlMovieShell(gui);
            // The shell clock counts milliseconds; with no --seconds the limit is infinite and
            // never reached.
            var limited = new LimitedShell(shell, seconds * 1000);
            var host = SdlStoryScenesHost.Create(
                gui.Stack, gui.Dac, new PaletteCycles(), limited, folder, sound: null, log: Console.WriteLine, enabled: true);
            foreach (var n in scenes)
            {
                if (!host.OpenSceneFile())
                {
                    // The lambda returns 2 when the scene file cannot be opened, skipping any
                    // later scenes and the snapshot.
                    return 2;
                }

                var played = host.PlayScene(n);
                // Now is in milliseconds, so dividing by 1000 prints seconds.
                Console.WriteLine($"scene {n}: {(played ? "played" : $"stopped (error {host.Movie.LastError:X})")}; {host.Host.FramesDrawn} frames, {shell.Now / 1000:F1} s");
                host.CloseSceneFile();
                host.EndPlayer();
                if (!played)
                {
                    break;
                }
            }

            if (output != null)
            {
                gui.Present();
                PngWriter.WriteScreen(output, gui.Capture());
                Console.WriteLine($"{output}: the last screen");
            }

            return 0;
        });
    }

    /// <summary>Ends the playback once the inner shell's clock reaches the given time.</summary>
    private sealed class LimitedShell(IMovieShell inner, double limitMilliseconds) : IMovieShell
    {
        public double Now => inner.Now;

        public void Idle() => inner.Idle();

        public void Show(IndexedCanvas page) => inner.Show(page);

        public MovieEvents Pump()
        {
            var events = inner.Pump();
            // The inner shell's own quit is kept, and the limit only adds one.
            return events with { Quit = events.Quit || inner.Now >= limitMilliseconds };
        }
    }
}
