using DarkSun.Content.Gff;

namespace DarkSun.Content;

/// <summary>
/// The game folder's files. The game names them in upper case; a copy on a case-sensitive file
/// system may not, so every name is matched without regard to case.
/// </summary>
public static class GameFiles
{
    /// <summary>The game's executable, which holds its tables.</summary>
    public const string ExecutableName = "DSUN.EXE";

    /// <summary>An archive of the folder; a missing file throws FileNotFoundException, a bad one InvalidDataException.</summary>
    public static GffArchive Open(string folder, string name) =>
        GffArchive.Parse(File.ReadAllBytes(Find(folder, name)
            ?? throw new FileNotFoundException($"The game folder has no {name}.", Path.Combine(folder, name))));

    /// <summary>An archive of the folder, null when the file is missing; read and parse errors propagate.</summary>
    public static GffArchive? TryOpen(string folder, string name) =>
        Find(folder, name) is { } path ? GffArchive.Parse(File.ReadAllBytes(path)) : null;

    public static byte[] ReadExecutable(string folder) =>
        File.ReadAllBytes(Find(folder, ExecutableName)
            ?? throw new FileNotFoundException($"The game folder has no {ExecutableName}.", Path.Combine(folder, ExecutableName)));

    public static byte[]? TryReadExecutable(string folder) =>
        Find(folder, ExecutableName) is { } path ? TryReadFile(path) : null;

    /// <summary>A file by its full path (the name matched without regard to case); null when absent or unreadable.</summary>
    public static byte[]? TryReadFile(string path)
    {
        try
        {
            return Find(Path.GetDirectoryName(Path.GetFullPath(path))!, Path.GetFileName(path)) is { } found
                ? File.ReadAllBytes(found) : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static bool Exists(string folder, string name) => Find(folder, name) is not null;

    /// <summary>The archive of region <paramref name="region"/>: RGN{n}.GFF, the number unpadded.</summary>
    public static string RegionFileName(int region) => $"RGN{region}.GFF";

    /// <summary>The file's path in the folder: the name as given when it exists, else the first
    /// entry whose name differs only in case; null when there is none.</summary>
    private static string? Find(string folder, string name)
    {
        string path = Path.Combine(folder, name);
        if (File.Exists(path))
            return path;
        if (!Directory.Exists(folder))
            return null;
        return Directory.EnumerateFiles(folder)
            .FirstOrDefault(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase));
    }
}
