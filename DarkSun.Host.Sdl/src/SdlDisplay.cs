using DarkSun.Presentation;
using System;
using System.Runtime.InteropServices;
using static DarkSun.Host.Sdl.SdlNative;

namespace DarkSun.Host.Sdl;

/// <summary>The SDL window and renderer the picture is shown in.</summary>
internal sealed class SdlDisplay : IDisposable
{
    public const int Scale = 3;
    private readonly int _width;
    private readonly int _height;
    private readonly DisplayOptions _options;
    private IntPtr _screen;
    /// <summary>How the window starts: restored from the display options and toggled with Alt+Enter while the game runs.</summary>
    private bool _fullscreen;

    /// <summary>Alt+Enter seen by the event filter: applied on the next <see cref="Show"/>.</summary>
    private volatile bool _toggleFullscreen;

    /// <summary>What the event filter reads: SDL filters from the event-handling thread, where no display instance can be passed through.</summary>
    private static SdlDisplay? s_current;

    /// <summary>
    /// SDL's key modifier bits for the left and right Alt keys; either one counts.
    /// </summary>
    private const ushort ModLeftAlt = 256;
    private const ushort ModRightAlt = 512;

    /// <summary>
    /// The static field keeps the delegate alive while SDL holds its function pointer.
    /// </summary>
    private static readonly EventFilterProc s_filter = Filter;

    /// <summary>
    /// Cdecl matches SDL's callback convention.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate byte EventFilterProc(IntPtr userdata, IntPtr sdlEvent);

    /// <summary>How the whole game presents itself: set where the picture is before the display comes up.</summary>
    public static DisplayOptions Options { get; set; } = DisplayOptions.Default;

    /// <summary>Whether to show the system arrow over the picture instead of hiding it.</summary>
    public static bool SystemCursor { get; set; }

    /// <summary>How many times a second the display takes a frame.</summary>
    public int RefreshRate { get; } = 60;

    public SdlDisplay(int width, int height, bool visible, DisplayOptions? options = null, bool systemCursor = false)
    {
        _width = width; _height = height;
        _options = options ?? Options;
        IsVisible = visible;
        var (windowWidth, windowHeight) = DisplayLayout.OpeningSize(width, height, _options);
        // Only a visible window starts full screen.
        _fullscreen = visible && _options.Fullscreen;
        // Created hidden, then shown once sized and given a renderer.
        Window = SDL_CreateWindow("Dark Sun", windowWidth, windowHeight,
            WindowHidden | WindowResizable | WindowHighPixelDensity | (_fullscreen ? WindowFullscreen : 0UL));
        if (Window == IntPtr.Zero) throw new InvalidOperationException("SDL_CreateWindow: " + Error());
        // Scale the window to the display's scale, within the usable display area.
        FitToDisplayScale(windowWidth, windowHeight);
        Renderer = SDL_CreateRenderer(Window, IntPtr.Zero);
        if (Renderer == IntPtr.Zero) throw new InvalidOperationException("SDL_CreateRenderer: " + Error());
        SDL_SetRenderVSync(Renderer, 1);
        if (visible) SDL_ShowWindow(Window);
        // The game draws its own cursor into the picture, so the system arrow stays hidden unless asked for.
        if (systemCursor || SystemCursor) SDL_ShowCursor();
        else SDL_HideCursor();
        // Vsync is requested above; this reads whether the renderer took it.
        Vsync = VsyncOf(Renderer);
        // Keeps 60 when the display reports no refresh rate.
        RefreshRate = RefreshRateOf(Window) is { } hz ? hz : RefreshRate;
        // The filter reads s_current, so it is set before the filter is installed.
        s_current = this;
        SDL_SetEventFilter(Marshal.GetFunctionPointerForDelegate(s_filter), IntPtr.Zero);
        // Mouse events queued before the filter still carry window coordinates, so they are
        // dropped.
        SDL_FlushEvents(EventMouseMotion, EventMouseButtonUp);
    }

    /// <summary>Enlarges the window by the display's scale relative to its pixel density, limited to the usable display area.</summary>
    private void FitToDisplayScale(int width, int height)
    {
        float windowScale = SDL_GetWindowDisplayScale(Window);
        float pixelDensity = SDL_GetWindowPixelDensity(Window);
        // A non-positive value means SDL could not tell; the window keeps its size.
        if (windowScale <= 0f || pixelDensity <= 0f) return;
        // Points per pixel: how much of the display one pixel occupies once SDL counts the pixels as points.
        double footprint = windowScale / pixelDensity;
        // A window may open as large as its display, less a margin for the compositor's decorations.
        if (SDL_GetDisplayUsableBounds(SDL_GetDisplayForWindow(Window), out var usable) && usable.Width > 0 && usable.Height > 0)
            footprint = Math.Min(footprint, Math.Min(usable.Width * 0.95 / width, usable.Height * 0.9 / height));
        // Only a factor above one resizes the window.
        if (footprint > 1.0 + 1e-3)
            SDL_SetWindowSize(Window, (int)(width * footprint), (int)(height * footprint));
    }

    /// <summary>Whether the renderer has vsync on.</summary>
    public bool Vsync { get; }

    /// <summary>Whether the window is shown.</summary>
    public bool IsVisible { get; }

    public IntPtr Window { get; }

    public IntPtr Renderer { get; }

    /// <summary>The picture's width and height in source pixels: both the screen and the video page are this big.</summary>
    public int PictureWidth => _width;
    public int PictureHeight => _height;

    /// <summary>Whether the window is full screen: Alt+Enter toggles it while the game runs.</summary>
    public bool Fullscreen => _fullscreen;

    /// <summary>Where the picture is drawn in the window right now: the whole window in the default mode, centred and whole-number scaled in the Original mode. Recomputed from the window's current size, so it is right even between resizes.</summary>
    public (int X, int Y, int Width, int Height) Destination
    {
        get
        {
            // Render output size is in pixels, which can differ from window points.
            SDL_GetCurrentRenderOutputSize(Renderer, out var windowWidth, out var windowHeight);
            return DisplayLayout.Destination(windowWidth, windowHeight, _width, _height, _options);
        }
    }

    /// <summary>A point in window coordinates, as the picture pixel it lands on. Where the window's points and the render output's pixels differ, the point is scaled to output pixels first.</summary>
    public (int X, int Y) ToPicture(float windowX, float windowY)
    {
        SDL_GetWindowSize(Window, out var windowWidth, out var windowHeight);
        SDL_GetCurrentRenderOutputSize(Renderer, out var outputWidth, out var outputHeight);
        double px = windowX, py = windowY;
        // With a 1280x800-point window and a 2560x1600-pixel output, the point (100, 50) becomes
        // (200, 100).
        if (windowWidth > 0 && windowHeight > 0 && (outputWidth != windowWidth || outputHeight != windowHeight))
        {
            double x = px * outputWidth / windowWidth;
            py = py * outputHeight / windowHeight;
            px = x;
        }
        // Floor rather than truncation, so points just left of or above the window map to -1, not
        // 0.
        return DisplayLayout.ToSource((int)Math.Floor(px), (int)Math.Floor(py),
            DisplayLayout.Destination(outputWidth, outputHeight, _width, _height, _options), _width, _height);
    }

    /// <summary>The mouse's position in picture pixels, read from the live mouse state rather than from the event stream; false when the window does not have the mouse focus.</summary>
    public bool TryMousePicture(out int x, out int y)
    {
        // Pumping first makes the mouse state current.
        SDL_PumpEvents();
        if (SDL_GetMouseFocus() != Window) { x = y = 0; return false; }
        SDL_GetMouseState(out var mouseX, out var mouseY);
        (x, y) = ToPicture(mouseX, mouseY);
        return true;
    }

    /// <summary>Remembers the window's full-screen request: the event pump applies it when its own thread is back.</summary>
    public void RequestFullscreenToggle() => _toggleFullscreen = true;

    /// <summary>Runs on SDL's event-handling thread for every event as it arrives: mouse motion and button coordinates are converted here into picture pixels. Alt+Enter is taken here too, only to remember the request; the toggle itself waits for <see cref="Show"/>.</summary>
    private static byte Filter(IntPtr userdata, IntPtr sdlEvent)
    {
        // With no display every event passes untouched.
        if (s_current is not { } display) return 1;
        // An SDL event starts with its 32-bit type.
        var type = (uint)Marshal.ReadInt32(sdlEvent);
        if (type == EventKeyDown)
        {
            // Alt+Enter toggles full screen and is kept from the game.
            var key = Marshal.PtrToStructure<SdlKeyboardEvent>(sdlEvent);
            if (key.Symbol == SdlKeyReturn && (key.Mod & (ModLeftAlt | ModRightAlt)) != 0)
            {
                // Repeats are still swallowed, but only the first press toggles.
                if (key.Repeat is 0) display.RequestFullscreenToggle();
                return 0;
            }
            return 1;
        }
        // Covers motion, button down and button up; wheel and other events pass unchanged.
        if (type < EventMouseMotion || type > EventMouseButtonUp) return 1;
        // Motion and button events carry their own position: it is rewritten in picture pixels.
        var (pictureX, pictureY) = display.ToPicture(ReadFloat(sdlEvent, 28), ReadFloat(sdlEvent, 32));
        Marshal.WriteInt32(sdlEvent, 28, BitConverter.SingleToInt32Bits(pictureX));
        Marshal.WriteInt32(sdlEvent, 32, BitConverter.SingleToInt32Bits(pictureY));
        return 1;
    }

    private static float ReadFloat(IntPtr at, int offset) =>
        BitConverter.Int32BitsToSingle(Marshal.ReadInt32(at, offset));

    public void Show(uint[] screen)
    {
        // A pending Alt+Enter is applied here, on the display's own thread.
        if (_toggleFullscreen)
        {
            // The request is cleared before it is applied, so one Alt+Enter toggles once.
            _toggleFullscreen = false;
            // A hidden window ignores the toggle.
            if (IsVisible) { _fullscreen = !_fullscreen; SDL_SetWindowFullscreen(Window, _fullscreen); }
        }
        // The texture is made once, at picture size, on the first Show.
        if (_screen == IntPtr.Zero)
        {
            _screen = SDL_CreateTexture(Renderer, PixelFormatArgb8888, TextureAccessStatic, _width, _height);
            // Nearest-neighbour scaling by default.
            SDL_SetTextureScaleMode(_screen, _options.Linear ? ScaleModeLinear : ScaleModeNearest);
        }
        // One 32-bit ARGB pixel per entry, so a row is width times 4 bytes.
        SDL_UpdateTexture(_screen, IntPtr.Zero, screen, _width * 4);
        // Cleared so the area around a centred picture is blank.
        SDL_RenderClear(Renderer);
        var source = new SdlFRect { X = 0f, Y = 0f, Width = _width, Height = _height };
        // Computed from the current output size each frame, so resizes take effect at once.
        var (dx, dy, dw, dh) = Destination;
        var destination = new SdlFRect { X = dx, Y = dy, Width = dw, Height = dh };
        SDL_RenderTexture(Renderer, _screen, ref source, ref destination);
        SDL_RenderPresent(Renderer);
    }

    public void Dispose()
    {
        // Only the display that installed the filter removes it, so disposing an older one leaves
        // a newer one's filter in place.
        if (ReferenceEquals(s_current, this))
        {
            SDL_SetEventFilter(IntPtr.Zero, IntPtr.Zero);
            s_current = null;
        }
        // Texture, then renderer, then window: each belongs to the one destroyed after it.
        if (_screen != IntPtr.Zero) SDL_DestroyTexture(_screen);
        SDL_DestroyRenderer(Renderer);
        SDL_DestroyWindow(Window);
    }
}
