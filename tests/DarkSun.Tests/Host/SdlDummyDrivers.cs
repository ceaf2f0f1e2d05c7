using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DarkSun.Tests.Host;

/// <summary>SDL's dummy video and audio drivers for every test, set before SDL first reads the environment.
/// SDL reads the process environment itself, so they are set natively; a value already set wins.</summary>
internal static partial class SdlDummyDrivers
{
    [LibraryImport("libc", StringMarshalling = StringMarshalling.Utf8)]
    private static partial int setenv(string name, string value, int overwrite);

    [ModuleInitializer]
    internal static void Set()
    {
        if (!OperatingSystem.IsLinux()) return;
        setenv("SDL_VIDEODRIVER", "dummy", 0);
        setenv("SDL_AUDIODRIVER", "dummy", 0);
    }
}
