using DarkSun.Content;
using DarkSun.Core.Cinematics;
using DarkSun.Core.Frontend;
using DarkSun.Presentation;

namespace DarkSun.Host.Sdl;

/// <summary>The game after the launcher's Play: a new game with its opening, the title screen,
/// then play in the world window; a load or the game's end comes back here.</summary>
internal static class GameShell
{
    /// <summary>Told when the title screen has opened (a replay or a test answers it here).</summary>
    internal static Action<TitleScreen>? TitleOpened { get; set; }

    /// <summary>Told when a game has been attached to the world window (a replay or a test answers it here).</summary>
    internal static Action<WorldWindow>? Attached { get; set; }

    public static int Run(string folder, HostSettings settings) => SdlRuntime.Run(() =>
    {
        PlayCommand.SetFolder(folder);
        using var gui = new GuiSession(folder, visible: true);
        var shared = GameFiles.Open(folder, "GPLDATA.GFF");
        var ui = GameFiles.Open(folder, "RESOURCE.GFF");
        var art = GuiArt.Load(ui, shared, [GameFiles.Open(folder, "SEGOBJEX.GFF"), ui]);
        string? save = null;
        var first = true;
        while (true)
        {
            using var window = new WorldWindow(TextWindowArt.Load(ui, shared), true, gui);
            var session = save is null
                ? GameSession.NewGame(folder, window.Text, PlayCommand.MakeView, Console.WriteLine)
                : GameSession.Open(folder, save, window.Text, PlayCommand.MakeView, Console.WriteLine);
            using var sound = session.ConnectSound(PlayCommand.SoundOutputs(folder, null));
            var movies = session.ConnectMovies(gui);
            movies.Host.QuickSkip = settings.QuickSkip;
            movies.IntroEnabled = !settings.NoIntro;
            window.Attach(session, art);
            PlayCommand.ConnectEncounters(session, ui);
            session.GameOverRequested = () => new GameOver(session.World) { Host = new StackGameOver(gui) }.Run();
            Attached?.Invoke(window);
            if (save is null)
            {
                // The opening and the warning come once a run; a game over goes straight to the title.
                if (first)
                {
                    if (!settings.NoIntro) session.World.Scenes.Show(StoryScenes.Opening);
                    if (!GameFolder.ExecutableSupported(folder))
                        SdlNative.SDL_ShowSimpleMessageBox(SdlNative.MessageBoxWarning, ProblemReport.Title, GameFolder.UnsupportedWarning, gui.Window);
                    first = false;
                }
                if (!TitleLoop(gui, window, session)) return 0;
            }
            // A load chosen on the title opens that game instead.
            if (window.LoadedPath is null) window.Run();
            if (window.LoadedPath is { } path)
            {
                save = path;
                continue;
            }
            if (window.QuitToTitle)
            {
                save = null;
                continue;
            }
            return 0;
        }
    });

    /// <summary>The title screen over a session's world in the window's stack: Start begins the
    /// game, Create opens the character screens, Load the save menu; the screens' Title comes back.</summary>
    internal static TitleScreen Title(WorldWindow window, GameSession session)
    {
        var host = new StackTitleHost(window.Gui);
        var title = new TitleScreen(session.World)
        {
            Host = host,
            StartRequested = session.StartGame,
            LoadRequested = () => window.SaveMenu?.Open(null, true),
        };
        host.Title = title;
        window.OpenTitle = flag => title.Open(flag);
        return title;
    }

    /// <summary>Runs the title screen until Start (true), a chosen load (true), Exit or a closed
    /// window (false).</summary>
    private static bool TitleLoop(GuiSession gui, WorldWindow window, GameSession session)
    {
        var title = Title(window, session);
        var started = false;
        title.StartRequested = () =>
        {
            started = true;
            session.StartGame();
        };
        // A load left without choosing a game goes back to the title.
        if (window.SaveMenu is { } menu)
            menu.Finished = _ => { if (window.LoadedPath is null) title.Open(0); };
        gui.UsePalette(session.View.Palette);
        title.Running = true;
        title.Open(1);
        TitleOpened?.Invoke(title);
        while (!started && title.Running && window.LoadedPath is null)
        {
            if (!gui.Pump()) return false;
            GuiInputPump.Run(gui.Stack);
            window.Screens?.Tick();
            gui.Stack.Display.Present();
            gui.Present();
            SdlNative.SDL_Delay(10);
        }
        if (window.SaveMenu is { } open) open.Finished = null;
        return started || window.LoadedPath is not null;
    }
}
