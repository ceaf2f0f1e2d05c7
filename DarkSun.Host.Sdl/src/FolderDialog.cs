using System.Runtime.InteropServices;

namespace DarkSun.Host.Sdl;

/// <summary>The folder choice, through the shell's folder browser on Windows.</summary>
internal static class FolderDialog
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SHBrowseForFolderW(ref BrowseInfo info);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool SHGetPathFromIDListW(nint list, [Out] char[] path);

    [DllImport("ole32.dll")]
    private static extern void CoTaskMemFree(nint memory);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct BrowseInfo
    {
        public nint Owner;
        public nint Root;
        public nint DisplayName;
        public string Title;
        public uint Flags;
        public nint Callback;
        public nint Parameter;
        public int Image;
    }

    private const uint ReturnOnlyFileSystemDirectories = 1;
    private const uint NewDialogStyle = 0x40;
    private const uint EditBox = 0x10;

    /// <summary>Blocks until a folder is chosen, the window calling back while it waits.</summary>
    /// <remarks>The dialog runs on its own thread, so the caller's window keeps being drawn.
    /// <see langword="null"/> where there is no such dialog to be had.</remarks>
    public static string? Pick(string title, Action idle)
    {
        if (!OperatingSystem.IsWindows()) return null;
        string? chosen = null;
        // The shell's folder browser needs a single-threaded apartment. Background, so a dialog
        // left open does not keep the process alive.
        var worker = new System.Threading.Thread(() => chosen = PickOnThisThread(title)) { IsBackground = true };
        worker.SetApartmentState(System.Threading.ApartmentState.STA);
        worker.Start();
        while (!worker.Join(30)) idle();
        return chosen;
    }

    private static string? PickOnThisThread(string title)
    {
        // 520 UTF-16 characters at 2 bytes each, for the display name the dialog writes.
        nint name = Marshal.AllocHGlobal(520 * 2);
        try
        {
            var info = new BrowseInfo
            {
                DisplayName = name,
                Title = title,
                Flags = ReturnOnlyFileSystemDirectories | NewDialogStyle | EditBox
            };
            nint list = SHBrowseForFolderW(ref info);
            // Zero when the dialog is cancelled.
            if (list == 0) return null;
            // The shell allocates the id list, so it is freed with CoTaskMemFree whether or not a
            // path comes out.
            try
            {
                var buffer = new char[520];
                // The new buffer starts zero-filled, so the trailing nulls are trimmed off the
                // path.
                return SHGetPathFromIDListW(list, buffer) ? new string(buffer).TrimEnd('\0') : null;
            }
            finally { CoTaskMemFree(list); }
        }
        finally { Marshal.FreeHGlobal(name); }
    }
}
