/*
 * Declares the SDL3 native functions, constants and event structures the host uses, so managed
 * code calls SDL through one class. Functions bind to the library by name through source-generated
 * imports, and the struct layouts follow SDL's headers field for field, because SDL writes events
 * and rectangles straight into their memory. A few helpers wrap raw results into managed values:
 * Error turns SDL's message pointer into a string, RefreshRateOf reads a display mode in place,
 * and VsyncOf reports the renderer's vsync setting.
 */
using System.Runtime.InteropServices;

namespace DarkSun.Host.Sdl;

/// <summary>
/// The SDL3 entries this host touches, declared once for their layout to
/// match the headers: window, renderer, texture, input and clock.
/// </summary>
internal static partial class SdlNative
{
    internal const string LibraryName = "SDL3";

    /// <summary>
    /// SDL3 functions return a one-byte C bool, so each bool return is marshalled as I1. The
    /// default four-byte form would read bytes SDL never set.
    /// </summary>
    [LibraryImport(LibraryName)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static partial bool SDL_Init(uint flags);

    [LibraryImport(LibraryName)]
    internal static partial void SDL_Quit();

    [LibraryImport(LibraryName)]
    internal static partial IntPtr SDL_GetError();

    [LibraryImport(LibraryName)]
    internal static partial IntPtr SDL_CreateWindow([MarshalAs(UnmanagedType.LPUTF8Str)] string title,
        int width, int height, ulong flags);

    [LibraryImport(LibraryName)]
    internal static partial void SDL_DestroyWindow(IntPtr window);

    [LibraryImport(LibraryName)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static partial bool SDL_ShowWindow(IntPtr window);

    [LibraryImport(LibraryName)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static partial bool SDL_ShowSimpleMessageBox(uint flags,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string title,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string message, IntPtr window);

    [LibraryImport(LibraryName)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static partial bool SDL_ShowCursor();

    [LibraryImport(LibraryName)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static partial bool SDL_HideCursor();

    [LibraryImport(LibraryName)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static partial bool SDL_SetWindowTitle(IntPtr window,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string title);

    /// <summary>
    /// The driver name is a raw pointer rather than a string, so a null pointer can be passed to
    /// let SDL choose the driver.
    /// </summary>
    [LibraryImport(LibraryName)]
    internal static partial IntPtr SDL_CreateRenderer(IntPtr window, IntPtr name);

    [LibraryImport(LibraryName)]
    internal static partial void SDL_DestroyRenderer(IntPtr renderer);

    [LibraryImport(LibraryName)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static partial bool SDL_SetRenderVSync(IntPtr renderer, int vsync);

    [LibraryImport(LibraryName)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static partial bool SDL_GetRenderVSync(IntPtr renderer, out int vsync);

    [LibraryImport(LibraryName)]
    internal static partial uint SDL_GetDisplayForWindow(IntPtr window);

    /// <summary>
    /// The result points at a display mode that SDL owns; RefreshRateOf reads it in place and never
    /// frees it.
    /// </summary>
    [LibraryImport(LibraryName)]
    internal static partial IntPtr SDL_GetCurrentDisplayMode(uint display);

    [LibraryImport(LibraryName)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static partial bool SDL_GetDisplayUsableBounds(uint display, out SdlRect bounds);

    [LibraryImport(LibraryName)]
    internal static partial float SDL_GetWindowDisplayScale(IntPtr window);

    /// <summary>
    /// This is the ratio of drawable pixels to window units, for example 2 on a high-density
    /// display when the window asks for WindowHighPixelDensity.
    /// </summary>
    [LibraryImport(LibraryName)]
    internal static partial float SDL_GetWindowPixelDensity(IntPtr window);

    [LibraryImport(LibraryName)]
    internal static partial uint SDL_GetMouseState(out float x, out float y);

    [LibraryImport(LibraryName)]
    internal static partial IntPtr SDL_GetMouseFocus();

    [LibraryImport(LibraryName)]
    internal static partial void SDL_PumpEvents();

    [LibraryImport(LibraryName)]
    internal static partial IntPtr SDL_CreateTexture(IntPtr renderer, uint format,
        int access, int width, int height);

    [LibraryImport(LibraryName)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static partial bool SDL_SetTextureScaleMode(IntPtr texture, int scaleMode);

    [LibraryImport(LibraryName)]
    internal static partial void SDL_DestroyTexture(IntPtr texture);

    /// <summary>
    /// A null rectangle updates the whole texture. Pixels are one ARGB8888 word each, so the pitch
    /// in bytes is the texture width times 4.
    /// </summary>
    [LibraryImport(LibraryName)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static partial bool SDL_UpdateTexture(IntPtr texture, IntPtr rectangle,
        uint[] pixels, int pitch);

    [LibraryImport(LibraryName)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static partial bool SDL_RenderClear(IntPtr renderer);

    [LibraryImport(LibraryName)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static partial bool SDL_RenderTexture(IntPtr renderer, IntPtr texture,
        ref SdlFRect source, ref SdlFRect destination);

    [LibraryImport(LibraryName)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static partial bool SDL_RenderPresent(IntPtr renderer);

    [LibraryImport(LibraryName)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static partial bool SDL_GetCurrentRenderOutputSize(IntPtr renderer,
        out int width, out int height);

    [LibraryImport(LibraryName)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static partial bool SDL_GetWindowSize(IntPtr window,
        out int width, out int height);

    [LibraryImport(LibraryName)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static partial bool SDL_SetWindowSize(IntPtr window, int width, int height);

    [LibraryImport(LibraryName)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static partial bool SDL_SetWindowFullscreen(IntPtr window,
        [MarshalAs(UnmanagedType.I1)] bool fullscreen);

    [LibraryImport(LibraryName)]
    internal static partial void SDL_SetEventFilter(IntPtr filter, IntPtr userdata);

    /// <summary>
    /// The minimum and maximum bound a range of event types, so passing EventKeyDown and EventKeyUp
    /// drops the queued keyboard events.
    /// </summary>
    [LibraryImport(LibraryName)]
    internal static partial void SDL_FlushEvents(uint minimumType, uint maximumType);

    [LibraryImport(LibraryName)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static partial bool SDL_PushEvent(ref SdlEvent @event);

    /// <summary>
    /// SDL allocates the returned text, and the caller has to hand it back through SDL_free once it
    /// has copied the string.
    /// </summary>
    [LibraryImport(LibraryName)]
    internal static partial IntPtr SDL_GetClipboardText();

    [LibraryImport(LibraryName)]
    internal static partial void SDL_free(IntPtr memory);

    [LibraryImport(LibraryName)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static partial bool SDL_PollEvent(out SdlEvent @event);

    [LibraryImport(LibraryName)]
    internal static partial void SDL_Delay(uint milliseconds);

    /// <summary>
    /// The error text belongs to SDL and is only read here, never freed. A null pointer becomes the
    /// fixed fallback message.
    /// </summary>
    internal static string Error() =>
        Marshal.PtrToStringUTF8(SDL_GetError()) ?? "unknown SDL error";

    /// <summary>
    /// These values come from SDL3's headers and must match them exactly, because SDL reads them as
    /// bit flags.
    /// </summary>
    internal const uint InitVideo = 0x20;
    internal const ulong WindowFullscreen = 0x1;
    internal const ulong WindowHidden = 0x8;
    internal const ulong WindowResizable = 0x20;
    internal const ulong WindowHighPixelDensity = 0x2000;

    internal const int TextureAccessStatic = 0;
    internal const uint PixelFormatArgb8888 = 0x16362004; // SDL_PIXELFORMAT_ARGB8888
    internal const int ScaleModeNearest = 0;
    internal const int ScaleModeLinear = 1;

    internal const uint EventQuit = 0x100;
    internal const uint EventKeyDown = 0x300;
    internal const uint EventKeyUp = 0x301;
    internal const uint EventMouseMotion = 0x400;
    internal const uint EventMouseButtonDown = 0x401;
    internal const uint EventMouseButtonUp = 0x402;

    internal const uint MessageBoxError = 0x10;
    internal const uint MessageBoxWarning = 0x20;
    internal const uint MessageBoxInformation = 0x40;

    internal const ushort KMOD_LEFTCTRL = 0x0040;  // SDL_KMOD_LCTRL
    internal const ushort KMOD_RIGHTCTRL = 0x0080; // SDL_KMOD_RCTRL

    [LibraryImport(LibraryName)]
    internal static partial ushort SDL_GetModState();

    /// <summary>
    /// The key a scancode produces under the current layout.
    /// </summary>
    [LibraryImport(LibraryName)]
    internal static partial uint SDL_GetKeyFromScancode(int scancode, ushort modifiers,
        [MarshalAs(UnmanagedType.I1)] bool keyEvent);

    /// <summary>
    /// The refresh rate SDL reports for the window's display, if it knows it.
    /// </summary>
    internal static int? RefreshRateOf(IntPtr window)
    {
        // SDL reports display id 0 when it cannot find the window's display, so that id skips the
        // mode query entirely.
        uint display = SDL_GetDisplayForWindow(window);
        IntPtr mode = display == 0 ? IntPtr.Zero : SDL_GetCurrentDisplayMode(display);
        if (mode == IntPtr.Zero) return null;
        // SDL_DisplayMode: refresh_rate sits at offset 20
        float rate = BitConverter.Int32BitsToSingle(
            Marshal.ReadInt32(mode, 20));
        // SDL uses 0 for an unknown rate. Any other rate is rounded to a whole number, so 59.94
        // becomes 60.
        return rate > 0 ? (int)Math.Round(rate) : null;
    }

    /// <summary>Whether the renderer presents on the monitor's own vertical blank.</summary>
    internal static bool VsyncOf(IntPtr renderer) =>
        SDL_GetRenderVSync(renderer, out int vsync) && vsync != 0;

    /// <summary>
    /// Four ints in header order, filled by SDL_GetDisplayUsableBounds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SdlRect
    {
        internal int X, Y, Width, Height;
    }

    /// <summary>
    /// Every variant overlaps the same 128 bytes, and Type at offset 0 tells which view is valid.
    /// SDL_PollEvent writes a whole event into this struct, so it must be at least as large as
    /// SDL's event union.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 128)]
    internal struct SdlEvent
    {
        [FieldOffset(0)] internal uint Type;
        [FieldOffset(0)] internal SdlKeyboardEvent Keyboard;
        [FieldOffset(0)] internal SdlMouseButtonEvent Button;
        [FieldOffset(0)] internal SdlMouseMotionEvent Motion;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct SdlKeyboardEvent
    {
        internal uint Type;
        /// <summary>
        /// Reserved keeps Timestamp at offset 8, where the header places it.
        /// </summary>
        internal uint Reserved;
        internal ulong Timestamp;
        internal uint WindowId;
        internal uint Which;
        /// <summary>
        /// Scancode follows WindowId and Which, and this order is what puts it at the header's
        /// offset.
        /// </summary>
        internal int Scancode;       // SDL_Scancode — the physical key
        internal uint Key;           // the key this layout makes of it
        internal ushort Mod;
        internal ushort Raw;
        internal byte Down;
        /// <summary>
        /// Repeat is nonzero on events that key auto-repeat generates while a key is held, and zero
        /// on the first press.
        /// </summary>
        internal byte Repeat;

        /// <summary>
        /// The symbol the current layout makes of the key, without modifiers.
        /// </summary>
        internal readonly int Symbol => (int)SDL_GetKeyFromScancode(Scancode, 0, true);
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct SdlMouseButtonEvent
    {
        internal uint Type;
        internal uint Reserved;
        internal ulong Timestamp;
        internal uint WindowId;
        internal uint Which;
        internal byte Button;
        internal byte Down;
        internal byte Clicks;
        /// <summary>
        /// Padding fills the byte so that X lands on a four-byte boundary, as in the header.
        /// </summary>
        internal byte Padding;
        /// <summary>
        /// X and Y are window coordinates as floats, the same as in the motion event.
        /// </summary>
        internal float X;
        internal float Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct SdlMouseMotionEvent
    {
        internal uint Type;
        internal uint Reserved;
        internal ulong Timestamp;
        internal uint WindowId;
        internal uint Which;
        /// <summary>
        /// State is the mask of buttons held during the motion.
        /// </summary>
        internal uint State;
        internal float X;
        internal float Y;
        /// <summary>
        /// XRelative and YRelative are the movement since the previous motion event, not positions.
        /// </summary>
        internal float XRelative;
        internal float YRelative;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct SdlFRect
    {
        /// <summary>
        /// Float rectangle passed by reference as the source and destination of SDL_RenderTexture.
        /// </summary>
        internal float X, Y, Width, Height;
    }

    /// <summary>
    /// Keys with no character are scancodes with bit 30 set, so each of these constants is its
    /// scancode OR 0x40000000.
    /// </summary>
    internal const int SdlKeyHome = unchecked((int)0x4000004Au);
    internal const int SdlKeyUp = unchecked((int)0x40000052u);
    internal const int SdlKeyDown = unchecked((int)0x40000051u);
    internal const int SdlKeyLeft = unchecked((int)0x40000050u);
    internal const int SdlKeyPageUp = unchecked((int)0x4000004Bu);
    internal const int SdlKeyEnd = unchecked((int)0x4000004Du);
    internal const int SdlKeyRight = unchecked((int)0x4000004Fu);
    internal const int SdlKeyPageDown = unchecked((int)0x4000004Eu);
    /// <summary>
    /// Character keys are their code points. N and P are lowercase because Symbol is read without
    /// modifiers.
    /// </summary>
    internal const int SdlKeyReturn = 13;
    internal const int SdlKeyEscape = 27;
    internal const int SdlKeySpace = 32;
    internal const int SdlKeyN = 110;
    internal const int SdlKeyP = 112;
    internal const int SdlKeyF5 = unchecked((int)0x4000003Eu);
    internal const int SdlKeyF9 = unchecked((int)0x40000042u);

    /// <summary>
    /// SDL numbers mouse buttons from 1: left, middle, right.
    /// </summary>
    internal const byte ButtonLeft = 1;
    internal const byte ButtonMiddle = 2;
    internal const byte ButtonRight = 3;
    internal const int MouseYOffset = 32;
    internal const int MouseXOffset = 28;
}
