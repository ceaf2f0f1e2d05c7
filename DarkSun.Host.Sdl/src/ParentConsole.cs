using System;
using System.Runtime.InteropServices;

namespace DarkSun.Host.Sdl;

/// <summary>The console belonging to the shell that launched the program.
/// <para>Attaching connects the program to the console that already exists, so that its diagnostics
/// appear where it was started. Nothing changes when standard output already goes somewhere, or when there
/// is no parent console at all.</para></summary>
internal static class ParentConsole
{
    /// <summary>
    /// Win32 ATTACH_PARENT_PROCESS and STD_OUTPUT_HANDLE.
    /// </summary>
    private const int AttachParentProcess = -1;
    private const int StdOutputHandle = -11;

    public static void Attach()
    {
        if (!OperatingSystem.IsWindows()) return;
        // Zero means no handle and -1 is INVALID_HANDLE_VALUE. Only in those cases is a console
        // attached.
        var handle = GetStdHandle(StdOutputHandle);

        // Output already goes somewhere, so a redirected program keeps its redirection.
        if (handle != IntPtr.Zero && handle != new IntPtr(-1)) return;

        // The result is ignored: without a parent console the call fails and nothing changes.
        AttachConsole(AttachParentProcess);
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GetStdHandle(int handle);
}
