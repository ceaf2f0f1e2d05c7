using System.Security.Cryptography;

namespace DarkSun.Host.Sdl;

/// <summary>
/// The DOS data files the host needs in a game folder.
/// </summary>
internal static class GameFolder
{
    public static readonly string[] RequiredFiles = ["DSUN.EXE", "GPLDATA.GFF", "RESOURCE.GFF", "SEGOBJEX.GFF"];

    // The last hash, kept while the file stays unchanged.
    private static (string Path, DateTime Modified, long Length, string Sha256)? s_hashed;

    /// <summary>The files that are expected and not there.</summary>
    public static IReadOnlyList<string> Missing(string folder)
    {
        // With no usable folder every required file counts as missing.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return RequiredFiles;
        var missing = new System.Collections.Generic.List<string>();
        missing.AddRange(RequiredFiles.Where(requiredFile => !File.Exists(Path.Combine(folder, requiredFile))));
        return missing;
    }

    /// <summary>Whether the folder holds a whole game.</summary>
    public static bool IsValid(string folder) => Missing(folder).Count == 0;

    /// <summary>What is wrong with a folder, to say before it is used.</summary>
    public static string Describe(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return "No game folder chosen.";
        if (!Directory.Exists(folder)) return "That folder does not exist.";
        var missing = Missing(folder);
        if (missing.Count > 0)
            return "Not a Dark Sun folder, missing " + string.Join(", ", missing) + ".";
        // An empty string means the folder can be used.
        return "";
    }

    /// <summary>SHA-256 of the game's DSUN.EXE, or null where it cannot be read.</summary>
    public static string? ExecutableSha256(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return null;
        string path = Path.GetFullPath(Path.Combine(folder, "DSUN.EXE"));
        // Read errors and denied access give null; other exceptions pass through.
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return null;
            // A single remembered entry, matched on full path, write time and length; hashing
            // another file replaces it.
            if (s_hashed is var (rememberedPath, modified, length, remembered)
                && rememberedPath == path && modified == info.LastWriteTimeUtc && length == info.Length)
                return remembered;
            // ReadWrite sharing lets the hash be taken while another process has the file open for
            // writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Lowercase hex, to compare equal with SupportedExecutableSha256.
            var digest = Convert.ToHexStringLower(SHA256.HashData(stream));
            s_hashed = (path, info.LastWriteTimeUtc, info.Length, digest);
            return digest;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>The build the data tables are read from.</summary>
    public const string SupportedExecutableSha256 = "7bbd84f105b1ebe538a4abdfccdb2bacbf5b4fa763b45fa3a84499780f1d8c96";
    public static bool ExecutableSupported(string? folder) => ExecutableSha256(folder) == SupportedExecutableSha256;

    /// <summary>One line saying which executable the folder plays from and whether it is the supported build.</summary>
    public static string ExecutableLine(string? folder)
    {
        string path = string.IsNullOrWhiteSpace(folder) ? null! : Path.Combine(folder, "DSUN.EXE");
        string hash;
        // Any missing or unreadable file gives the same line.
        if (path is null || !File.Exists(path) || (hash = ExecutableSha256(folder)!) is null)
            return "Game: no readable DSUN.EXE";
        string relation = hash == SupportedExecutableSha256 ? "the supported build" : "NOT the build this program reads";
        return $"Game: DSUN.EXE {new FileInfo(path).Length} bytes, SHA-256 {hash} ({relation})";
    }

    /// <summary>The warning the title screen gives when the executable is another build.</summary>
    public const string UnsupportedWarning =
        "The DSUN.EXE in your game folder is not the version this program\n"
        + "was made for (version 1.10 of the DOS release, as sold by GOG).\n\n"
        + "The program reads the game's rules and tables out of that file, so\n"
        + "with another version character creation, the world and other parts\n"
        + "will not work properly.\n\n"
        + "The game starts anyway. If you report a problem, please say where\n"
        + "your copy of the game comes from.";
}
