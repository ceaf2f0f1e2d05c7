using System.Text;
using DarkSun.Content.Graphics;
using DarkSun.Core.Frontend;
using DarkSun.Core.Objects;
using DarkSun.Core.World;
using DarkSun.Core.World.Combat;
using DarkSun.Core.World.Inventory;
using DarkSun.Presentation;
using DarkSun.Presentation.Gui;
using DarkSun.Presentation.Gui.Interface;

namespace DarkSun.Host.Sdl;

/// <summary>The playable window: the world drawn with the game's interface over it, and a window you drive the game with — arrow keys scroll, C centres, 1-4 pick a party member, O opens the automap, the mouse clicks into the scene.</summary>
internal sealed class WorldWindow : IDisposable, IReplaySeam<ITextWindowInput>
{
    /// <summary>Pixels one arrow key scrolls the view.</summary>
    private const int ScrollStep = 16;
    /// <summary>The most events one frame's pass drains.</summary>
    private const int DrainLimit = 64;
    /// <summary>The most game ticks one pass of the loop runs before drawing.</summary>
    private const int MaxTicksPerPass = 4;
    /// <summary>The cursor image shown while a scene window opens.</summary>
    private const int WaitCursor = 6010;
    /// <summary>The text shown while a region loads.</summary>
    private const int RegionWaitText = 5299;
    /// <summary>The update mode in which the interface ticks between game ticks.</summary>
    private const int DriveMode = 5;
    /// <summary>The key word sent when the window is asked to close (Alt+X).</summary>
    private const ushort QuitKeyWord = 0x2D00;
    private const int MaxViewX = 1728;
    private const int MaxViewY = 1368;
    private readonly GuiSession _gui;
    private readonly bool _ownsGui;
    /// <summary>The text windows: a window of their own, sharing the world's palette.</summary>
    private readonly TextWindowHost _text;
    private GameSession _session;
    private readonly IDisposable _timerPeriod;
    private bool _eventsSeen;
    private int _ticksSinceFrame;
    /// <summary>The press in flight already acted on the scene; its release does nothing more.</summary>
    private bool _pressActed;
    /// <summary>The press in flight landed on the scene rather than on a window.</summary>
    private bool _pressOnScene;
    private bool _quit;
    private volatile bool _endRequested;
    private void DrawWorld(IndexedCanvas canvas)
    {
        // The opening's text can show before a game is attached: then there is no world to draw.
        if (_session == null)
            return;
        var view = Session.World.Engine.View;
        // With no controlled actor, the trace follows actor 0.
        var controlled = Session.Clicks.Controlled is var c && c >= 0 ? c : 0;
        var smoothing = _smoothing;
        // The smoothed path needs both the smoothing and a RendererWorldView. Otherwise the scene
        // is drawn at the viewport, and the trace records a render-behind of 1.
        if (smoothing != null && Session.View is RendererWorldView smoothed)
        {
            var now = System.Diagnostics.Stopwatch.GetTimestamp();
            smoothing.Sync(Session.World.Actors.CachedPosition, view.X, view.Y, now);
            smoothing.Present(now);
            var (originX, originY) = smoothing.ViewOrigin;
            Func<int, (ushort, ushort)> cached = Session.World.Actors.CachedPosition;
            if (_trace != null)
            {
                var (rawX, rawY) = cached(controlled);
                var (offX, offY) = smoothing.ActorOffset(controlled, rawX, rawY);
                _drawn = (rawX + offX, rawY + offY, rawX, rawY, originX, originY,
                    view.X, view.Y, smoothing.RenderBehind);
            }
            // Each actor is drawn at its cached position plus its smoothed offset.
            smoothed.Draw(canvas, Session.World, originX, originY, actor =>
            {
                var (actorX, actorY) = cached(actor);
                return smoothing.ActorOffset(actor, actorX, actorY);
            });
        }
        else
        {
            if (_trace != null)
            {
                var (rawX, rawY) = Session.World.Actors.CachedPosition(controlled);
                _drawn = (rawX, rawY, rawX, rawY, view.X, view.Y,
                    view.X, view.Y, 1);
            }
            Session.View.Draw(canvas, Session.World, view.X, view.Y);
        }
        // The game's interface over the scene, every frame.
        Interface?.Draw(_gui.Stack);
        if (Screens is { Active: true })
        {
            Screens.Draw(canvas);
        }
        Automap?.Paint(_gui.Stack);
        if (SaveMenu is { Active: true } open && open.Window is { } save)
        {
            _gui.Stack.Manager.ShowWindow(save);
        }
    }

    private string _status = "";
    private string Title()
    {
        var view = Session.World.Engine.View;
        var world = Session.World;
        return $"Dark Sun - {Session.RegionFile} ({view.X}, {view.Y}) " +
               $"[{CombatCommands.ModeName((int)world.Engine.Input.UpdateMode)}{(world.Registers.Mode != 0 ? ", combat" : "")}]"
            + $" {_status}" + (Screens?.Status is { Length: > 0 } st ? " | " + Screens.Status : "");
    }

    /// <summary>Notes whether the press about to be handled lands on the scene.</summary>
    private void NotePress()
    {
        var (x, y) = _gui.Input.Pointer;
        _pressOnScene = Automap is not { Active: true } && SceneOwns(x, y);
    }

    internal long Frames { get; private set; }

    /// <summary>Ticks of the 96-a-second clock per drawn frame.</summary>
    internal int FrameTicks { get; set; } = WorldFeel.FrameTicks;
    /// <summary>`WorldSmoothing`: the game's animations drawn on the instant clock between its ticks.</summary>
    internal bool Smooth { get; set; } = WorldFeel.Smooth;
    private WorldSmoothing _smoothing;
    private PacingTrace _trace;

    internal string Status => _status;
    /// <summary>The game's interface over the scene: `Attach` installs the live one; tests install their own.</summary>
    internal IWorldInterface Interface { get; set; }
    /// <summary>The pacing clock's stamp of the tick being run (0 outside a paced tick).</summary>
    private long _tickStamp;
    /// <summary>When the window last put a frame on the screen (0 before the first).</summary>
    private long _lastPresent;
    /// <summary>What the trace records per pass: the controlled actor's drawn and raw position, the draw origin, the viewport and the smoothing's render-behind.</summary>
    private (double X, double Y, double RawX, double RawY, double OriginX, double OriginY, double ViewX, double ViewY, double RenderBehind) _drawn;

    public WorldWindow(TextWindowArt art, bool visible, GuiSession gui = null)
    {
        // Without a GuiSession passed in, the window makes its own and disposes it later.
        _ownsGui = gui == null;
        _gui = gui ?? new GuiSession(PlayCommand.Folder, visible);
        // The text windows share the world's palette and draw the world behind them.
        _text = new TextWindowHost(art, () => _session?.View.Palette, _gui, DrawWorld, visible);
        // The high-resolution timer period is held only for a visible window, and Dispose releases
        // it.
        _timerPeriod = visible ? HighResolutionTimer.Begin() : null;
    }

    /// <summary>Forwards the hidden answer to the text windows.</summary>
    public int HiddenAnswer
    {
        get => _text.HiddenAnswer;
        set => _text.HiddenAnswer = value;
    }

    /// <summary>The text windows' answer source.</summary>
    ITextWindowInput IReplaySeam<ITextWindowInput>.Answer { get => _text.Answers; set => _text.Answers = value; }

    public TextWindow Text => _text.Window;
    public GameSession Session => _session ?? throw new InvalidOperationException("No game is attached.");

    public CharacterScreensHost Screens { get; private set; }
    public AutomapWindow Automap { get; private set; }

        /// <summary>The save/load overlay — `null` without GUI art.</summary>
        public SaveMenuWindow SaveMenu { get; private set; }
        /// <summary>The save the overlay's Load chose, for the host's next play.</summary>
        public string LoadedPath { get; private set; }

    /// <summary>The window's GUI session: its stack, screen and input.</summary>
    internal GuiSession Gui => _gui;
    /// <summary>Opens the title screen (the game shell sets it; the screens' Title calls it).</summary>
    internal Action<int> OpenTitle { get; set; }

    public void Attach(GameSession session, GuiArt gui = null)
    {
        _session = session;
        session.CycleDisplay = _gui.StepCycles;
        session.World.PaletteReload = () => _gui.ReloadPalette(session.View.Palette);
        if (session.Movies == null)
        {
            session.ConnectMovies(_gui);
        }
        LoadedPath = null;
        Screens = gui == null ? null : new CharacterScreensHost(session, gui, _gui);
        if (Screens != null)
        {
            // The screens repaint the scene under the window they close.
            Screens.SceneRepaint = () =>
            {
                var canvas = _gui.Stack.Screen;
                // Both buffers are cleared so nothing of the closed window survives the redraw.
                Array.Clear(canvas.Pixels);
                Array.Clear(canvas.Covered);
                Session.View.Draw(canvas, Session.World, Session.World.Engine.View.X, Session.World.Engine.View.Y);
                Interface?.Draw(_gui.Stack);
            };
        }
        Automap = gui == null ? null : new AutomapWindow(gui, session);
        SaveMenu = gui == null ? null : new SaveMenuWindow(_gui.Stack, SaveMenuWindow.DefaultFolder(), "")
        {
            LoadRequested = path =>
            {
                LoadedPath = path;
                ProblemReport.NoteSave(path);
            }
        };
        session.World.CombatHost = new WindowCombatHost(this);
        session.Sound?.RouteCombat();
        // The live interface needs both the GUI art and the character screens.
        Interface = gui == null || Screens == null ? null : GuiWorldInterface.Create(this, session, gui, _gui, Screens);
        session.Clicks.Menu = Menu;
        if (Interface is GuiWorldInterface connected)
        {
            ConnectInterface(session, connected);
        }
        var stack = _gui.Stack;
        stack.Run(2, () => _gui.Input.Pointer);
        stack.Dispatcher.SetSceneCallback(session.Clicks);
        // The game opens looking at the player.
        if (session.Clicks.Controlled >= 0)
        {
            session.World.Engine.View.CenterOn(session.Clicks.Controlled, 0);
        }
    }

    /// <summary>Wires the live interface into the session: the presentation, the bubbles, the request host, object opening, and the region wait's busy line and cursor.</summary>
    private void ConnectInterface(GameSession session, GuiWorldInterface connected)
    {
        var ui = connected.Interface;
        var presentation = session.ConnectPresentation(_gui.Stack, _ => _text.RedrawBehind(), ShowFrame, HoldTicks);
        ui.Bubbles.DrawnShift = ShownShift;
        presentation.DamageBubble = ui.DamageShown;
        presentation.TargetBubble = ui.TargetShown;
        presentation.MessageWindow = ui.Message;
        presentation.DisplayHold = ui.HoldDisplay;
        session.World.Engine.Host = new WorldRequestHost(session.World, new SdlRequestDevices(ui, presentation, _gui.Stack));
        session.Clicks.OpenObject = connected.OpenObject;
        // The busy line while a region loads, with the cursor taken off the screen for the wait.
        session.RegionWaiting = () => ui.ShowBusyLine(RegionWaitText);
        session.RegionCursorOff = () =>
        {
            var cursor = _gui.Stack.Cursor;
            // The cursor is erased, and the flag set, only when a cursor is drawn. The next shown
            // frame clears the flag.
            if (cursor.DrawnKind != -1)
            {
                cursor.Erase();
                _cursorOffForRegion = true;
            }
        };
        session.FrameShown = () => _cursorOffForRegion = false;
        session.Update.HoverPump = () => Interface?.Tick();
        session.SceneWindowOpened = () => _gui.Stack.CursorImages.Select(WaitCursor, 1);
        _text.CursorOff = () => _cursorOffForRegion;
    }

    /// <summary>Set while the region wait has the cursor off the screen.</summary>
    private bool _cursorOffForRegion;

    private void ShowFrame()
    {
        _gui.UsePalette(Session.View.Palette);
        _gui.Present();
    }

    /// <summary>
    /// The hold is told whether the window is shown.
    /// </summary>
    internal void HoldTicks(int ticks) => Session.HoldTicks(ticks, _gui.Visible);

    public uint[] Capture() => _text.Capture();

    /// <summary>`TextWindowHost.AnsweredScreens`: the screens composed per answered question.</summary>
    public IReadOnlyList<uint[]> AnsweredScreens => _text.AnsweredScreens;

    public void Run()
    {
        using var trace = PacingTrace.FromEnvironment();
        _trace = trace;
        trace?.Describe(_gui.Window, _gui.Renderer, FrameTicks, Smooth);
        var animations = Session.World.Engine.Animations;
        var pacer = Session.Pacer;
        pacer.Reset(animations.Clock);
        var title = "";
        var titleStamp = 0L;
        _ticksSinceFrame = 0;
        // Smoothing only where the window is shown.
        _smoothing = Smooth && _gui.Visible
            ? new WorldSmoothing(System.Diagnostics.Stopwatch.Frequency * FrameTicks / 96,
                System.Diagnostics.Stopwatch.Frequency / Math.Max(30, _gui.RefreshRate))
            : null;
        try
        {
        while (Pump())
        {
            if (trace != null)
            {
                if (trace.Finished)
                    break;
                TraceClick(trace);
            }
            trace?.BeginPass(Frames);
            var ran = 0;
            // At most four ticks run per pass. After a stall the game catches up a few ticks at a
            // time, and a frame is still drawn between batches.
            while (ran < MaxTicksPerPass && pacer.Due(animations.Clock))
            {
                // The smoothing reads this deadline as the tick's time, not the moment the tick
                // happens to run. It is cleared afterwards, so ticks run outside this loop fall
                // back to the current time.
                _tickStamp = pacer.NextDeadline(animations.Clock);
                Ticks(1);
                _tickStamp = 0;
                ran++;
            }
            // An event with no tick run this pass still gets a frame.
            var eventStep = ran == 0 && _eventsSeen;
            if (eventStep)
                EventFrame();
            var animating = _smoothing?.Animating(System.Diagnostics.Stopwatch.GetTimestamp()) ?? false;
            // A frame is presented when ticks ran, events arrived or the smoothing is still
            // moving; otherwise the pass idles.
            if ((ran > 0 || _eventsSeen) || animating)
            {
                IdleStep();
                Screens?.Tick();
                TitleIfChanged(ref title, ref titleStamp);
                _eventsSeen = false;
                // Without vsync, wait out the refresh interval since the last present.
                if (!_gui.Vsync)
                    TickPacer.WaitUntil(_lastPresent + System.Diagnostics.Stopwatch.Frequency / Math.Max(30, _gui.RefreshRate));
                var presentStart = System.Diagnostics.Stopwatch.GetTimestamp();
                // The stamp is taken before showing, so the next wait counts from the start of
                // this present.
                _lastPresent = presentStart;
                _text.Show();
                trace?.PresentTook((System.Diagnostics.Stopwatch.GetTimestamp() - presentStart) * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
                TracePresent(trace, ran);
            }
            else
            {
                // Idle: wait until the next tick is due, or at most 4 ms.
                TickPacer.WaitUntil(Math.Min(pacer.NextDeadline(animations.Clock), System.Diagnostics.Stopwatch.GetTimestamp() + System.Diagnostics.Stopwatch.Frequency / 250));
            }
        }
        }
        catch (OperationCanceledException)
        {
            // `RequestEnd` during a wait: the run ends.
        }
        finally
        {
            // These are cleared so drawing and bubble shifts outside Run use whole-pixel
            // positions.
            _smoothing = null;
            _trace = null;
        }
    }

    /// <summary>The trace's scripted mouse: a click level with the controlled actor, then a pointer move.</summary>
    private void TraceClick(PacingTrace trace)
    {
        if (trace.ClickDue())
        {
            var controlled = Session.Clicks.Controlled;
            if (controlled >= 0)
            {
                var (px, py) = Session.World.Actors.CachedPosition(controlled);
                var view = Session.World.Engine.View;
                // The click lands at x 300, with y level with the actor on screen, clamped to
                // 4-195.
                PointerClick(300, Math.Clamp(py - view.Y, 4, 195), false);
            }
        }
        if (trace.MouseDue())
        {
            // x alternates between 200 and 201 with frame parity, so each move changes the
            // pointer.
            PointerMove(200 + (int)(Frames & 1), 150);
            _eventsSeen = true;
        }
    }

    /// <summary>Hands the trace this pass's frame data: the actors' byte 17, the drawn origin, view and position, and the controlled actor's cached position.</summary>
    private void TracePresent(PacingTrace trace, int ran)
    {
        if (trace == null)
            return;
        var actors = Session.World.Actors;
        var boundary = new int[8];
        for (var boundaryIndex = 0; boundaryIndex < boundary.Length; boundaryIndex++)
            boundary[boundaryIndex] = actors.RecordBytes(boundaryIndex)[17];
        var controlled = Session.Clicks.Controlled;
        var actor = controlled >= 0 ? controlled : 0;
        var (grid, col) = actors.CachedPosition(actor);
        var drawn = _drawn;
        trace.Present(ran, Frames, Session.World.Engine.Animations.Clock, drawn.RenderBehind, (drawn.OriginX, drawn.OriginY), (drawn.ViewX, drawn.ViewY), (drawn.X, drawn.Y),
            (grid, col), boundary);
    }

    internal void EventFrame()
    {
        var update = Session.Update;
        var hover = update.TickPending;
        // An event frame runs with no tick pending. The pending flag is put back afterwards, even
        // if the frame throws, so the next paced tick still sees it.
        update.TickPending = false;
        try
        {
            Session.RunFrame();
        }
        finally
        {
            update.TickPending = hover;
        }
    }

    internal void Ticks(int count)
    {
        for (var i = 0; i < count; i++)
        {
            Session.Update.Tick();
            // A frame runs once every FrameTicks ticks, and every tick when FrameTicks is zero or
            // below. With FrameTicks 4 on the 96-a-second clock that is 24 frames a second.
            if (++_ticksSinceFrame >= Math.Max(1, FrameTicks))
            {
                _ticksSinceFrame = 0;
                Session.RunFrame();
                // Frames counts only the frames run by ticks; event frames are not counted.
                Frames++;
                // The smoothing reads the tick's own clock stamp where there is one.
                _smoothing?.Frame(Session.World.Actors.CachedPosition, Session.World.Engine.View.X, Session.World.Engine.View.Y, _tickStamp != 0 ? _tickStamp : System.Diagnostics.Stopwatch.GetTimestamp());
            }
        }
    }

    /// <summary>The throttled title: at most four refreshes a second.</summary>
    private void TitleIfChanged(ref string last, ref long stamp)
    {
        var now = System.Diagnostics.Stopwatch.GetTimestamp();
        // Frequency / 4 is 250 ms. The title is rebuilt no more often than that and set only when
        // its text changes.
        if (now - stamp < System.Diagnostics.Stopwatch.Frequency / 4)
            return;
        var title = Title();
        stamp = now;
        if (title != last)
        {
            SdlNative.SDL_SetWindowTitle(_gui.Window, last = title);
        }
    }

    internal bool Pump()
    {
        // The flag is volatile so a request from another thread is seen here on the next pass.
        if (_endRequested)
        {
            return false;
        }
        while (SdlNative.SDL_PollEvent(out var ev))
        {
            if (ev.Type == SdlNative.EventQuit)
            {
                // True means the quit key went to the game and the game carried on, so polling
                // continues. Anywhere AskQuit refuses, the close request ends the loop at once.
                if (AskQuit())
                    continue;
                return false;
            }
            // Events the problem report takes never reach the game and do not count as seen.
            if (ProblemReport.Take(in ev))
                continue;
            _eventsSeen = true;
            // The press is judged before the input is handled and drained, so a window opened by
            // the press's own delivery does not take it from the scene.
            if (ev.Type == SdlNative.EventMouseButtonDown)
                NotePress();
            _gui.Input.Handle(ev);
            Drain();
            if (_quit)
            {
                return false;
            }

            Scene(ev.Type, ev.Type is SdlNative.EventMouseButtonDown or SdlNative.EventMouseButtonUp ? ev.Button.Button : (byte)0);
        }
        // A load chosen in the save overlay, or the game's end, closes the window.
        return LoadedPath == null && !QuitToTitle;
    }

    /// <summary>The game is over: the host's play loop ends.</summary>
    public bool QuitToTitle => _session?.World.GameOver == true;

    /// <summary>A close request, answered only on the main world screen with no window open: it is sent to the game as the quit key.</summary>
    internal bool AskQuit() =>
        Interface != null && _session != null && PanelFree(0, 0) && _gui.Stack.Windows.Active == null
        && KeyWordPressed(QuitKeyWord);

    internal void RequestEnd() => _endRequested = true;

    internal void PointerMove(int x, int y)
    {
        _gui.Input.Move(x, y);
        Drain();
        Scene(SdlNative.EventMouseMotion, 0);
    }

    internal void PointerClick(int x, int y, bool right)
    {
        PointerPress(x, y, right);
        PointerRelease(x, y, right);
    }

    internal void PointerPress(int x, int y, bool right)
    {
        var button = right ? SdlNative.ButtonRight : SdlNative.ButtonLeft;
        PointerMove(x, y);
        NotePress();
        _gui.Input.Button(button, true, x, y);
        Drain();
        Scene(SdlNative.EventMouseButtonDown, button);
    }

    internal void PointerRelease(int x, int y, bool right)
    {
        var button = right ? SdlNative.ButtonRight : SdlNative.ButtonLeft;
        _gui.Input.Button(button, false, x, y);
        Drain();
        Scene(SdlNative.EventMouseButtonUp, button);
    }

    internal bool KeyWordPressed(ushort word)
    {
        _gui.Input.KeyWord(word);
        Drain();
        return !_quit;
    }

    internal void Drain()
    {
        var stack = _gui.Stack;
        var session = _session?.World.Screens;
        var message = default(GuiMessage);
        for (var drained = 0; drained < DrainLimit && !stack.Input.IsEmpty && !_quit; drained++)
        {
            // Dialog is set before each message, and a handler that clears it ends the window. At
            // most DrainLimit messages go per call; the rest wait for the next drain.
            if (session != null)
                session.Dialog = true;
            stack.Poll.Poll(null, out message);
            // The interface's own deliveries first.
            if (Interface?.Handle(message) == true)
            {
                // A message the interface takes goes no further: neither the world's keys nor the
                // dispatcher see it.
                stack.Display.Present();
                _quit |= session != null && !session.Dialog;
                continue;
            }

            if (message.Event == GuiEvent.Key)
                WorldKey((ushort)message.KeyWord);
            stack.Dispatcher.DispatchAndPresent(message, stack.Display);
            _quit |= session != null && !session.Dialog;
        }
    }

    /// <summary>A key word's mapping: to the automap when open, to the character screens' keys when they are open, else to the world's keys.</summary>
    private void WorldKey(ushort word)
    {
        var symbol = KeySymbol(word);
        if (symbol == 0 || SaveMenu is { Active: true } || Screens is { CreationActive: true })
            return;
        if (Automap is { Active: true })
        {
            Automap.Key(symbol);
            return;
        }
        if (Screens is { Active: true })
        {
            if (symbol is >= 49 and <= 52 or 27 or 101 or 105 or 118)
                Screens.Key(symbol); // Esc, I/E/V, 1-4
            return;
        }
        // Key returns false only for Esc, and that ends the window only when no GUI window is
        // active.
        if (_gui.Stack.Windows.Active == null && !Key(symbol))
        {
            _quit = true;
        }
    }

    /// <summary>Keyboard words into key symbols: printable characters lower-cased, the arrows from their scan codes.</summary>
    internal static int KeySymbol(ushort word)
    {
        // The low byte is the character, and A-Z gain 32 to become lower case, so 'O' (79) gives
        // 'o' (111). With no character the high byte is the scan code; only the four arrows map,
        // and anything else gives 0, which WorldKey ignores.
        var report = word & 0xFF;
        if (report != 0)
        {
            return report is >= 'A' and <= 'Z' ? report + 32 : report;
        }
        return (word >> 8) switch
        {
            SdlKeys.WordUp => SdlKeys.SdlUp,
            SdlKeys.WordDown => SdlKeys.SdlDown,
            SdlKeys.WordLeft => SdlKeys.SdlLeft,
            SdlKeys.WordRight => SdlKeys.SdlRight,
            _ => 0,
        };
    }

    /// <summary>A scripted left click on the scene.</summary>
    internal void SceneClickAt(int x, int y)
    {
        _gui.Input.Move(x, y);
        Scene(SdlNative.EventMouseMotion, 0);
        NotePress();
        Scene(SdlNative.EventMouseButtonDown, SdlNative.ButtonLeft);
        Scene(SdlNative.EventMouseButtonUp, SdlNative.ButtonLeft);
    }

    internal void SceneRightClickAt(int x, int y)
    {
        _gui.Input.Move(x, y);
        Scene(SdlNative.EventMouseMotion, 0);
        NotePress();
        Scene(SdlNative.EventMouseButtonDown, SdlNative.ButtonRight);
        Scene(SdlNative.EventMouseButtonUp, SdlNative.ButtonRight);
    }

    /// <summary>The mouse's way into the scene: motion hovers and tracks, a press goes to the interface first and then to the scene, a release clicks the scene or the automap.</summary>
    private void Scene(uint type, byte button)
    {
        var (x, y) = _gui.Input.Pointer;
        var right = button == SdlNative.ButtonRight;
        switch (type)
        {
            case SdlNative.EventMouseMotion:
                _mouse = (x, y);
                Automap?.Move(x, y);
                if (SceneOwns(x, y))
                {
                    Hover(x, y);
                }
                // A point covered by a panel or window reaches the interface with x as -1.
                Interface?.PointerMoved(PanelFree(x, y) ? x : -1, y);
                return;
            case SdlNative.EventMouseButtonDown:
                if (button != SdlNative.ButtonLeft && !right)
                    return;
                // Each press starts with nothing acted on. A press the interface takes never
                // reaches the scene.
                _pressActed = false;
                if (PanelFree(x, y) && Interface?.Press(x, y, right) == true)
                {
                    _status = right ? "quick spells" : "screen";
                    return;
                }
                // The press acts on the scene only if it was judged to land there and the point
                // still belongs to the scene.
                if (_pressOnScene && Automap is not { Active: true } && SceneOwns(x, y))
                {
                    _pressActed = true;
                    Click(x, y, right);
                }
                return;
            case SdlNative.EventMouseButtonUp:
                if (button != SdlNative.ButtonLeft && !right)
                    return;
                if (_pressActed)
                {
                    _pressActed = false;
                    return;
                }
                // While the automap is open, only a left release clicks it.
                if (Automap is { Active: true })
                {
                    if (button == SdlNative.ButtonLeft)
                        Automap.Click(x, y);
                }
                else if (_pressOnScene && SceneOwns(x, y))
                {
                    // This is cleared so one press gives at most one scene click.
                    _pressOnScene = false;
                    Click(x, y, right);
                }
                return;
        }
    }

    private void Click(int x, int y, bool right)
    {
        Session.Guard("click", () => _status = Session.Clicks.Click(x, y, right, Session.Update.SceneMode));
        Hover(x, y);
    }

    /// <summary>Whether a point belongs to the scene: no panel, window or interface box covers it.</summary>
    internal bool SceneOwns(int x, int y) => PanelFree(x, y) && Interface?.Covers(x, y) != true;

    private bool PanelFree(int x, int y)
    {
        // Any full-screen overlay, or an open text window, takes the whole screen from the scene.
        if (_session == null || Screens is { Active: true } || SaveMenu is { Active: true } || Automap is { Active: true } || _text.Windows.Open)
        {
            return false;
        }
        // An opaque window's box shadows the world's clicks.
        foreach (var w in _gui.Stack.Windows.Windows)
        {
            // Transparent windows let clicks through to the world.
            if ((w.Flags & GuiWindowFlags.Transparent) == 0 && w.Clip.Contains(x, y))
                return false;
        }
        return true;
    }

    /// <summary>The pointer's hover: the cursor image the scene names for the point under the mouse.</summary>
    private void Hover(int x, int y)
    {
        var resource = -1;
        Session.Guard("pointer", () => resource = Session.Clicks.PointerAt(x, y));
        if (resource >= 0)
        {
            _gui.Stack.CursorImages.Select(resource, 1);
        }
    }

    internal void IdleStep()
    {
        TrackTargeting();
        // The interface ticks only in DriveMode or while the update is not running.
        if (Session.World.Engine.Input.UpdateMode == DriveMode || !Session.Update.Running)
        {
            Interface?.Tick();
        }
    }

    /// <summary>The world's keys: Esc leaves, 1-4 pick a party member, C centres, O opens the automap, the arrows scroll. Returns false to end the game.</summary>
    internal bool Key(int symbol)
    {
        var view = Session.World.Engine.View;
        // The character screens see the key first; when they take it, the world's keys do nothing.
        if (Screens?.WorldKey(symbol) == true)
            return true;
        switch (symbol)
        {
            case 27:
                return false;
            case >= '1' and <= '4':
                // The keys '1'-'4' are members 0-3. A key whose slot holds no combatant is
                // ignored.
                var member = symbol - '1';
                if (Session.World.Objects.Entry(member).Item1 == ObjectKind.Combatant)
                {
                    Session.World.Registers.SelectedActor = (short)member;
                    view.CenterOn(member, 1);
                }
                break;
            case 'c':
                if (Session.Clicks.Controlled >= 0)
                    view.CenterOn(Session.Clicks.Controlled, 1);
                break;
            case 'o':
                Automap?.Open();
                break;
            case SdlKeys.SdlLeft:
                Scroll(view, -ScrollStep, 0);
                break;
            case SdlKeys.SdlRight:
                Scroll(view, ScrollStep, 0);
                break;
            case SdlKeys.SdlUp:
                Scroll(view, 0, -ScrollStep);
                break;
            case SdlKeys.SdlDown:
                Scroll(view, 0, ScrollStep);
                break;
        }
        return true;
    }

    private static void Scroll(Viewport view, int dx, int dy)
    {
        // The view stays within 0..MaxViewX and 0..MaxViewY. An X of 1720 scrolled right by 16
        // stops at 1728, and an X of 8 scrolled left stops at 0.
        view.X = (short)Math.Clamp(view.X + dx, 0, MaxViewX);
        view.Y = (short)Math.Clamp(view.Y + dy, 0, MaxViewY);
    }

    /// <summary>A numbered menu in the text window: the title on line 0, the options from 1; returns the choice.</summary>
    internal int Menu(string title, IReadOnlyList<string> options)
    {
        Text.MenuLine(0, Encoding.Latin1.GetBytes(title));
        foreach (var (option, number) in options.Select((o, i) => (o, i + 1)))
        {
            Text.MenuLine(number, Encoding.Latin1.GetBytes(option));
        }
        var choice = Text.MenuChoice();
        Text.Print("CLOSE"u8, 0);
        return choice;
    }

    /// <summary>A message in the text window, held until the player continues.</summary>
    internal void Message(string text)
    {
        Text.Print(Encoding.Latin1.GetBytes(text), 0);
        Text.Continue();
        Text.Print("CLOSE"u8, 0);
    }

    internal void Present()
    {
        if (_gui.Visible)
        {
            _text.Show();
        }
    }

    /// <summary>Keeps an active targeting aimed at the world point under the mouse.</summary>
    private void TrackTargeting()
    {
        var world = Session.World;
        if (!world.Targeting.Active)
        {
            return;
        }
        var view = world.Engine.View;
        // Screen pixel plus viewport gives the world point.
        Session.Guard("targeting", () => world.Targeting.Update(_mouse.X + view.X, _mouse.Y + view.Y));
    }

    /// <summary>Screen pixel under the last seen mouse position.</summary>
    private (int X, int Y) _mouse = (0, 0);

    /// <summary>The shift that places an actor's bubbles on the smoothed scene: its smoothed offset less the origin's fraction.</summary>
    internal (int X, int Y) ShownShift(int actor)
    {
        var s = _smoothing;
        // Outside Run there is no smoothing, so bubbles get no shift.
        if (s == null || Session == null)
            return (0, 0);
        var (cachedGrid, cachedColumn) = Session.World.Actors.CachedPosition(actor);
        var actorShift = s.ActorOffset(actor, cachedGrid, cachedColumn);
        var (originX, originY) = s.ViewOrigin;
        var whole = Session.World.Engine.View;
        // An origin X of 102 with a viewport X of 100 and an actor offset of 5 gives a shift of 3.
        return (actorShift.X - (originX - whole.X), actorShift.Y - (originY - whole.Y));
    }

    public void Dispose()
    {
        _timerPeriod?.Dispose();
        _text.Dispose();
        // A GuiSession passed in belongs to the caller and is left open.
        if (_ownsGui)
        {
            _gui.Dispose();
        }
    }

    /// <summary>The combat's host in this window: presents, animations, missiles, menus, messages and sound notes.</summary>
    private sealed class WindowCombatHost(WorldWindow window) : ICombatHost
    {
        public void Pump() => window.Present();
        public void Animate(int actor, int cycles)
        {
            var presentation = window._session?.Presentation;
            if (presentation != null)
                presentation.WaitAnimation(actor, cycles);
            else
                window.Present();
        }
        public void Passes(int count) => window._session?.Update.PumpAnimation((short)count);
        public void Missile(int missile, int target) => window._session?.Presentation?.Missile(missile, target);
        public void Redraw()
        {
            window._session?.World.Engine.View.Redraw();
            window.Present();
        }
        public void CenterOn(int actor) => window.Present();
        public int Menu(string title, IReadOnlyList<string> options)
        {
            var world = window.Session.World;
            // The scene is suspended while the menu waits for a choice.
            world.SuspendScene();
            var choice = window.Menu(title, options);
            world.ResumeScene();
            return choice;
        }
        public void Message(string text)
        {
            if (window.Interface is { } ui)
                ui.Message(text);
            else
                window.Message(text);
        }
        public void Sound(int id) => window._status = $"sound {id}";
        public void Music(int id) => window._status = $"music {id}";
    }
}
