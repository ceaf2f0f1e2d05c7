using DarkSun.Content.Gff;
using DarkSun.Content.Graphics;
using DarkSun.Core.Frontend;
using DarkSun.Core.World.Inventory;
using System.IO;

namespace DarkSun.Presentation.Gui;

/// <summary>The GUI stack behind the game's interface: 320x200 surfaces, the 256-colour DAC, the
/// resource fonts and the bitmap cursor. Options carry behaviour the wider frontend supplies.</summary>
public sealed class GuiStack : IGuiMessageSource
{
    public const int ScreenWidth = 320;
    public const int ScreenHeight = 200;
    public const short InputCapacity = 1024;

    private const int ScreenSurface = 0;
    private const int WorkSurface = 1;
    /// <summary>The selectable cursor kind within cursor resource 6001.</summary>
    private const int IconKind = 1;
    private const ushort RedrawStates = 24;
    private const int ScreenBackdrop = 20028;
    private const int ScreenBackdropX = 47;

    private GuiStack(GuiGameResources resources, GuiStackOptions options)
    {
        Resources = resources;
        Options = options;
        Surfaces = new GraphicsSurfaces(256, 16384, null);
        // Both pages cover the whole screen with inclusive edges, so right and bottom are 319 and
        // 199, not 320 and 200.
        foreach (ushort surface in (ushort[])[ScreenSurface, WorkSurface])
        {
            Surfaces.SetLeft(surface, 0);
            Surfaces.SetTop(surface, 0);
            Surfaces.SetRight(surface, ScreenWidth - 1);
            Surfaces.SetBottom(surface, ScreenHeight - 1);
        }
        Canvases = new SurfaceCanvases(Surfaces);
        Screen = new IndexedCanvas(ScreenWidth, ScreenHeight);
        Canvases.Attach(ScreenSurface, Screen);
        Canvases.Attach(WorkSurface, new IndexedCanvas(ScreenWidth, ScreenHeight));
        Painter = new SurfacePainter(Surfaces, Canvases);
        Fonts = new GuiFontSet(resources.FontImage);
        Draw = new DrawContext(Surfaces);
        // Construction stops here if the context cannot make its surface, since nothing after it
        // would have one to draw on.
        if (Draw.Initialise(Fonts.Ui) != 0)
        {
            throw new System.InvalidOperationException("The drawing context could not make its surface.");
        }
        Drawing = new GuiSurfaceDrawing(Surfaces, Canvases, Painter);
        CursorHandlers = new GuiCursorHandlers();
        Pointer = new GuiPointerState();
        Colors = new GuiColors();
        Colors.SetStartUp();
        // All three page numbers are 0 with SinglePage set, so the cursor draws into the same page
        // that is shown.
        Cursor = new GuiCursor<GuiBitmap>(Drawing, CursorHandlers, Pointer, Colors)
        {
            Page = 0,
            ShownPage = 0,
            WorkPage = 0,
            SinglePage = true,
        };
        Dirty = new DisplayDirtyRegion<GuiBitmap>(Cursor, Drawing);
        ClippedShapeDraw<GuiBitmap> clippedShapes = new(Draw, Surfaces, Painter, Dirty);
        ClippedBitmapDraw<GuiBitmap> clippedBitmaps = new(Draw, Surfaces, Drawing, Dirty);
        ClippedText<GuiBitmap> clippedText = new(Draw, Painter, Dirty);
        Engine = new TextEngine(Surfaces, Canvases);
        Glyphs = new GuiGlyphSink(Engine, Surfaces, Canvases, null);
        // The glyph sink needs the engine to be built first, so the engine only gets its sink
        // afterwards.
        Engine.Glyphs = Glyphs;
        TextContext = new TextContext { Surface = ScreenSurface, Font = Fonts.Text };
        Text = new GuiTextPainter(Fonts, Draw, Engine, TextContext, clippedText, Glyphs, Dirty);
        Widgets = new GuiWidgetPainter(clippedShapes, clippedBitmaps, Fonts);
        Text.SelectUiFont();
        Windows = new GuiWindowList();
        KeyTarget = new GuiKeyTarget();
        Interaction = new GuiInteraction();
        ClipState = new GuiClipState(Draw);
        Clips = new GuiWindowClips(Windows, ClipState, Draw);
        // The desktop clip is the whole screen, inclusive, from (0,0) to (319,199).
        ClipState.Desktop.SetToRectangle(new GuiRectangle(0, 0, ScreenWidth - 1, ScreenHeight - 1));
        Errors = new GuiErrorState();
        Highlight = new GuiEboxHighlight(Drawing, Cursor);
        Display = new DisplayExchange<GuiBitmap>(Draw, Cursor, Highlight, new SurfacePageCopy(Surfaces, Canvases), options.FlipPages ?? (() => { }));
        GuiDrawServices draw = new(Draw, Cursor, Colors, Widgets, Text);
        Services = new GuiManagerServices(Windows, KeyTarget, Interaction, ClipState, Clips, draw,
            Cursor, Pointer, Highlight, Drawing, Fonts, Errors, Display, ScreenWidth - 1);
        Manager = new GuiManager(Services);
        Dispatcher = new GuiDispatcher(Windows, KeyTarget);
        Input = new InputQueue(InputCapacity);
        Poll = new GuiPoll(Manager, Services, Dispatcher, Input);
        Blink = new HighlightBlink(Highlight, Input);
        Idle = new GuiIdle(Highlight, Blink, options.Clock ?? (() => 0));
        CursorImages = new CursorSelector<GuiBitmap>(Cursor,
            new GuiCursorImages(resources, () => Inventory?.Objects));
        ControlPainter = new ControlWidgets(this);
        GuiWindowBuildServices registry = new(resources, resources, Fonts, ControlPainter, Errors, Dispatcher,
            ScreenWidth - 1, ScreenHeight - 1);
        Opener = new WindowOpener<GuiBitmap>(CursorImages, resources, Windows, registry, Manager, Errors, options.Fatal);
        Inventory = new Inventory.GuiInventoryKit(this, options);
        // Inventory must already be set here, because Inventory.LoadPiece is bound as a method
        // group when LoadPieces is not supplied.
        Screens = new DarkSun.Core.World.PartyScreens.ScreenOpenServices(Manager, Services, Dispatcher, Input, Display,
            OpenWindow,
            options.Canvas ?? (window => Inventory.Canvas(window)),
            SetInputMode,
            (resource, kind) => CursorImages.Select(resource, kind),
            options.DrawBackdrop ?? (() => Inventory.DrawPicture(ScreenBackdrop, 0, ScreenBackdropX, 0)),
            options.LoadPieces ?? Inventory.LoadPiece,
            () => Display.Enabled = 1,
            options.ModeButton ?? (() => SelectedMember?.Invoke() ?? 0),
            options.PartyMode ?? (() => 0),
            options.Fatal);
        // Dac has to be set before UsePalette below writes into it.
        Dac = options.Dac ?? new PaletteRegisters();
        // A missing palette 1000 fails construction with InvalidDataException.
        UsePalette(1000);
        MessageSource = new PolledMessages(this);
        // The cursor selected here becomes the default, so this must come before DefaultBitmap is
        // read.
        CursorImages.Select(6001, IconKind);
        Cursor.DefaultBitmap = Cursor.Bitmap;
    }

    public static GuiStack Create(GuiGameResources resources, GuiStackOptions? options = null)
    {
        System.ArgumentNullException.ThrowIfNull(resources);
        return new GuiStack(resources, options ?? new GuiStackOptions());
    }

    public GuiGameResources Resources { get; }
    public GuiStackOptions Options { get; }
    public GraphicsSurfaces Surfaces { get; }
    public SurfaceCanvases Canvases { get; }
    public IndexedCanvas Screen { get; }
    public IFadePalette Dac { get; }

    /// <summary>Load one of the game's 256-entry DAC resources (WriteDac).</summary>
    public void UsePalette(int id)
    {
        // The chunk tag is four characters, the trailing space included.
        Palette palette = Palette.Read(Resources.Chunk("PAL ", id)
            ?? throw new InvalidDataException($"RESOURCE.GFF has no PAL {id}."));
        for (int index = 0; index < 256; index++)
        {
            // The default registers keep only 6 bits of each component; a supplied Dac gets the
            // values as the resource holds them.
            Dac.Write(index, palette[index].Red, palette[index].Green, palette[index].Blue);
        }
    }

    /// <summary>The current DAC contents as a palette, for rendering the screen.</summary>
    public Palette CurrentPalette()
    {
        // 256 entries of red, green and blue bytes; entry n starts at byte 3n, so entry 2 fills
        // bytes 6 to 8.
        byte[] bytes = new byte[768];
        for (int index = 0; index < 256; index++)
        {
            (byte red, byte green, byte blue) = Dac.Read(index);
            bytes[3 * index] = red;
            bytes[3 * index + 1] = green;
            bytes[3 * index + 2] = blue;
        }
        return Palette.Read(bytes);
    }

    // ---- The pieces --------------------------------------------------------------------------

    public SurfacePainter Painter { get; }
    public GuiFontSet Fonts { get; }
    public DrawContext Draw { get; }
    public GuiSurfaceDrawing Drawing { get; }
    public GuiCursorHandlers CursorHandlers { get; }
    public GuiPointerState Pointer { get; }
    public GuiColors Colors { get; }
    public GuiCursor<GuiBitmap> Cursor { get; }
    public DisplayDirtyRegion<GuiBitmap> Dirty { get; }
    public TextEngine Engine { get; }
    public GuiGlyphSink Glyphs { get; }
    public TextContext TextContext { get; }
    public GuiTextPainter Text { get; }
    public GuiWidgetPainter Widgets { get; }
    public GuiWindowList Windows { get; }
    public GuiKeyTarget KeyTarget { get; }
    public GuiInteraction Interaction { get; }
    public GuiClipState ClipState { get; }
    public GuiWindowClips Clips { get; }
    public GuiErrorState Errors { get; }
    public GuiEboxHighlight Highlight { get; }
    public DisplayExchange<GuiBitmap> Display { get; }

    /// <summary>Wait out the given retraces; when unset, presenting is the whole effect.</summary>
    public System.Action<int>? WaitRetraces { get; set; }

    /// <summary>Run <paramref name="draw"/> with the cursor out of the way, as the fade routines do:
    /// pixels that were never restored behind the pointer would fade toward black before it.</summary>
    public void WithoutCursor(System.Action draw)
    {
        // The cursor is erased before the locks go on, so its saved background is back on screen
        // while draw runs.
        Cursor.Erase();
        // The previous lock values are put back rather than cleared, so a nested call leaves an
        // outer caller's locks in place.
        short eraseLocked = Cursor.EraseLocked;
        short drawLocked = Cursor.DrawLocked;
        Cursor.EraseLocked = 1;
        Cursor.DrawLocked = 1;
        try
        {
            draw();
        }
        finally
        {
            Cursor.EraseLocked = eraseLocked;
            Cursor.DrawLocked = drawLocked;
        }
        // Only reached when draw returns normally; if it throws, the locks are restored but the
        // cursor stays erased.
        Cursor.Draw();
    }

    /// <summary>Wait out the given retraces between fade steps: present the screen as it stands and let
    /// the display clock pace the frames.</summary>
    public void Delay(int retraces)
    {
        // The screen is presented before the wait, so each fade step stays shown for the whole
        // wait; with WaitRetraces unset there is no pause.
        Display.Present();
        WaitRetraces?.Invoke(retraces);
    }

    // ---- Dialogues and the event loop --------------------------------------------------------

    public GuiManagerServices Services { get; }
    /// <summary>The id of the current party member for a whole-party window
    /// (GuiGetSelectedFromManager).</summary>
    public System.Func<int>? SelectedMember { get; set; }
    public GuiManager Manager { get; }
    public GuiDispatcher Dispatcher { get; }
    public InputQueue Input { get; }
    public GuiPoll Poll { get; }
    public HighlightBlink Blink { get; }
    public GuiIdle Idle { get; }
    public CursorSelector<GuiBitmap> CursorImages { get; }
    public DarkSun.Core.Frontend.IGuiControlPainter ControlPainter { get; }

    /// <summary>Turns the predecessor's window templates into live GUI windows (GuiOpenWindow).</summary>
    public WindowOpener<GuiBitmap> Opener { get; }
    public Inventory.GuiInventoryKit Inventory { get; }
    public DarkSun.Core.World.PartyScreens.ScreenOpenServices Screens { get; }
    public IGuiMessageSource MessageSource { get; }

    /// <summary>Opens a window from a predecessor template at the given position, wiring the shown
    /// buttons' redraw (ButtonRedrawStateChange) to this instance. The window's messages, and the
    /// destructive actions after them, are the caller's to wire through Opener.Presenter.</summary>
    public GuiOpenWindow? OpenWindow(int template, int x, int y,
        System.Func<GuiMessage, int>? callback = null)
    {
        GuiOpenWindow? window = Opener.Open(template, x, y, callback);
        if (window is not null)
        {
            // The flags are tested at each state change, not when the window opens; RedrawStates
            // is 24 (0x18), so either of those two bits turns redraws on.
            window.Controls.StateChanged = (id, _) =>
            {
                if ((window.Flags & RedrawStates) != 0)
                {
                    Manager.DrawButton(window.Controls, id, 2);
                }
            };
        }
        return window;
    }

    /// <summary>Repaint a window's own button right away so its state change shows while the dialog
    /// waits, as a press-and-move pair must (RedrawGuiButtonDuringDialog).</summary>
    public void RedrawShownButton(GuiOpenWindow window, int control)
    {
        if ((window.Flags & RedrawStates) != 0)
        {
            GuiControlRecord? button = window.Controls.Button(control);
            if (button is not null)
            {
                GuiDrawServices drawing = Services.Draw;
                // The caller's clip and origin are saved and put back afterwards; in between, the
                // button draws relative to the window's corner and within its clip.
                SavedDrawContext saved = new();
                drawing.Context.Save(saved);
                drawing.Context.LoadClip(window.Clip);
                drawing.Context.SetOrigin(window.X, window.Y);
                // The interaction target is passed only when it is a control record, and null
                // otherwise.
                window.Controls.DrawButton(button, 2, Interaction.Target as GuiControlRecord,
                    drawing);
                drawing.Context.Restore(saved);
            }
        }
    }

    /// <summary>Install one of the interface's text modes, keeping the font store's fonts live: the
    /// mode is applied to the text context and its font is adopted back into the store
    /// (UseSmallFont and its siblings).</summary>
    public void SetInputMode(int mode)
    {
        // The mode is applied over the store's text font, and the font the mode leaves behind is
        // adopted into the store. The context is then pointed back at the store's text font.
        TextContext.Font = Fonts.Text;
        InterfaceModes.Apply(mode, Colors, TextContext);
        Fonts.Adopt(TextContext.Font);
        TextContext.Font = Fonts.Text;
    }

    // ---- The event loop and the screen -------------------------------------------------------

    /// <summary>One pass of the dispatch loop: poll one message, dispatch it to the open windows and
    /// present (WaitForUserInputState).</summary>
    public int Step()
    {
        GuiMessage message = default;
        // A fresh default message goes in, so a poll that fills nothing dispatches the default
        // message.
        Poll.Poll(null, out message);
        return Dispatcher.DispatchAndPresent(message, Display);
    }

    /// <summary>Run the dialog loop in the given mode over the polled messages, with the given pointer
    /// source (GuiGetWindowMessage).</summary>
    public int Run(int mode, System.Func<(int X, int Y)>? pointer) =>
        new GuiRun(Services, Dispatcher, MessageSource, pointer).Run(mode);

    /// <summary>The current screen as 0xRRGGBB pixels (320 x 200), for a host to display.</summary>
    public uint[] RenderArgb() => Screen.ToArgb(CurrentPalette());

    /// <summary>The polled translation of the input, for loops that drive their own state.</summary>
    public GuiMessage Next() => MessageSource.Next();

    /// <summary>
    /// This polls like Step but neither dispatches nor presents; the caller handles the message.
    /// </summary>
    private sealed class PolledMessages : IGuiMessageSource
    {
        private readonly GuiStack _stack;
        public PolledMessages(GuiStack stack) => _stack = stack;
        public GuiMessage Next()
        {
            GuiMessage message = default;
            _stack.Poll.Poll(null, out message);
            return message;
        }
    }

    /// <summary>GuiInitializeControl/DrawControl by the window's templates (DarkSunGuiWindowManager.c)
    /// — behind the registry boundary, so the slider bar and arrow glyphs draw.</summary>
    private sealed class ControlWidgets : DarkSun.Core.Frontend.IGuiControlPainter
    {
        private readonly GuiStack _stack;
        public ControlWidgets(GuiStack stack) => _stack = stack;

        /// <summary>
        /// Both return false for a control whose callback is not an open window.
        /// </summary>
        public bool Initialize(GuiControlRecord control) =>
            control.Callback is GuiOpenWindow window
            && window.Controls.InitializeBitmaps(control, _stack.Resources, _stack.Errors) != 0;

        public bool Draw(GuiControlRecord control, int mode) =>
            control.Callback is GuiOpenWindow window
            && window.Controls.DrawFrame(control, mode, _stack.Colors, _stack.Widgets, _stack.Text) != 0;
    }

    private sealed class PaletteRegisters : IFadePalette
    {
        private readonly (byte Red, byte Green, byte Blue)[] _colors = new (byte, byte, byte)[256];
        /// <summary>
        /// Indexes wrap at 256, so index 256 reads and writes entry 0.
        /// </summary>
        public (byte Red, byte Green, byte Blue) Read(int index) => _colors[index & 0xFF];
        public void Write(int index, byte red, byte green, byte blue) =>
            _colors[index & 0xFF] = ((byte)(red & 0x3F), (byte)(green & 0x3F), (byte)(blue & 0x3F));
        public void WaitRetrace()
        {
        }
    }
}
