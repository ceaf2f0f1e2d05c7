using DarkSun.Content;
using DarkSun.Content.Gff;
using DarkSun.Content.Graphics;
using DarkSun.Core.Audio;
using DarkSun.Core.Cinematics;
using DarkSun.Core.Frontend;
using DarkSun.Core.Scripting;
using DarkSun.Core.World;
using DarkSun.Core.World.Regions;
using DarkSun.Presentation;
using DarkSun.Persistence;

namespace DarkSun.Host.Sdl;

/// <summary>A ported region shown in a window: a saved game or a new game,
/// with its scripts, sound and story scenes, driven one tick at a time on
/// the game's clock.</summary>
internal sealed class GameSession : IRegionSwitch, IRegionHost
{
    /// <summary>The game's clock: 96 world ticks a second. The window paces
    /// the engine to this once the opening screens hand over on their own clock.</summary>
    public const int TicksPerSecond = 96;

    private readonly string _folder;
    private readonly GffArchive _shared;
    private readonly GffArchive _objects;
    private GffArchive _region;
    private readonly Func<GffArchive, GffArchive, GffArchive, IWorldView> _viewFactory;
    private readonly Action<string> _log;
    /// <summary>
    /// Set only through the object initializer in Create; the constructor leaves them unset.
    /// </summary>
    private LoggedScriptWorld _script = null!;
    private GffArchive _resource = null!;
    private bool _suspended;

    /// <summary>The simulation's pacer: the pacer class on the game's clock.</summary>
    internal TickPacer Pacer { get; } = new(null);

    /// <summary>The clock's first reading in this session. The clock takes the
    /// milliseconds since this started rather than the whole of them, so a
    /// recent start never sits thousands of ticks ahead of the clock a loaded
    /// game handed over.</summary>
    private uint _firstTick;

    /// <summary>Gets or sets the per-frame render and present hook.</summary>
    public Action Frame { get; set; } = () => { };

    /// <summary>Gets or sets the hook the game's end reports through.</summary>
    public Action? GameOverRequested { get; set; }

    /// <summary>Gets the colour-cycle schedule.</summary>
    public PaletteCycles Cycles { get; } = new();

    /// <summary>Gets or sets the display the due colour shift is pushed into.</summary>
    public Action<PaletteCycles>? CycleDisplay { get; set; }

    private GameSession(string folder, GffArchive shared, GffArchive objects, GameWorld world, ScriptMachine machine, ScriptEvents events, IWorldView view, Func<GffArchive, GffArchive, GffArchive, IWorldView> viewFactory, Action<string> log, GffArchive region)
    {
        _folder = folder;
        _shared = shared;
        _objects = objects;
        _log = log;
        _region = region;
        World = world;
        Machine = machine;
        Events = events;
        View = view;
        _viewFactory = viewFactory;
        _firstTick = world.Engine.Animations.Clock;
        // The lambda defers to FindObject at click time, so it sees the View and BitmapSizes a
        // later scene rebuild installs.
        Clicks = new RegionClicks(world, events, (x, y, sx, sy) => FindObject(x, y, sx, sy));
    }

    /// <summary>Gets the live world.</summary>
    public GameWorld World { get; }

    /// <summary>Gets the object under a viewer point: on a scene that carries
    /// its bitmap sizes the scene's own bitmaps are tested, otherwise the view
    /// is asked.</summary>
    /// <param name="viewX">The viewer point's horizontal coordinate.</param>
    /// <param name="viewY">The viewer point's vertical coordinate.</param>
    /// <param name="screenX">The screen point's horizontal coordinate.</param>
    /// <param name="screenY">The screen point's vertical coordinate.</param>
    internal int? FindObject(int viewX, int viewY, int screenX, int screenY)
    {
        // BitmapSizes is assigned on each scene rebuild; until one has run, the view answers
        // instead.
        if (World.BitmapSizes is IBitmapData bitmaps)
        {
            var found = new DarkSun.Core.World.ObjectAtPoint(World, bitmaps).Find(viewX, viewY, screenX, screenY);
            // The bitmap test reports no hit as -1; callers get null for it, the same as from the
            // view.
            return found != -1 ? found : null;
        }

        return View.ObjectAt(World, viewX, viewY, screenX, screenY);
    }

    /// <summary>Gets the game folder this session plays from.</summary>
    public string Folder => _folder;

    /// <summary>Gets the archives an object's record can name: the area's own
    /// objects (OBJECT.GFF) and the running region's scene.</summary>
    public IReadOnlyList<GffArchive> ObjectArchives => [_objects, _region];

    /// <summary>Gets the scripts that run with the game (MAS files).</summary>
    public ScriptMachine Machine { get; }

    /// <summary>Gets the script event hooks. Create sets them.</summary>
    public ScriptEvents Events { get; }

    /// <summary>Gets the played game's banks and scripts the session was
    /// created from.</summary>
    internal PlayedGame? Played { get; private init; }

    /// <summary>Gets the click handling over the region's objects.</summary>
    public RegionClicks Clicks { get; }

    /// <summary>Gets the current world view.</summary>
    public IWorldView View { get; private set; }

    /// <summary>Gets the engine's one-tick update: the single path the window's
    /// loop drives.</summary>
    public WorldUpdate Update { get; private set; }

    /// <summary>Gets the script presentation whose walks the update drives, once
    /// <see cref="ConnectPresentation"/> has been called with a stack.</summary>
    public WorldPresentation? Presentation { get; private set; }

    /// <summary>Connects the script presentation over this session's stack: the
    /// scene window the game puts its scripted scenes in, the area's render,
    /// and holds paced by the session.</summary>
    /// <param name="drawScene">Draws the area's current view.</param>
    /// <param name="show">Makes the scene window visible.</param>
    /// <param name="hold">Holds for a number of ticks at the game's clock; null is the session's own pacer.</param>
    public WorldPresentation ConnectPresentation(DarkSun.Presentation.Gui.GuiStack stack, Action<IndexedCanvas> drawScene, Action show, Action<int>? hold = null, Action<string>? log = null)
    {
        var host = new WorldPresentationHost(
            drawScene,
            show,
            hold ?? (ticks => HoldTicks(ticks, paced: true)),
            (actor, frame) => View.Sprite(World.Actors, actor, frame),
            log ?? _log);
        Presentation = new WorldPresentation(World, Update, stack, host)
        {
            SoundOut = Sound is { } sound ? sound.Effect : null,
        };
        Presentation.Connect();
        return Presentation;
    }

    /// <summary>Runs a number of world ticks, each after the pacer waits out
    /// the game's clock when paced. The unpaced hold runs the ticks at once.</summary>
    internal void HoldTicks(int ticks, bool paced)
    {
        // A zero or negative count runs no ticks.
        for (var i = 0; i < ticks; i++)
        {
            if (paced)
            {
                Pacer.Await(World.Engine.Animations.Clock);
            }

            Update.Tick();
        }
    }

    /// <summary>Gets the sound the scripts drive, once <see cref="ConnectSound"/>
    /// has been called.</summary>
    internal SdlSound? Sound { get; private set; }

    /// <summary>Connects the window's sound: the output device, the game's own
    /// files, and the script's sound and music routed here.</summary>
    internal SdlSound ConnectSound(SdlSoundOutputs outputs, bool audioThread = true, Func<ISoundDevice, ISoundDevice>? wrap = null)
    {
        // Connecting again replaces the sound; the earlier one is disposed first.
        Sound?.Dispose();
        var sound = SdlSound.Create(World, _folder, outputs, _log, audioThread, wrap);
        Sound = sound;
        _script.SoundOut = sound.Effect;
        _script.MusicOut = sound.StartMusic;

        // The arrival music goes to this sound, and the current region's
        // arrival music is started again now that the world hosts it.
        World.Regions.ArrivalMusic = sound.StartArrivalMusic;
        // The region may have been entered before any sound existed; its music is restarted now
        // that the hook points here.
        World.Regions.RepeatArrivalMusic();
        sound.RouteUpdate(Update);
        sound.RouteCombat();

        if (Presentation is { } presentation)
        {
            presentation.SoundOut = sound.Effect;
        }

        // An empty device name is not logged.
        if (outputs.Device.Length > 0)
        {
            _log(outputs.Device);
        }

        foreach (var note in outputs.Notes)
        {
            _log(note);
        }

        return sound;
    }

    /// <summary>Gets the story scene host once <see cref="ConnectMovies"/> has
    /// been called.</summary>
    internal SdlStoryScenesHost? Movies { get; private set; }

    /// <summary>Connects the story scene host: the engine's movies played in
    /// the window, with their fades going to the window's sound.</summary>
    internal SdlStoryScenesHost ConnectMovies(GuiSession gui, SoundEngine? sound = null, IMovieShell? shell = null)
    {
        // With no engine given, the window's own sound engine is used; with neither, no fade is
        // wired.
        sound ??= Sound?.Engine;
        var host = SdlStoryScenesHost.Create(gui.Stack, gui.Dac, Cycles, shell ?? new SdlMovieShell(gui), _folder, sound, _log, gui.Visible);
        World.Scenes = new StoryScenes(host, World);
        Movies = host;
        if (sound is not null)
        {
            // The window's own engine fades through the sound's scene fade; any other engine fades
            // its music directly.
            host.Host.Fade = Sound is { } window && ReferenceEquals(window.Engine, sound)
                ? window.SceneFade
                : sound.FadeMusic;
        }

        return host;
    }

    /// <summary>Gets the current region's file name, used to save a game here.</summary>
    public string RegionFile => RegionFileName(World.Region);

    /// <summary>Gets the region file name (RGN{n}.GFF) a region number names.</summary>
    public static string RegionFileName(int region) => GameFiles.RegionFileName(region);

    /// <summary>Opens the game a save holds, continuing where it was saved.</summary>
    public static GameSession Open(string folder, string savePath, IScriptText text, Func<GffArchive, GffArchive, GffArchive, IWorldView> viewFactory, Action<string> log)
    {
        // Read and parse errors propagate from here; only LoadInPlace turns them into a logged
        // false.
        var save = SaveGame.Read(GffArchive.Parse(File.ReadAllBytes(savePath)));
        return Create(folder, save.Banks[0], save, text, viewFactory, log, false);
    }

    /// <summary>Starts a new game in this folder: the new-game banks, with a
    /// fresh party from the creation tables in the game's own executable.</summary>
    public static GameSession NewGame(string folder, IScriptText text, Func<GffArchive, GffArchive, GffArchive, IWorldView> viewFactory, Action<string> log) =>
        Create(folder, NewGameBank.Create(), NewGameBank.WorkingSave(), text, viewFactory, log, true);

    private static GameSession Create(string folder, SaveBank bank, SaveGame save, IScriptText text, Func<GffArchive, GffArchive, GffArchive, IWorldView> viewFactory, Action<string> log, bool newGame)
    {
        GameSession? session = null;
        // GameSetup.Load needs a region host before the session exists, so this forwards through
        // the variable; a host call before the session is assigned below would dereference null.
        var regionHost = new SessionRegionHost(() => session);
        var played = new LoggedScriptWorld(log);
        var game = GameSetup.Load(folder, bank, save, text, played, regionHost);
        var world = game.World;
        // The engine's tables out of the game's own executable: powers, spells, the interface's
        // texts and the creation tables.
        world.LoadExecutableTables(GameFiles.ReadExecutable(folder));
        var region = game.RegionArchive(world.Region);
        // The initializer sets Update, Played, _resource and _script right after construction; the
        // steps below read them.
        session = new GameSession(folder, game.Shared, game.Objects, world, game.Machine, game.Events, viewFactory(region, game.Shared, game.Objects), viewFactory, log, region)
        {
            Update = game.Update,
            Played = game,
            _resource = game.Resource,
            _script = played,
        };

        session.Update.SceneMode = 0;
        // Must follow the initializer, since Update is null until then.
        session.Frame = session.Update.Frame;

        // The movement host between exits: the session's events and its
        // region switch.
        world.MovementHost = new RegionMovementHost(() => session.Events, () => session, log);

        // The interpreter's fatal stops are reported against the world.
        session.Machine.Fatal = stop => ScriptBlockError.Report(world, stop);

        // The runtime hooks the scripts call: the region's master scripts,
        // the teleports' region change, and the game's end.
        world.Regions.Script = (chunk, entry, type) => session.Guard(
            "region master", () => session.Machine.Run(chunk, entry, type));
        world.Teleports.Transition = session.Enter;
        world.Flow.Links.GameOver = () => session.GameOverRequested?.Invoke();

        // The colour shift: the session's schedule and the region's own
        // cycle data.
        world.Regions.CycleService = session.Cycles;
        // The colour-cycle data is the region's RDAT chunk in the resource archive.
        world.Regions.ColourCycleData = region =>
            session._resource.ReadChunk(RegionData, region);

        // A new game opens no scene here; StartGame opens it once the opening is done.
        if (newGame)
        {
            session.PrepareNewGame();
        }
        else
        {
            // A loaded game opens its saved scene now.
            session.Guard("open scene", () => world.Regions.OpenScene(false));
        }

        return session;
    }

    /// <summary>Prepares a new game: the party comes from the creation tables
    /// in the game's own executable, and the opening dialog (MAS 99) runs.</summary>
    private void PrepareNewGame()
    {
        // Errors reading the executable propagate out of Create.
        var tables = CreationTables.FromExecutable(GameFiles.ReadExecutable(_folder));
        Start = new NewGame(World, tables);
        // The party hook and the dialog flag are set before MAS 99 runs.
        World.Regions.NewParty = Start.CreateParty;

        // The opening's first scene: the introductory dialog of MAS 99.
        World.Screens.Dialog = true;
        Guard("MAS 99", () => Machine.Run(99, 0, 2));
    }

    /// <summary>Begins a game: opens the scene over the loaded world.</summary>
    public void StartGame() => Guard("start", () => World.Regions.OpenScene(false));

    /// <summary>Runs whole ticks until the clock has caught up with a moment on
    /// the window's own pacing clock. A clock more than a second behind is moved
    /// up to one tick short of the moment, so the window never works off a
    /// backlog. Called once a frame, before that frame's input.</summary>
    public void SyncClock(long elapsedMilliseconds)
    {
        // Ticks and the clock are uint. Starting from _firstTick 0, 5000 ms gives a target of 480.
        var target = _firstTick + Ticks(elapsedMilliseconds);
        var animations = World.Engine.Animations;
        // Checking target > clock first keeps the subtraction from wrapping when the clock is
        // ahead. With the clock at 100 and a target of 480, the gap of 380 exceeds 96, so the
        // clock jumps to 479 and one tick runs.
        if (target > animations.Clock && target - animations.Clock > TicksPerSecond)
        {
            animations.Clock = target - 1;
        }

        // Relies on Update.Tick advancing the clock. A clock at or past the target runs no ticks
        // and is never moved back.
        while (animations.Clock < target)
        {
            Update.Tick();
        }
    }

    /// <summary>
    /// Loads a saved game here in place of this one: the saved state
    /// overwrites the live banks and the saved region's scene is opened.
    /// </summary>
    public bool LoadInPlace(string savePath)
    {
        SaveGame save;
        try
        {
            // Only file and format errors become a logged false; anything else propagates.
            save = SaveGame.Read(GffArchive.Parse(File.ReadAllBytes(savePath)));
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            _log($"Load {savePath}: {error.Message}");
            return false;
        }

        // This throw is outside Guard, so it reaches the caller.
        var regions = World.Regions.Banks as RegionBanks
            ?? throw new ScriptUnsupportedException("The load needs the running game's region banks.");
        // Bank 0 and the region file are both checked before any live state is overwritten.
        if (!save.Banks.TryGetValue(0, out var world))
        {
            _log($"Load {savePath}: the saved game has no bank 0");
            return false;
        }

        // The saved region must be in the game folder before anything is
        // overwritten.
        var region = SavedWorld.RegionNumber(world);
        if (!GameFiles.Exists(_folder, RegionFileName(region)))
        {
            _log($"Load {savePath}: region {region}, but the game folder has no {RegionFileName(region)}");
            return false;
        }

        var loaded = Guard("load", () =>
        {
            // The current region's scene is called once before the restore and once after it, with
            // different arguments.
            World.Regions.Scene(World.Region, 0, 1, 0);
            if (!regions.RestoreGame(World, save))
            {
                // Thrown inside Guard, so the load returns false; by then the first scene call has
                // already run.
                throw new ScriptUnsupportedException("The saved game has no bank 0.");
            }

            World.Regions.Scene(World.Region, 0, 0, 0);
        });

        // The clock's first reading is the restored clock.
        _firstTick = World.Engine.Animations.Clock;
        return loaded;
    }

    /// <summary>Gets the whole world ticks a number of elapsed milliseconds
    /// amount to: 96 each second.</summary>
    public static uint Ticks(long elapsedMilliseconds) =>
        (uint)(elapsedMilliseconds * TicksPerSecond / 1_000);

    /// <summary>Runs one frame of the world: the colour shift when due, the
    /// frame hook, and the regeneration clock. The caller owns the loop, the
    /// pacer, the drawing and the present.</summary>
    public void RunFrame()
    {
        // The colour shift goes out before the frame hook runs.
        PumpColourCycles();
        RunIdleFrame();
        World.Regeneration.Tick();
    }

    /// <summary>Pushes the colour shift into the display when its next step is
    /// due.</summary>
    public void PumpColourCycles()
    {
        if (!Update.PaletteDue)
        {
            return;
        }

        // With no display attached, the due step is still cleared and so is dropped.
        CycleDisplay?.Invoke(Cycles);
        Update.PaletteDue = false;
    }

    /// <summary>One frame's world work without the regeneration clock (the
    /// window's loop rolls that clock itself).</summary>
    internal void RunIdleFrame()
    {
        // A script stop in the frame is logged, and FrameShown is still called.
        Guard("frame", Frame);
        FrameShown?.Invoke();
    }

    /// <summary>Gets a hook called when a scene is rebuilt after a departure.
    /// Null when no window is attached.</summary>
    internal Action? RegionCursorOff { get; set; }

    /// <summary>Gets a hook that brings the scene window forward when a
    /// rebuild opens it without a departure. Null is a no-op.</summary>
    internal Action? SceneWindowOpened { get; set; }

    /// <summary>Gets a hook told when a frame was run on the window's loop
    /// thread. Null is a no-op.</summary>
    internal Action? FrameShown { get; set; }

    /// <summary>Guards one script-driven action: a script stop ends with a
    /// message, never with the window.</summary>
    public bool Guard(string what, Action action)
    {
        try
        {
            action();
            return true;
        }
        catch (Exception error) when (error is ScriptUnsupportedException or ScriptFatalException or ScriptLimitException)
        {
            // The last opcode is printed as two hex digits alongside its name.
            _log($"{what}: script stopped: {error.Message} (last opcode {Machine.LastOpcode:X2} {ScriptOpcodes.Name(Machine.LastOpcode)})");
            return false;
        }
    }

    /// <summary>Moves the party into a region on the current folder's files,
    /// when the folder holds that region's file.</summary>
    public bool Enter(int region, int tileX, int tileY)
    {
        // A missing region file returns false before the world is touched.
        if (!GameFiles.Exists(_folder, RegionFileName(region)))
        {
            _log($"Region {region}: the game folder has no {RegionFileName(region)}");
            return false;
        }

        var ok = Guard($"region {region}", () => World.Regions.Enter(region, tileX, tileY));
        if (ok)
        {
            _log($"Entered region {region} at tile ({tileX}, {tileY})");
        }

        return ok;
    }

    // The running session's scene rebuild: a departure marks the scene
    // suspended, and the rebuild loads the new region's scene fresh.
    void IRegionHost.SuspendScene(int region) => _suspended = true;

    /// <summary>Gets a hook the host calls when the game waits.</summary>
    internal Action? RegionWaiting { get; set; }

    void IRegionHost.RebuildScene(int region, bool fresh)
    {
        // A rebuild after a departure calls the cursor hook; a rebuild with
        // no departure brings the scene window forward.
        if (_suspended)
        {
            // Cleared here, so only the first rebuild after a departure calls the cursor hook.
            _suspended = false;
            RegionCursorOff?.Invoke();
        }
        else
        {
            SceneWindowOpened?.Invoke();
        }

        var region_ = Open(_folder, RegionFileName(region));
        _region = region_;
        View = _viewFactory(region_, _shared, _objects);
        // From here on FindObject tests these archives' bitmaps rather than asking the view.
        World.BitmapSizes = new BitmapSizes(new[] { _resource, _objects, _shared, region_ });
    }

    void IRegionHost.Waiting() => RegionWaiting?.Invoke();

    void IRegionHost.GuestLeaves(int selected) =>
        _log("A guest leaves with the party: the hand-over of its things is not ported");

    void IRegionHost.Message(string text) => _log(text);

    private static GffArchive Open(string folder, string name) => GameFiles.Open(folder, name);

    private static readonly GffTag RegionData = GffTag.Parse("RDAT");

    /// <summary>Gets the new game this session began, when it began one.</summary>
    public NewGame? Start { get; private set; }

    /// <summary>
    /// Forwards to the session's explicit interface members; the session must be assigned before
    /// any call.
    /// </summary>
    private sealed class SessionRegionHost(Func<IRegionHost?> session) : IRegionHost
    {
        public void SuspendScene(int region) => session()!.SuspendScene(region);

        public void RebuildScene(int region, bool fresh) => session()!.RebuildScene(region, fresh);

        public void Waiting() => session()!.Waiting();

        public void GuestLeaves(int selected) => session()!.GuestLeaves(selected);

        public void Message(string text) => session()!.Message(text);
    }
}
