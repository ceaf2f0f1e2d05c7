using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace DarkSun.Host.Sdl;

/// <summary>Everything a report needs from the running game.  Folders and lists are fixed when the
/// window opens; the bit that the game learns as it goes — which save is current — is refreshed by
/// NoteSave, and a report takes one copy of the record at the moment F12 lands, so later updates
/// never reach a report half-way through.</summary>
internal sealed record ReportContext(string? ReportsFolder, string? LogFile, string? SettingsFile, string? SavesFolder, string? CurrentSave, IReadOnlyList<string>? Arguments);

/// <summary>Ctrl+F12 while the game has keys: bundle the log, settings and current save into a zip that
/// can be attached to an issue.  Nothing is sent anywhere.</summary>
internal static class ProblemReport
{
    internal const int ScancodeF12 = 69;
    /// <summary>
    /// Either Control key counts: the test below only needs one of these bits set.
    /// </summary>
    private const ushort ModCtrl = SdlNative.KMOD_LEFTCTRL | SdlNative.KMOD_RIGHTCTRL;

    /// <summary>A log beyond this is tailed — the end is where the trouble is.</summary>
    internal const int LogTailBytes = 512 * 1024;

    /// <summary>Null until the window has opened, and again once it has shut: a key waiting in
    /// SDL's queue then has nothing to report against, and is spent rather than saved for the next
    /// game.</summary>
    internal static ReportContext? Context { get; set; }

    /// <summary>Tell the report which save the game is on, for the slot the engine is loading or
    /// writing.  The save files are kept in one folder, so a report that did not know which one the
    /// player had in mind would send the wrong game's world.</summary>
    internal static void NoteSave(string path)
    {
        // Read Context once. The with-expression builds a new record, so a report already holding
        // the old one keeps the save it started with. While Context is null the note is dropped.
        var context = Context;
        if (context != null) Context = context with { CurrentSave = path };
    }

    /// <summary>No message box, for the tests that exercise the path without a display.</summary>
    internal static bool Quiet { get; set; }

    /// <summary>The running build's version and commit, as the title bar shows them: a report is
    /// looked up against the release it came from.</summary>
    internal static string Version
    {
        get
        {
            var assembly = typeof(ProblemReport).Assembly;
            var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                          ?? assembly.GetName().Version?.ToString(3) ?? "0";
            // Builds can append "+metadata" to the informational version; only the part before it
            // is kept, so "1.4.0+abc" gives "1.4.0".
            var plus = version.IndexOf('+', StringComparison.Ordinal);
            return plus < 0 ? version : version[..plus];
        }
    }

    internal static string Commit =>
        typeof(ProblemReport).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "Commit")?.Value is { Length: > 0 } commit ? commit : "unknown";

    internal static string Title => $"Dark Sun Shattered Lands Enhanced {Version} (commit {Commit})";

    internal static string SystemText =>
        $"{RuntimeInformation.OSDescription}, {RuntimeInformation.OSArchitecture}; {RuntimeInformation.FrameworkDescription}";

    /// <summary>A line about the game data — which folder it was found in — that the shell learns
    /// and the report quotes; unknown until the game has been found, and again if it could not be.</summary>
    internal static string? GameText { get; set; }

    /// <summary>
    /// Repeat must be zero, so holding the keys down makes one report and not one per auto-repeat.
    /// </summary>
    internal static bool IsReportKey(in SdlNative.SdlEvent e) => e.Type == SdlNative.EventKeyDown
        && e.Keyboard.Repeat == 0
        && e.Keyboard.Scancode == ScancodeF12
        && (e.Keyboard.Mod & ModCtrl) != 0;

    /// <summary>Write the report, name it in the message box, and say nothing again until the next
    /// report — however often the key is held down.</summary>
    internal static bool Take(in SdlNative.SdlEvent e)
    {
        if (!IsReportKey(e)) return false;
        Make();
        return true;
    }

    internal static void Make()
    {
        // Take one copy, so a NoteSave during the write cannot change the report half-way through.
        // When it is null the key is used up with no report.
        var context = Context;
        if (context == null) return;
        string message;
        try
        {
            var path = Create(context, DateTime.Now);
            message = $"Problem report written to:{Environment.NewLine}{path}{Environment.NewLine}{Environment.NewLine}Attach it to a new issue (docs/REPORTING.md). Nothing was sent.";
            Console.WriteLine("Problem report written: " + path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            message = "The problem report could not be written: " + e.Message;
            Console.Error.WriteLine(message);
        }

        if (!Quiet) SdlNative.SDL_ShowSimpleMessageBox(SdlNative.MessageBoxInformation,
            "Dark Sun: problem report", message, IntPtr.Zero);
    }

    /// <summary>Write the report and return its path.  <paramref name="now"/> names it, so the zip
    /// sorts in the order the reports were made.</summary>
    internal static string Create(ReportContext context, DateTime now)
    {
        Directory.CreateDirectory(context.ReportsFolder!);
        var stamp = now;
        var path = Path.Combine(context.ReportsFolder!, $"DarkSun-report-{stamp:yyyyMMdd-HHmmss}.zip");
        // A second report in the same second gets "-2", then "-3" and so on. An existing report is
        // never overwritten.
        for (var n = 2; File.Exists(path); n++) path = Path.Combine(context.ReportsFolder!, $"DarkSun-report-{stamp:yyyyMMdd-HHmmss}-{n}.zip");
        var save = CurrentSaveFile(context);
        var entries = new List<(string Name, byte[] Bytes)>();
        var notes = new StringBuilder();
        notes.AppendLine(Title);
        notes.AppendLine($"Written: {stamp:s}");
        notes.AppendLine($"System: {SystemText}");
        notes.AppendLine(GameText ?? "Game: unknown");
        notes.AppendLine($"Command line: {(context.Arguments!.Count == 0 ? "(none)" : string.Join(' ', context.Arguments))}");
        if (ReadShared(context.LogFile, LogTailBytes) is { } log)
        {
            entries.Add(("playtest.log", log));
            notes.AppendLine($"playtest.log: the last {log.Length} bytes of the log");
        }
        else notes.AppendLine("playtest.log: none");
        if (ReadShared(context.SettingsFile, 1 << 20) is { } settings)
        {
            entries.Add(("settings.json", settings));
            notes.AppendLine("settings.json: the settings file");
        }
        else notes.AppendLine("settings.json: none (the defaults)");
        if (save != null && ReadShared(save, 16 << 20) is { } saveBytes)
        {
            entries.Add(("save/" + Path.GetFileName(save), saveBytes));
            notes.AppendLine($"save/{Path.GetFileName(save)}: the current saved game");
        }
        else notes.AppendLine("save: none");
        // report.txt goes in last because it describes the other entries, but it is placed first
        // in the zip.
        entries.Insert(0, ("report.txt", Encoding.UTF8.GetBytes(notes.ToString())));
        // Build the zip beside its destination and only then give it its name: a player who lifts
        // the zip off while F12's message box still has the program blocked is taken one whole file,
        // never half of one.
        var part = path + ".part";
        // The using block must end before the move: disposing the archive writes its central
        // directory and releases the handle File.Move needs.
        using (var stream = new FileStream(part, FileMode.Create, FileAccess.Write))
        {
            using var zip = new ZipArchive(stream, ZipArchiveMode.Create);
            foreach (var (name, bytes) in entries)
            {
                var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
                // Every entry carries the report's time, not the source file's.
                entry.LastWriteTime = stamp;
                using var body = entry.Open();
                body.Write(bytes);
            }
        }
        File.Move(part, path);
        return path;
    }

    /// <summary>The save to report: the one the player just wrote or loaded when it has a file, else
    /// the most recently written save under the game folder — the same answer a player would give
    /// when asked which game they were playing.</summary>
    internal static string? CurrentSaveFile(ReportContext context)
    {
        var candidates = new List<FileInfo>();
        // The current save counts only while it still exists and has the .SAV ending.
        if (context.CurrentSave is { Length: > 0 } current && File.Exists(current) && current.EndsWith(".SAV", StringComparison.OrdinalIgnoreCase))
            return new FileInfo(current).FullName;
        if (Directory.Exists(context.SavesFolder))
            candidates.AddRange(new DirectoryInfo(context.SavesFolder!).EnumerateFiles("*.SAV"));
        // The newest write wins, and full names break ties, so the same files always give the same
        // answer. The folder is searched only when there is no current save to report.
        return candidates.OrderByDescending(f => f.LastWriteTimeUtc).ThenBy(f => f.FullName, StringComparer.Ordinal).FirstOrDefault()?.FullName;
    }

    private static byte[]? ReadShared(string? path, int limit)
    {
        // A missing or unnamed file gives null, and the notes then say "none".
        if (path == null || !File.Exists(path)) return null;
        // Share the log rather than sit on it exclusively: the game appends while it runs, and a
        // report made mid-game must not fail just because the log is still open.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // Every file is read from its end. Past the limit only the tail goes in: a 600 KB log
        // gives its last 512 KB.
        var length = (int)Math.Min(stream.Length, limit);
        stream.Seek(-length, SeekOrigin.End);
        var bytes = new byte[length];
        stream.ReadExactly(bytes);
        return bytes;
    }
}
