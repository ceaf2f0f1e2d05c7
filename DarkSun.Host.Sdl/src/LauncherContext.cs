using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace DarkSun.Host.Sdl;

/// <summary>
/// What the launcher's chromes are about — the version strings and notes its
/// frame is dressed with, read from the program's own folder at start-up.
/// </summary>
/// <remarks>
/// Everything here degrades one file at a time, because a launcher that opens
/// is worth far more than one that cannot name its version: a missing file
/// simply leaves its value <see langword="null"/>.
/// </remarks>
internal sealed class LauncherContext
{
    /// <summary>The release-notes file read from the program's own folder.</summary>
    public const string ReleaseNotesFile = "RELEASE_NOTES.md";

    /// <summary>The problem-reporting file read from the program's own folder.</summary>
    public const string ProblemsFile = "docs/REPORTING.md";

    /// <summary>The launcher build's own version — <see cref="ProblemReport.Version"/> by default.</summary>
    public string Version { get; init; } = ProblemReport.Version;

    /// <summary>
    /// The release notes verbatim, or <see langword="null"/> when no
    /// <see cref="ReleaseNotesFile"/> was read at start-up.
    /// </summary>
    public string? ReleaseNotes { get; init; }

    /// <summary>Where the notes were read from, for the overlay's caption — or <see langword="null"/>.</summary>
    public string? ReleaseNotesPath { get; init; }

    /// <summary>
    /// Where the problem-reporting file was found, for the overlay's
    /// caption — or <see langword="null"/> when it was absent.
    /// </summary>
    /// <remarks>
    /// Independent of
    /// <see cref="ReleaseNotes"/>: one file may be present with the other stripped
    /// out of a bare download.
    /// </remarks>
    public string? ProblemsPath { get; init; }

    /// <summary>
    /// The community links to offer — each a short caption and its URL, in the
    /// order the launcher lists them. Empty by default.
    /// </summary>
    public IReadOnlyList<(string Caption, string Url)> CommunityLinks { get; init; } =
        Array.Empty<(string, string)>();

    /// <summary>
    /// Hands a URL or folder path to the system, returning whether it was handed
    /// off. The default refuses every target.
    /// </summary>
    /// <remarks>
    /// The program-folder implementation only *starts* the opener and never
    /// waits for it: macOS' <c>open</c> stays alive until the browser quits.
    /// </remarks>
    public Func<string, bool> Open { get; init; } = _ => false;

    /// <summary>
    /// A context for the launcher's own tests — every piece of read-only
    /// framing, and no way to act on a target.
    /// </summary>
    public static LauncherContext None { get; } = new();

    /// <summary>
    /// The context the SDL host launcher uses: the build's own version and notes
    /// framed as the program folder's files, and the system opener for the
    /// release-notes link and the show-files control.
    /// </summary>
    public static LauncherContext FromProgramFolder()
    {
        // AppContext.BaseDirectory is the folder holding the application's assemblies, not the
        // working directory, so launching from elsewhere finds the same files.
        var folder = AppContext.BaseDirectory;
        var notes = Path.Combine(folder, ReleaseNotesFile);
        // The forward slash in ProblemsFile is accepted as a separator on Windows as well.
        var problems = Path.Combine(folder, ProblemsFile);

        // Each file is checked on its own. ReleaseNotesPath can be set while ReleaseNotes is null,
        // when the notes exist but cannot be read.
        return new LauncherContext
        {
            Version = ProblemReport.Version,
            ReleaseNotes = File.Exists(notes) ? ReadOrNull(notes) : null,
            ReleaseNotesPath = File.Exists(notes) ? notes : null,
            ProblemsPath = File.Exists(problems) ? problems : null,
            Open = OpenWithSystem,
        };
    }

    private static string? ReadOrNull(string path)
    {
        // Only I/O and access errors become null; anything else still propagates.
        try { return File.ReadAllText(path); }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Starts the platform's own opener: <c>open</c> on macOS, <c>xdg-open</c>
    /// elsewhere, and the shell's verb handling on Windows — so a URL reaches
    /// the default browser and a folder the file manager.
    /// </summary>
    /// <remarks>
    /// Start and go: <see cref="Process.Dispose"/> releases the handle to the
    /// child rather than waiting for it.
    /// </remarks>
    /// <returns>
    /// <see langword="false"/> when the opener could not be started.
    /// </returns>
    private static bool OpenWithSystem(string target)
    {
        try
        {
            // On Windows the shell resolves the target through its file associations. Elsewhere
            // the target reaches the opener as a single argument via ArgumentList, so spaces in a
            // path are not split and no shell parses it.
            var info = OperatingSystem.IsWindows()
                ? new ProcessStartInfo(target) { UseShellExecute = true }
                : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open")
                {
                    UseShellExecute = false,
                    ArgumentList = { target },
                };
            // Dispose releases the handle without waiting for or ending the child. Process.Start
            // can return null when no new process was started, and that reports false.
            using var process = Process.Start(info);
            return process != null;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or IOException)
        {
            // A missing opener, such as no xdg-open installed, surfaces as Win32Exception; other
            // exception types propagate.
            return false;
        }
    }
}
