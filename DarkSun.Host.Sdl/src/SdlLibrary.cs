using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DarkSun.Host.Sdl;

/// <summary>
/// Resolves the linker symbol name <c>SDL3</c> to the ABI-2 loader name. The
/// unversioned <c>libSDL3.so</c> development symlink is not installed by
/// ordinary runtime packages; the ABI-2 core library is. The host probes the
/// core library beside the executable before asking the platform search paths
/// to resolve the same dependency.
/// </summary>
internal static class SdlLibrary
{
    /// <summary>
    /// The versioned runtime name comes first because the bare name is often absent.
    /// </summary>
    private static readonly string[] LinuxNames = { "libSDL3.so.0", "libSDL3.so" };

    /// <summary>
    /// Runs when the assembly loads, before any SDL import resolves. A second resolver for the same
    /// assembly throws.
    /// </summary>
    [ModuleInitializer]
    internal static void Register() =>
        NativeLibrary.SetDllImportResolver(typeof(SdlLibrary).Assembly, Resolve);

    private static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? path)
    {
        // Zero defers to the default probing, leaving other libraries and other platforms
        // untouched.
        if (name != "SDL3" || !OperatingSystem.IsLinux())
        {
            return IntPtr.Zero;
        }

        foreach (string candidate in LinuxNames)
        {
            // Each name tries beside the executable, then the search paths, before the next name.
            // A system libSDL3.so.0 therefore wins over a bundled libSDL3.so.
            string adjacent = Path.Combine(AppContext.BaseDirectory, candidate);
            if (NativeLibrary.TryLoad(adjacent, out IntPtr library) ||
                NativeLibrary.TryLoad(candidate, assembly, path, out library))
            {
                return library;
            }
        }
        return IntPtr.Zero;
    }
}
