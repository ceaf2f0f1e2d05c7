using DarkSun.Content;
using DarkSun.Content.Gff;
using DarkSun.Content.Graphics;
using DarkSun.Core.Audio;
using DarkSun.Core.Cinematics;
using DarkSun.Core.World;
using DarkSun.Presentation;
using DarkSun.Presentation.Gui.Interface;
using DarkSun.Presentation.Gui;

namespace DarkSun.Host.Sdl;

/// <summary>
/// The game's story scenes, played by the cinematic script through the movie host.
/// </summary>
internal sealed class SdlStoryScenesHost : IStoryScenesHost
{
    private static readonly GffTag Cmat = GffTag.Parse("CMAT");

    private readonly GuiStack _stack;
    private readonly VgaDac _dac;
    private readonly PaletteCycles _cycles;
    private readonly ScreenFades _fades;
    private readonly string _folder;
    private readonly Action<string> _log;

    private GffArchive? _cine;
    private PaletteCycleSlot[]? _savedCycles;
    private byte[]? _savedPalette;
    private byte[]? _savedPage;
    private byte[]? _still;

    private SdlStoryScenesHost(GuiStack stack, VgaDac dac, PaletteCycles cycles, string folder,
        Action<string> log, SdlMovieHost host, Movie movie, MovieState state, SdlMovieVideo video)
    {
        _stack = stack;
        _dac = dac;
        _cycles = cycles;
        _folder = folder;
        _log = log;
        Host = host;
        Movie = movie;
        State = state;
        Video = video;

        // The fades step the DAC and wait on the movie host's retrace between steps.
        _fades = new ScreenFades(stack.Surfaces, stack.Canvases, stack.Painter,
            new RetracePalette(dac, host));
    }

    /// <summary>
    /// Builds the movie, its operations and its host; the sound engine and the log are optional,
    /// because unattended runs have neither.
    /// </summary>
    public static SdlStoryScenesHost Create(GuiStack stack, VgaDac dac, PaletteCycles cycles,
        IMovieShell shell, string folder, SoundEngine? sound, Action<string>? log, bool enabled)
    {
        MovieState state = new();
        SdlMovieHost host = new(state, stack, dac, cycles, shell);
        SdlMovieVideo video = new(stack);

        // Without a sound engine the movie gets a silent one, so the script still runs.
        Movie movie = new(state, host, sound ?? new SoundEngine(new SoundTable(), new SilentSoundDevice(), new MusicDriver()));
        TransitionState transitionState = new();
        Transition transition = new(transitionState, video, new SdlLineTracer(), movie);
        MovieOperations.Install(movie, transition, new MovieTransition(movie, video, host), new MovieScene(movie, video, host));

        // Each tick of the script's timer steps the movie's colour cycles.
        host.TimerTick = movie.PumpColorCycle;

        // LSEQ sequences are searched first when the sound device is of type 3.
        host.RolandSequences = () => sound?.Info.Type == 3;

        // The music operation (0x64) is wrapped so the host's clock learns of every cue it starts.
        DarkSun.Core.Cinematics.MovieOperation startMusic = movie.Operations[0x64]!.Value;
        // The copy keeps the original handler, so the wrapper calls that one rather than itself.
        // MusicStarted runs after it, once the cue it set is in the state. Install must already
        // have filled 0x64, since Value throws on an empty entry.
        movie.Operations[0x64] = startMusic with
        {
            Handler = () =>
            {
                int returned = startMusic.Handler!();
                host.MusicStarted(state.MusicCue);
                return returned;
            },
        };

        // A no-op when none is given, so neither host checks the log for null.
        Action<string> logger = log ?? (_ => { });
        host.Log = logger;
        return new SdlStoryScenesHost(stack, dac, cycles, folder, logger, host, movie, state, video)
        {
            Enabled = enabled,
        };
    }

    public SdlMovieHost Host
    {
        get;
    }

    public Movie Movie
    {
        get;
    }

    public MovieState State
    {
        get;
    }

    public SdlMovieVideo Video
    {
        get;
    }

    public bool Enabled
    {
        get; set;
    }

    /// <summary>The intro has its own switch.</summary>
    public bool IntroEnabled
    {
        get;
        set;
    } = true;

    public bool QuitRequested => Host.QuitRequested;

    public bool EnterMode(int mode)
    {
        // Save the colour cycles and the palette, then stop the cycles.
        _savedCycles = new PaletteCycleSlot[16];
        // The slots are saved before the cycles stop, so LeaveMode restores them as they were.
        for (int i = 0; i < _savedCycles.Length; i++)
        {
            _savedCycles[i] = _cycles[i];
        }

        // Shared with HoldScene: whichever of LeaveMode and ResumeScene runs first restores this
        // palette and clears it.
        _savedPalette = _dac.Colors.ToArray();
        Host.StopColorCycles();
        return true;
    }

    public void LeaveMode(int again)
    {
        // Restore what EnterMode saved.
        if (_savedCycles is not null)
        {
            for (int i = 0; i < _savedCycles.Length; i++)
            {
                _cycles[i] = _savedCycles[i];
            }
        }

        if (_savedPalette is not null)
        {
            _dac.WriteRange(_savedPalette, 0, 256);
        }

        // Cleared, so a second LeaveMode restores nothing and only presents.
        _savedCycles = null;
        _savedPalette = null;
        Host.Show();
    }

    /// <summary>
    /// Opens <c>CINE.GFF</c> in the game folder once and hands it to the movie host.
    /// </summary>
    public bool OpenSceneFile()
    {
        try
        {
            string path = Path.Combine(_folder, "CINE.GFF");
            // Opened only once. After CloseSceneFile, the same archive is reattached without
            // reading the folder again.
            _cine ??= GameFiles.TryOpen(_folder, "CINE.GFF");
            if (_cine is null)
            {
                _log(path + ": the cinematic file is not in the game folder");
                return false;
            }

            Host.Archive = _cine;
            return true;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // Exceptions of other types propagate to the caller.
            _log("CINE.GFF: " + ex.Message);
            return false;
        }
    }

    public void CloseSceneFile() => Host.Archive = null;

    public bool PlayScene(int scene)
    {
        try
        {
            // Negative scene numbers wrap in the cast to uint. Only a result of 1 counts as
            // played.
            return Movie.Run((uint)scene) == 1;
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException
            or DivideByZeroException or IndexOutOfRangeException or ArgumentException)
        {
            // A scene that fails stops on its own; the caller carries on.
            _log($"Scene {scene}: stopped: {ex.Message} (error {Movie.LastError:X})");
            return false;
        }
    }

    public void EndPlayer()
    {
        Movie.Shutdown();
        Host.Show();
    }

    public void ClearPages()
    {
        // Both pages emptied, screen to black.
        Host.FillSurface(1, 0);
        // The hidden page is cleared first, so neither page holds the old picture when the screen
        // is presented.
        Host.FillSurface(0, 0);
        Host.Show();
    }

    public void FadeToBlack()
    {
        Host.FillSurface(1, 0);
        // The hidden page is cleared before the fade and the screen after it, so both end black.
        _fades.FadeToColour(0, 0);
        Host.FillSurface(0, 0);
        Host.Show();
    }

    public void PrepareDisplay()
    {
    }

    public void HoldScene()
    {
        // Only the screen pixels are held; the hidden page and its coverage are not.
        _savedPage = _stack.Screen.Pixels.ToArray();
        _savedPalette = _dac.Colors.ToArray();
    }

    public bool LoadStill(int id)
    {
        // Stills come from the interface resources only, never from the cinematic file.
        _still = _stack.Resources.Archive.ReadChunk(Cmat, id);
        if (_still is null)
        {
            return false;
        }

        // The still's own palette, when the resources hold one.
        byte[]? palette = _stack.Resources.Archive.ReadChunk(Palette.StillPaletteType, id);
        if (palette is not null)
        {
            // The palette takes effect at load, before ShowStill draws anything.
            Host.WritePalette(palette, 0, 256);
        }

        return true;
    }

    public void ShowStill()
    {
        if (_still is not null)
        {
            // Drawn on the hidden page, then faded in.
            Host.DrawBitmap(1, 0, 0, 0, _still, 0);
            // The draw on page 1 is not counted in FramesDrawn, which counts the screen only.
            _fades.FadeIn(1, 0);
            Host.Show();
        }

        // Cleared, so a still is shown once per load.
        _still = null;
    }

    /// <summary>Waits <paramref name="ticks"/> 70 Hz retraces.</summary>
    public void Wait(int ticks) => Host.WaitRetraces(ticks);

    public void ResumeScene()
    {
        if (_savedPage is not null)
        {
            _savedPage.CopyTo(_stack.Screen.Pixels, 0);
        }

        if (_savedPalette is not null)
        {
            _dac.WriteRange(_savedPalette, 0, 256);
        }

        _savedPage = null;
        _savedPalette = null;
        Host.Show();
    }

    /// <summary>
    /// The fades' palette: the DAC, with the movie host's retrace wait, which presents and then
    /// waits for the next retrace since the last one.
    /// </summary>
    private sealed class RetracePalette : IFadePalette
    {
        private readonly VgaDac _dac;
        private readonly SdlMovieHost _host;

        public RetracePalette(VgaDac dac, SdlMovieHost host)
        {
            _dac = dac;
            _host = host;
        }

        public (byte Red, byte Green, byte Blue) Read(int index) => _dac.Read(index);

        public void Write(int index, byte red, byte green, byte blue) => _dac.Write(index, red, green, blue);

        /// <summary>
        /// Each fade step presents and waits one 70 Hz period. The wait keeps servicing the timer,
        /// the music clock and input.
        /// </summary>
        public void WaitRetrace() => _host.WaitRetrace();
    }
}
