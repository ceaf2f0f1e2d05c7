namespace DarkSun.Host.Sdl;

/// <summary>
/// SDL's lifetime, guarded once: every host brackets its body with these so
/// the library starts and stops in one place and a failed start ends cleanly
/// (0x20 is SDL's video flag).
/// </summary>
internal static class SdlRuntime
{
    public static int Run(Func<int> body)
    {
        // A failed start returns 1 without running the body or calling SDL_Quit.
        if (!SdlNative.SDL_Init(SdlNative.InitVideo))
        {
            Console.Error.WriteLine("SDL_Init: " + SdlNative.Error());
            return 1;
        }
        try
        {
            return body();
        }
        finally
        {
            // Runs even when the body throws.
            SdlNative.SDL_Quit();
        }
    }
}
