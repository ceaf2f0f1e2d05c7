/*
 * Drives the game from the command line in one of two ways: an interactive window, or a scripted
 * run that replays command-line steps, saves the final frame as a PNG and prints the state the
 * equivalence tests compare. Run parses the arguments into Step records, opens the game files, the
 * session, the window and the sound, and wires encounters. It then either runs the window or hands
 * the steps to Snapshot, which advances a fixed-rate clock and sends each step through RunStep.
 * The static folder and kept palette are shared with MakeView, which is handed to the session to
 * build world views, so the folder must be set before the session opens.
 */
using System.Globalization;
using System.Text;
using DarkSun.Content;
using DarkSun.Content.Gff;
using DarkSun.Content.Graphics;
using DarkSun.Core.Frontend;
using DarkSun.Core.Objects;
using DarkSun.Core.World;
using DarkSun.Presentation;
using DarkSun.Presentation.Gui;

namespace DarkSun.Host.Sdl;

/// <summary>
/// All members are static, so Audible, the folder and the kept palette persist between calls for
/// the life of the process.
/// </summary>
internal static class PlayCommand
{
    /// <summary>
    /// Snapshot's clock advances 1000 / 30 = 33 milliseconds per frame by integer division, so 30
    /// frames come to 990 ms rather than a full second.
    /// </summary>
    private const int FramesPerSecond = 30;

    /// <summary>
    /// The palette of the last renderer MakeView built, passed into the next one; it is null until
    /// the first view is made.
    /// </summary>
    private static Palette? _keptPalette;

    /// <summary>
    /// The party's allegiance: the value an object's allegiance byte holds
    /// when it sides with the party.
    /// </summary>
    private const byte PartyAllegiance = 1;

    /// <summary>
    /// Written by Run and SetFolder and read by Folder and MakeView, which opens RESOURCE.GFF under
    /// it; it is empty until one of the writers runs.
    /// </summary>
    private static string _folder = "";

    // --audible: the equivalence tests still want silence, so an automated
    // --snapshot run does not play the game's sounds unless asked.
    internal static bool Audible { get; set; }

    /// <summary>
    /// A snapshot run gets silent outputs unless --audible was given; otherwise the host settings
    /// choose sound, music, the music device and the Mt32Roms, with sound and music on and an
    /// automatic device when there are no settings.
    /// </summary>
    internal static SdlSoundOutputs SoundOutputs(string folder, string? snapshot)
    {
        var settings = HostSettings.Current;
        if (snapshot is not null && !Audible)
            return SdlSoundOutputs.Silent(folder);
        return SdlSoundOutputs.Open(folder,
            settings?.Sound ?? true,
            settings?.Music ?? true,
            settings?.MusicDevice ?? MusicDevice.Auto,
            settings?.Mt32Roms);
    }

    /// <summary>
    /// Parses every option before checking the save, and returns 2 without starting the SDL runtime
    /// when the save file is missing; otherwise it returns what SdlRuntime.Run gives for the
    /// lambda, which returns 0 interactively or Snapshot's value.
    /// </summary>
    public static int Run(string folder, string[] args, string savePath)
    {
        // Set here, before the runtime starts, so SoundOutputs sees it when the sound is connected
        // below.
        Audible = args.Contains("--audible");
        var culture = CultureInfo.InvariantCulture;
        // Null when --snapshot is absent, which selects the interactive branch below; WorldWindow
        // is also told whether it is null.
        var output = CommandLine.Option(args, "--snapshot");
        var steps = ParseSteps(args, culture);
        if (!File.Exists(savePath))
        {
            Console.Error.WriteLine($"{savePath}: no such file.");
            return 2;
        }

        return SdlRuntime.Run(() =>
        {
            // Must come before GameSession.Open, because MakeView, handed to the session on that
            // line, opens RESOURCE.GFF from this folder.
            _folder = folder;
            var shared = GameFiles.Open(folder, "GPLDATA.GFF");
            using var window = new WorldWindow(TextWindowArt.Load(GameFiles.Open(folder, "RESOURCE.GFF"), shared), output is null);
            var session = GameSession.Open(folder, savePath, window.Text, MakeView, Console.WriteLine);
            var ui = GameFiles.Open(folder, "RESOURCE.GFF");
            var objects = GameFiles.Open(folder, "SEGOBJEX.GFF");
            var art = GuiArt.Load(ui, shared, [objects, ui]);
            // SoundOutputs reads Audible, set before the runtime started; the player is disposed
            // when the lambda returns.
            using var player = session.ConnectSound(SoundOutputs(folder, output));
            window.Attach(session, art);
            // Runs after the session opens, since it reads session.World and session.Events.
            ConnectEncounters(session, ui);
            if (output is null)
            {
                // An interactive run plays no scripted steps, but the audio
                // ones still run before the window opens.
                foreach (var step in steps.Where(step => step.Kind
                    is StepKind.Sound or StepKind.Music or StepKind.Wait))
                    DrivingAudio(session, step);
                window.Run();
                return 0;
            }

            return Snapshot(window, session, output, steps);
        });
    }

    internal static string Folder => _folder;

    /// <summary>
    /// Lets other code set the folder MakeView reads without going through Run.
    /// </summary>
    internal static void SetFolder(string folder) => _folder = folder;

    /// <summary>
    /// Gives the world's actor creation its arrival events and, unless the
    /// world already has encounters, builds them from the resource file's
    /// `MONR` chunk.
    /// </summary>
    internal static void ConnectEncounters(GameSession session, GffArchive resource)
    {
        var world = session.World;
        // The arrival chain is script events wrapping awareness events wrapping the empty
        // instance; it is set even when the world already has encounters.
        if (world.Creation is { } creation)
            creation.Arrival = new ScriptArrivalEvents(session.Events,
                new AwarenessArrivalEvents(session.World, NoArrivalEvents.Instance));
        if (world.Encounters is not null) return;
        // Chunk MONR with id 1; when the resource has no such chunk the world is left without
        // encounters.
        var chunk = resource.ReadChunk(GffTag.Parse("MONR"), 1);
        // The random source and the region are read through lambdas, so each use sees the world's
        // current random generator and the region after any teleport.
        if (chunk is not null)
            world.Encounters = new MonsterEncounters(world.Objects, chunk,
                () => world.Random.Next()) { RegionSource = () => world.Region };
    }

    /// <summary>
    /// Builds a renderer over the region, shared and object archives plus a freshly opened
    /// RESOURCE.GFF, seeded with the palette kept from the previous view, then keeps this
    /// renderer's palette for the next call.
    /// </summary>
    internal static IWorldView MakeView(GffArchive region, GffArchive shared,
        GffArchive objects)
    {
        var renderer = new WorldRenderer(region, shared, _keptPalette,
            [objects, GameFiles.Open(_folder, "RESOURCE.GFF")]);
        _keptPalette = renderer.Palette;
        return new RendererWorldView(renderer);
    }

    // --click x y, then --frames n, which advances the animations one frame each.
    internal enum StepKind
    {
        Click,
        /// <summary>
        /// The world screen's right button, which cycles the combat mode.
        /// </summary>
        RightButton,
        Key,
        RightClick,
        Hover,
        KeyWord,
        OpenScreen,
        GuiClick,
        GuiRightClick,
        Container,
        Menu,
        Act,
        Place,
        Ally,
        Teleport,
        Flag,
        Title,
        GameOver,
        Dump,
        Sound,
        Music,
        Wait,
        Frames,
    }

    /// <summary>
    /// One scripted action: A and B hold coordinates, counts or ids depending on the kind, and Name
    /// carries a key, screen, actor, region or button name; fields a kind does not use stay 0 or
    /// empty.
    /// </summary>
    internal sealed record Step(StepKind Kind, int A = 0, int B = 0, string Name = "")
    {
        /// <summary><c>rclick</c>, <c>gclick</c> and <c>grclick</c> for those
        /// kinds; everything else is the kind name in lower case.</summary>
        public string Word => Kind switch
        {
            StepKind.RightClick => "rclick",
            StepKind.GuiClick => "gclick",
            StepKind.GuiRightClick => "grclick",
            _ => Kind.ToString().ToLowerInvariant(),
        };
    }

    /// <summary>
    /// Scans every argument and adds a step for each recognised option, in command-line order;
    /// values are read from the following arguments but not skipped, so a value equal to an option
    /// name is also read as that option. Unrecognised arguments are ignored.
    /// </summary>
    internal static List<Step> ParseSteps(string[] args, CultureInfo culture)
    {
        // Reads the argument at a position as an integer, giving 0 when it is past the end or not
        // an integer, so --click 5 with nothing after yields a click at (5, 0).
        int Number(int at) => at < args.Length
                && int.TryParse(args[at], culture, out var value) ? value : 0;
        var steps = new List<Step>();
        var framesGiven = false;
        for (var index = 0; index < args.Length; index++)
        {
            switch (args[index])
            {
                case "--click":
                    steps.Add(new Step(StepKind.Click, Number(index + 1), Number(index + 2)));
                    break;
                case "--right":
                    steps.Add(new Step(StepKind.RightButton));
                    break;
                // Options guarded by a length check are dropped when their required arguments are
                // missing; the unguarded ones fall back to 0 through Number.
                case "--key" when index + 1 < args.Length:
                    steps.Add(new Step(StepKind.Key, Name: args[index + 1]));
                    break;
                case "--rclick":
                    steps.Add(new Step(StepKind.RightClick, Number(index + 1), Number(index + 2)));
                    break;
                case "--hover":
                    steps.Add(new Step(StepKind.Hover, Number(index + 1), Number(index + 2)));
                    break;
                case "--word" when index + 1 < args.Length:
                    // Hex with or without 0x, in either case: --word 0x4B00 and --word 4b00 both
                    // give 19200, and anything unparsable gives 0.
                    steps.Add(new Step(StepKind.KeyWord,
                        int.TryParse(args[index + 1].Replace("0x", "", StringComparison.OrdinalIgnoreCase),
                            NumberStyles.HexNumber, culture, out var word) ? word : 0));
                    break;
                case "--open" when index + 1 < args.Length:
                    // The screen name is the next argument and the optional number after it
                    // becomes A, which OpenScreen uses as the button.
                    steps.Add(new Step(StepKind.OpenScreen, Number(index + 2), Name: args[index + 1]));
                    break;
                case "--gclick":
                    steps.Add(new Step(StepKind.GuiClick, Number(index + 1), Number(index + 2)));
                    break;
                case "--grclick":
                    steps.Add(new Step(StepKind.GuiRightClick, Number(index + 1), Number(index + 2)));
                    break;
                case "--container" when index + 1 < args.Length:
                    steps.Add(new Step(StepKind.Container, Number(index + 1)));
                    break;
                case "--menu":
                    steps.Add(new Step(StepKind.Menu, Number(index + 1)));
                    break;
                case "--act" when index + 3 < args.Length:
                    // --act name x y puts the action name in Name and the coordinates in A and B;
                    // --place and --tport take the same shape with an actor or region number as
                    // the name.
                    steps.Add(new Step(StepKind.Act, Number(index + 2), Number(index + 3), args[index + 1]));
                    break;
                case "--place" when index + 3 < args.Length:
                    steps.Add(new Step(StepKind.Place, Number(index + 2), Number(index + 3), args[index + 1]));
                    break;
                case "--ally" when index + 1 < args.Length:
                    steps.Add(new Step(StepKind.Ally, Name: args[index + 1]));
                    break;
                case "--tport" when index + 3 < args.Length:
                    steps.Add(new Step(StepKind.Teleport, Number(index + 2), Number(index + 3), args[index + 1]));
                    break;
                case "--flag":
                    steps.Add(new Step(StepKind.Flag, Number(index + 1)));
                    break;
                case "--title" when index + 1 < args.Length:
                    steps.Add(new Step(StepKind.Title, Name: args[index + 1]));
                    break;
                case "--gameover":
                    steps.Add(new Step(StepKind.GameOver));
                    break;
                case "--dump":
                    steps.Add(new Step(StepKind.Dump));
                    break;
                case "--sound":
                    steps.Add(new Step(StepKind.Sound, Number(index + 1)));
                    break;
                case "--music":
                    steps.Add(new Step(StepKind.Music, Number(index + 1)));
                    break;
                case "--wait":
                    steps.Add(new Step(StepKind.Wait, Number(index + 1)));
                    break;
                case "--frames":
                    steps.Add(new Step(StepKind.Frames, Number(index + 1)));
                    framesGiven = true;
                    break;
            }
        }

        // Without any --frames, one frame is appended after all other steps, so a run still
        // advances once after its last action.
        if (!framesGiven) steps.Add(new Step(StepKind.Frames, 1));
        return steps;
    }

    /// <summary>
    /// Runs the scripted session, saves the frame, and prints what the
    /// equivalence test needs to compare against the engine: the party's
    /// positions, the selected actor, and the mode.
    /// </summary>
    internal static int Snapshot(WorldWindow window, GameSession session,
        string output, List<Step> steps)
    {
        // Milliseconds of simulated time; each Frame adds 33, so the initial frame and a --frames
        // 3 step sync the clock at 33, 66, 99 and 132.
        var elapsed = 0L;

        void Frame()
        {
            session.SyncClock(elapsed += 1000 / FramesPerSecond);
            session.RunFrame();
        }

        // One frame runs before any step, so the first step acts on a world that has already run
        // once.
        Frame();
        foreach (var step in steps) RunStep(window, session, output, step, Frame);
        var view = session.World.Engine.View;
        var world = session.World;
        Console.WriteLine($"selected actor {world.Registers.SelectedActor}, " +
            $"mode {world.Registers.Mode}, region {world.Region}{(world.GameOver ? ", game over" : "")}");
        // Party members are actors 0 to 3; a tile is the pixel shifted right by 4, so pixel (200,
        // 37) is tile (12, 2).
        for (var party = 0; party < 4; party++)
        {
            var (x, y) = world.Actors.CachedPosition(party);
            Console.WriteLine($"  party {party}: pixel ({x}, {y}) tile ({x >> 4}, {y >> 4}) " +
                $"order {world.Orders.Kind(party)} to ({world.Orders.Target(party)}) " +
                $"direction {world.Paths.Direction(party)}");
        }
        // The text screens the script answered are saved alongside the final
        // frame, one file each.
        for (var screen = 0; screen < window.AnsweredScreens.Count; screen++)
        {
            // With output shots/run.png these are shots/run-text1.png, shots/run-text2.png and so
            // on, numbered from 1.
            var shot = Path.ChangeExtension(output, null) + $"-text{screen + 1}.png";
            PngWriter.WriteScreen(shot, window.AnsweredScreens[screen]);
            Console.WriteLine(shot + ": a text screen the script showed");
        }
        // The final frame is captured only after every step has run and the text screens are
        // written.
        PngWriter.WriteScreen(output, window.Capture());
        Console.WriteLine($"{output}: {session.RegionFile} at ({view.X}, {view.Y}), " +
            $"clock {session.World.Engine.Animations.Clock}");
        return 0;
    }

    /// <summary>
    /// Dispatches one step; C# tries the cases in order, so the guarded cases for open screens and
    /// the automap must stay ahead of the plain Click and RightClick cases. Frames has no case of
    /// its own and falls to default.
    /// </summary>
    private static void RunStep(WorldWindow window, GameSession session,
        string output, Step step, Action frame)
    {
        switch (step.Kind)
        {
            case StepKind.Key:
                // Esc and enter map to 27 and 13; any other name sends the code of its first
                // character after lower-casing, so --key M sends 'm', 109.
                var key = step.Name.ToLowerInvariant() switch
                {
                    "esc" => 27,
                    "enter" => 13,
                    var name => name[0],
                };
                // An open automap takes the key first, then open screens, then the world window.
                if (window.Automap is { Active: true } automap)
                {
                    automap.Key(key);
                    Console.WriteLine($"key {step.Name}: {automap.Status}");
                }
                else if (window.Screens is { Active: true } open)
                    open.Key(key);
                else
                {
                    window.Key(key);
                    // A key that opened the map reports the map.
                    Console.WriteLine($"key {step.Name}: {(window.Automap is { Active: true } opened ? opened.Status : window.Status)}");
                }
                // Printed after every key whichever target took it, so each key step gives two
                // report lines.
                Console.WriteLine($"key {step.Name}: {window.Screens?.Status}; " +
                    $"{ScreensSummary(window)}");
                break;
            // A click goes to the character screens when they are open, then
            // to the automap, and otherwise walks the party; a right click goes to the scene.
            case StepKind.RightClick or StepKind.Click
                    when window.Screens is { Active: true } screens:
                screens.Click(step.A, step.B, step.Kind == StepKind.RightClick);
                Console.WriteLine($"{step.Word} at ({step.A}, {step.B}): " +
                    $"{screens.Status}; {ScreensSummary(window)}");
                break;
            // Only a left click reaches the automap; a right click while the map is open goes to
            // the scene.
            case StepKind.Click when window.Automap is { Active: true } map:
                map.Click(step.A, step.B);
                Console.WriteLine($"click at ({step.A}, {step.B}): " +
                    $"{map.Status}; {Summary(session)}");
                break;
            case StepKind.RightClick:
                window.SceneRightClickAt(step.A, step.B);
                Console.WriteLine($"rclick at ({step.A}, {step.B}): {window.Status}; {Summary(session)}");
                break;
            case StepKind.Click:
                var result = WalkResult.Ignored;
                // result stays Ignored if the guarded walk never assigns it.
                session.Guard("click", () => result = session.Clicks.Walk(step.A, step.B));
                Console.WriteLine($"click at ({step.A}, {step.B}): {result}; {Summary(session)}");
                break;
            case StepKind.Hover:
                window.Screens?.Move(step.A, step.B);
                break;
            case StepKind.KeyWord:
                // The word is cast to ushort, and one frame runs before the status is printed.
                window.KeyWordPressed((ushort)step.A);
                frame();
                Console.WriteLine($"key word {step.A:X4}: {window.Status}; {Summary(session)}");
                break;
            // Applies only when the interface is a GuiWorldInterface; one frame follows the
            // opening.
            case StepKind.OpenScreen when window.Interface is GuiWorldInterface ui:
                OpenScreen(window, ui, step, output);
                frame();
                break;
            // A screen's own buttons, through the pointer.
            case StepKind.GuiClick:
            case StepKind.GuiRightClick:
                // A modal the press opens (the quick spells) is saved as it happens.
                if (window.Interface is GuiWorldInterface modal)
                    modal.ModalSnapshot = Path.ChangeExtension(output, null) + "-modal.png";
                // ModalSnapshot is set before the press because a modal it opens is saved during
                // the press; with output shots/run.png the file is shots/run-modal.png.
                window.PointerClick(step.A, step.B, step.Kind == StepKind.GuiRightClick);
                frame();
                Console.WriteLine($"{step.Word} at ({step.A}, {step.B}): {window.Status}; {Summary(session)}");
                break;
            // Opens the container screen of an object.
            case StepKind.Container:
                // A is cast to short as the object number; with no screens nothing opens and the
                // report prints an empty status.
                window.Screens?.OpenContainer((short)step.A);
                Console.WriteLine($"container of {step.A}: {window.Screens?.Status}");
                break;
            // The world screen's right button, which cycles the combat mode.
            case StepKind.RightButton:
                // Stays false if the guarded cycle does not assign it, which prints not accepted.
                var changed = false;
                session.Guard("right click", () =>
                    changed = session.World.CombatInput.CycleMode(session.Update.SceneMode));
                Console.WriteLine($"right button: {(changed ? "mode changed" : "not accepted")}; {Summary(session)}");
                break;
            // A save edit, for preparing a scenario: drop an actor at a tile
            // or make an object the party's own. Nothing here moves play; it
            // only sets up what a level already had.
            case StepKind.Place:
                PlaceActor(session, step);
                break;
            case StepKind.Ally:
                GivePartyAllegiance(session, step);
                break;
            // Moves the party to a tile of another region.
            case StepKind.Teleport:
                TeleportParty(session, step);
                break;
            case StepKind.Flag:
                SetGlobalFlag(session, step);
                break;
            case StepKind.Dump:
                Dump(session);
                break;
            case StepKind.Sound:
            case StepKind.Music:
            case StepKind.Wait:
                DrivingAudio(session, step);
                break;
            case StepKind.GameOver:
                KillParty(session);
                break;
            case StepKind.Menu:
                // Menus are numbered from 1 on the command line and from 0 here: --menu 3 stores
                // 2, and --menu 0 or a negative number stores 0.
                window.HiddenAnswer = Math.Max(0, step.A - 1);
                Console.WriteLine($"menus now answer item {step.A}");
                break;
            case StepKind.Act:
                Act(window, session, (step.Name, step.A, step.B));
                break;
            case StepKind.Title:
                PressTitle(window, session, step);
                break;
            default:
                // Each iteration advances the clock 33 ms and runs one frame, so --frames 0 only
                // prints the summary.
                for (var frame2 = 0; frame2 < step.A; frame2++) frame();
                Console.WriteLine($"{step.A} frames; {Summary(session)}");
                break;
        }
    }

    /// <summary>
    /// Places an actor at the middle of a tile, for a scenario that stages
    /// its encounter where a test scene needs it.
    /// </summary>
    private static void PlaceActor(GameSession session, Step step)
    {
        // Name must be an integer actor number; int.Parse throws on anything else.
        var actor = int.Parse(step.Name, CultureInfo.InvariantCulture);
        // Tiles are 16 pixels, so tile (3, 5) becomes pixel (56, 88), the centre of that tile.
        session.World.Placer.Place(actor, (ushort)((step.A << 4) + 8), (ushort)((step.B << 4) + 8));
        Console.WriteLine($"actor {actor} placed at tile ({step.A}, {step.B})");
    }

    /// <summary>
    /// Makes an object the party's own by setting its allegiance byte, so the
    /// engine reads it as the party's.
    /// </summary>
    private static void GivePartyAllegiance(GameSession session, Step step)
    {
        var store = session.World.Objects;
        var actor = int.Parse(step.Name, CultureInfo.InvariantCulture);
        var (_, entry) = store.Entry(actor);
        // The pool entry index times the combatant stride locates the actor's record; byte 29 of
        // it is the allegiance byte, the same one Dump prints.
        store.Pool(ObjectKind.Combatant)[entry * store.Layout.Stride(ObjectKind.Combatant) + 29]
            = PartyAllegiance;
        Console.WriteLine($"actor {actor} has the party's allegiance");
    }

    /// <summary>
    /// Opens the title screen over the game and presses one of its buttons by name: start,
    /// create, load or exit.
    /// </summary>
    private static void PressTitle(WorldWindow window, GameSession session, Step step)
    {
        // The title screen is opened before the press; an unrecognised name maps to 0 below, so no
        // button is pressed and the screen is only opened.
        var title = GameShell.Title(window, session);
        title.Open(0);
        var button = step.Name.ToLowerInvariant() switch
        {
            "start" => TitleScreen.StartButton,
            "create" => TitleScreen.CreateButton,
            "load" => TitleScreen.LoadButton,
            "exit" => TitleScreen.ExitButton,
            _ => 0,
        };
        if (button != 0)
            session.Guard("title", () => title.Callback(GuiMessage.ControlPressed(button)));
        // Screens are ticked once after the press, before the state is printed.
        window.Screens?.Tick();
        Console.WriteLine($"title {step.Name}: window {(title.IsOpen ? "open" : "closed")}, " +
            $"running {title.Running}; {window.Screens?.Status}; {Summary(session)}");
    }

    private static void TeleportParty(GameSession session, Step step)
    {
        // Name holds the target region number and A and B the tile.
        var region = int.Parse(step.Name, CultureInfo.InvariantCulture);
        // A teleport that fails leaves the party in its region, and the line says so.
        var moved = session.Guard("tport", () => session.World.TeleportParty(region, step.A, step.B))
            && session.World.Region == region;
        Console.WriteLine($"party {(moved ? "teleported" : "not teleported")} to region {region}, tile ({step.A}, {step.B}); {Summary(session)}");
    }

    /// <summary>
    /// Sets a global flag by its number, so a scenario can stage what a
    /// script checks.
    /// </summary>
    private static void SetGlobalFlag(GameSession session, Step step)
    {
        // Flags are packed eight to a byte, lowest bit first: flag 13 sets bit 5, mask 0x20, of
        // byte 1.
        session.Machine.Memory.Variables.GlobalFlags[step.A >> 3] |= (byte)(1 << (step.A & 7));
        Console.WriteLine($"global flag {step.A} set");
    }

    /// <summary>
    /// Plays a sound or a piece of music, or waits, and reports what the
    /// sound table and the device show for it.
    /// </summary>
    internal static void DrivingAudio(GameSession session, Step step)
    {
        switch (step.Kind)
        {
            case StepKind.Sound:
                session.Guard("sound", () => session.World.Sound(step.A));
                // The table entry at A gives the kind printed: 0 is none, 5 a digital sample and
                // any other value a voice; a digital status of 2 prints playing, anything else
                // idle.
                Console.WriteLine($"sound {step.A}: " +
                    $"{session.Sound?.Engine.Table[step.A].Kind switch { 0 => "none", 5 => "a digital sample", _ => "a voice" }}" +
                    $", digital {(session.Sound?.Device.DigitalStatus() == 2 ? "playing" : "idle")}");
                break;
            case StepKind.Music:
                session.Guard("music", () => session.World.Music(step.A));
                // Reports the device's sequence handle count and the engine's active sequence
                // after the request.
                Console.WriteLine($"music {step.A}: sequences {session.Sound?.Device.Handles.Count}, " +
                    $"active {session.Sound?.Engine.ActiveSequence}");
                break;
            default:
                // Wait blocks the thread for A milliseconds of real time without advancing the
                // game clock.
                Thread.Sleep(step.A);
                break;
        }
    }

    /// <summary>
    /// Opens a screen by name, saves the composite page it leaves, and prints
    /// the windows that are open.
    /// </summary>
    private static void OpenScreen(WorldWindow window, GuiWorldInterface ui, Step step, string output)
    {
        var gui = ui.Interface;
        // A is cast to short and passed to the screen as its button; options ignores it.
        var button = (short)step.A;
        // A screen that is answered by a modal is saved as it happens.
        ui.ModalSnapshot = Path.ChangeExtension(output, null) + "-modal.png";
        window.Capture();
        // Names are matched ignoring case; an unknown name prints the accepted list, and the page
        // is still saved after it.
        switch (step.Name.ToLowerInvariant())
        {
            case "options":
                gui.OpenOptions();
                break;
            case "roster":
                gui.OpenRoster(button);
                break;
            case "class":
                gui.OpenClasses(button);
                break;
            case "spells":
                gui.Pickers.OpenSpells(button);
                break;
            case "powers":
                gui.Pickers.OpenPowers(button);
                break;
            case "create":
                window.Screens?.BeginCreation(button, false);
                break;
            case "edit":
                window.Screens?.BeginCreation(button, true);
                break;
            default:
                Console.WriteLine($"open {step.Name}: unknown (options, roster N, " +
                    "class N, spells N, powers N, create N, edit N)");
                break;
        }

        // With output shots/run.png the page goes to shots/run-page.png.
        PngWriter.WriteScreen(Path.ChangeExtension(output, null) + "-page.png", gui.RenderPage());
        // Each open window prints as its body id at its position, such as 12@40,16.
        var windows = string.Join(", ", ui.Interface.OpenWindowList()
            .Select(open => $"{open.Body.Id}@{open.X},{open.Y}"));
        Console.WriteLine($"open {step.Name} {button}: windows [{windows}]; " +
            $"{window.Screens?.Status}; {Summary(window.Session)}");
    }

    /// <summary>
    /// Stages a party wipe: for each of actors 0 to 3 that is a combatant, sets byte 28, which Dump
    /// prints as status, to 5 and zeroes the two hit point bytes, then asks the end flow to reset
    /// the party and prints whether the world reports game over.
    /// </summary>
    private static void KillParty(GameSession session)
    {
        var world = session.World;
        var pool = world.Objects.Pool(ObjectKind.Combatant);
        var stride = world.Objects.Layout.Stride(ObjectKind.Combatant);
        for (var actor = 0; actor < 4; actor++)
        {
            var (kind, entry) = world.Objects.Entry(actor);
            // Actors whose entry is not a combatant are skipped, since their pool entry would
            // index a different pool.
            if (kind != ObjectKind.Combatant) continue;
            var at = entry * stride;
            pool[at + 28] = 5;
            pool[at] = 0;
            pool[at + 1] = 0;
        }

        session.World.Flow.End.ResetParty();
        Console.WriteLine($"the party was killed; game over: {world.GameOver}");
    }

    /// <summary>
    /// Prints one line for each combatant among actors 0 to 47, then the game time.
    /// </summary>
    private static void Dump(GameSession session)
    {
        var world = session.World;
        var pool = world.Objects.Pool(ObjectKind.Combatant);
        var stride = world.Objects.Layout.Stride(ObjectKind.Combatant);
        for (var actor = 0; actor < 48; actor++)
        {
            var (kind, entry) = world.Objects.Entry(actor);
            if (kind != ObjectKind.Combatant) continue;
            var (x, y) = world.Actors.CachedPosition(actor);
            // Hit points are the record's first two bytes, low byte first, read as signed, so
            // bytes 0xF4 and 0xFF give -12; status is byte 28 read as signed and allegiance byte
            // 29, and effects list the kinds of each effect-table entry this actor owns.
            Console.WriteLine($"  actor {actor}: {Encoding.Latin1.GetString(world.Objects.NameString(actor))} " +
                $"tile ({x >> 4}, {y >> 4}) allegiance {pool[entry * stride + 29]} " +
                $"status {(sbyte)pool[entry * stride + 28]} order {world.Orders.Kind(actor)} " +
                $"combat status {world.CombatState.Actions(actor):X} hit points {(short)(pool[entry * stride] | pool[entry * stride + 1] << 8)}" +
                $" effects [{string.Join(",", Enumerable.Range(0, world.Effects.Table.Count).Where(i => world.Effects.Table.Owner(i) == actor).Select(i => world.Effects.Table.Kind(i)))}]");
        }
        // The game's time in minutes, which the timed effects fall due by.
        Console.WriteLine($"  time {world.Registers.Time}");
    }

    private static void Act(WorldWindow window, GameSession session, (string Name, int X, int Y) action)
    {
        // When no object is at the point the action list is empty, so nothing is performed.
        var actor = session.Clicks.ObjectAt(action.X, action.Y);
        var actions = actor is { } found ? session.Clicks.Actions(found) : [];
        Console.WriteLine($"object at ({action.X}, {action.Y}): {actor?.ToString(CultureInfo.InvariantCulture) ?? "none"}, actions " +
            string.Join(", ", actions.Select(o => o.Name)));
        // The first action whose name matches, ignoring case, is performed; a name with no match
        // only prints the list.
        if (actions.FirstOrDefault(o =>
                string.Equals(o.Name, action.Name, StringComparison.OrdinalIgnoreCase)) is { } chosen)
        {
            var fired = false;
            session.Guard(chosen.Name, () => fired = chosen.Perform());
            // Reports whether a script ran, whether the text window is visible, and how many bytes
            // remain in the text buffer.
            Console.WriteLine($"{chosen.Name}: {(fired ? "a script ran" : "no script")}; " +
                $"text window {(window.Text.TextVisible ? "open" : "closed")}, " +
                $"{window.Text.Buffer.Count} bytes unshown");
        }
    }

    /// <summary>
    /// The character screens' state: the open screen, its actor, the details
    /// item, the held node and the scene mode.
    /// </summary>
    private static string ScreensSummary(WorldWindow window)
    {
        // Null when the window has no screens, which prints no screens.
        var screens = window.Screens?.Screens;
        return screens is null
            ? "no screens"
            : $"screen {screens.Open}, actor {screens.Actor}, details {(screens.DetailsOpen ? screens.DetailsItem.ToString(CultureInfo.InvariantCulture) : "closed")}," +
              $" held node {window.Session.World.Inventory.State.HeldNode}, scene mode {window.Session.World.SceneMode}";
    }

    /// <summary>
    /// One line of combat and input state appended to most step reports; the cursor source is
    /// printed as its ushort value.
    /// </summary>
    private static string Summary(GameSession session)
    {
        var world = session.World;
        var state = world.CombatState;
        return $"combat {world.Registers.Mode}, input mode {world.Engine.Input.UpdateMode}, " +
            $"active {(ushort)world.Engine.Input.CursorSource}, turn {state.TurnActor}, " +
            $"selected {world.Registers.SelectedActor}, last hit {world.CombatInput.HitActor}";
    }
}
