using System;

using DarkSun.Presentation;
using DarkSun.Presentation.Gui;

namespace DarkSun.Host.Sdl;

// The launcher window: the settings form, drawn and polled by a loop of its own.
static class Launcher
{
    /// <summary>
    /// Returns `Quit` when SDL cannot start; once it has, `SDL_Quit` always runs, after the display
    /// is disposed.
    /// </summary>
    public static LauncherResult Run(HostSettings settings, string path, string initialFolder)
    {
        if (!SdlNative.SDL_Init(SdlNative.InitVideo))
        {
            Console.Error.WriteLine("SDL_Init: " + SdlNative.Error());
            return LauncherResult.Quit;
        }
        try
        {
            // The form is always laid out for 1280x720, whatever `--scale` says, in a
            // resizable window.
            var display = new SdlDisplay(
                width: 1280, height: 720,
                visible: true,
                options: new DisplayOptions(false, 0, false, true, false)
                {
                    OpeningScaleOverride = 1
                });
            try
            {
                var pixels = new uint[1280 * 720];
                // Declared before the local functions so they can capture it; it is assigned
                // before the form can call them.
                LauncherForm form = null;

                // The folder dialog, with the form kept drawn while the dialog is up so the
                // window never sticks.
                string PickFolder(string title)
                    => FolderDialog.Pick(title, () =>
                    {
                        Pump(form);
                        if (form.NeedsDraw) form.Draw(pixels);
                        display.Show(pixels);
                    });

                string PickGame() => PickFolder("Choose the folder Dark Sun: Shattered Lands is installed in");

                string PickMt32Roms() => PickFolder("Choose the folder of your MT-32 ROM files");

                form = new LauncherForm(settings, path, PickGame, ClipboardText, initialFolder,
                    LauncherContext.FromProgramFolder(), PickMt32Roms);
                // The window's own pacing: a pending form draws as soon as the event that
                // caused it has been polled.
                while (!form.Result.HasValue)
                {
                    // A close request goes through `form.Quit` and ends the loop.
                    if (!Pump(form)) { form.Quit(); break; }
                    if (form.NeedsDraw) form.Draw(pixels);
                    display.Show(pixels);
                    // 8 ms between passes caps the loop at about 125 passes a second.
                    SdlNative.SDL_Delay(8);
                }
                // Saved only after the loop and only when the form asks; a failure is printed and
                // the result still returned.
                if (form.SaveRequested && !settings.Save(path, out string reason))
                    Console.Error.WriteLine($"Could not save {path}: {reason}");
                return form.Result.GetValueOrDefault();
            }
            finally { display.Dispose(); }
        }
        finally { SdlNative.SDL_Quit(); }
    }

    // Renders the launcher to a PNG for reviewing the layout without a window.
    public static void Snapshot(HostSettings settings, string path, string initialFolder, string output)
    {
        // Needs no SDL: the folder picker and the clipboard return null, and the MT-32 picker is
        // absent.
        var form = new LauncherForm(settings, path, () => null, () => null, initialFolder,
            LauncherContext.FromProgramFolder(), null);
        var pixels = new uint[1280 * 720];
        form.Draw(pixels);
        PngWriter.WriteArgb(output, 1280, 720, pixels);
    }

    static string ClipboardText()
    {
        nint text = SdlNative.SDL_GetClipboardText();
        if (text == nint.Zero) return null;
        string value = System.Runtime.InteropServices.Marshal.PtrToStringUTF8(text);
        // SDL allocates the text; it is freed once copied into a managed string.
        SdlNative.SDL_free(text);
        return value;
    }

    // SDL's events for the form: only the left button presses, and a key the problem
    // report takes never reaches the form.
    static bool Pump(LauncherForm form)
    {
        while (SdlNative.SDL_PollEvent(out SdlNative.SdlEvent e))
        {
            switch (e.Type)
            {
                case SdlNative.EventQuit:
                    // Events still queued are left unpolled.
                    return false;
                // This case must stay above the plain `KeyDown` case, or the report's keys would
                // reach the form too.
                case SdlNative.EventKeyDown when ProblemReport.Take(in e):
                    break;
                case SdlNative.EventMouseMotion:
                    // SDL gives float coordinates; they are truncated to whole pixels.
                    form.Move((int)e.Motion.X, (int)e.Motion.Y);
                    break;
                case SdlNative.EventMouseButtonDown when e.Button.Button == SdlNative.ButtonLeft:
                    form.Down((int)e.Button.X, (int)e.Button.Y);
                    break;
                case SdlNative.EventMouseButtonUp when e.Button.Button == SdlNative.ButtonLeft:
                    form.Up((int)e.Button.X, (int)e.Button.Y);
                    break;
                case SdlNative.EventKeyDown:
                    form.Key(e.Keyboard.Symbol, e.Keyboard.Mod);
                    break;
            }
        }
        return true;
    }
}
