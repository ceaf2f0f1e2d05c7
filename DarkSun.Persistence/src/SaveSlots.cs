using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DarkSun.Content.Gff;

namespace DarkSun.Persistence;

/// <summary>
/// The save folder: the game's saves, one GFF per slot, named `SAVEnn.SAV`. Everything here
/// is about the files; what the archive <em>means</em> is DarkSun.Persistence.SaveGame's.
/// </summary>
public sealed partial class SaveSlots
{
    /// <param name="folder">The folder the slot names resolve against.</param>
    /// <exception cref="ArgumentNullException"><paramref name="folder"/> is null.</exception>
    public SaveSlots(string folder) => Folder = folder
        ?? throw new ArgumentNullException(nameof(folder));

    /// <summary>The folder the slot names resolve against.</summary>
    public string Folder { get; }

    /// <summary>The slot file name for a slot number, `SAVE` and two digits.</summary>
    public static string SlotFile(int number) => $"SAVE{number:D2}.SAV";

    /// <summary>The file a game path designates: its last component, under <see cref="Folder"/>.</summary>
    public string Resolve(string dosPath)
    {
        ArgumentNullException.ThrowIfNull(dosPath);
        // Only the last component is kept, after a backslash, slash or drive colon, so
        // "C:\GAME\SAVE03.SAV" gives "SAVE03.SAV". With no separator, -1 + 1 = 0 keeps the whole
        // string. A trailing separator leaves an empty name, which resolves to the folder itself.
        string name = dosPath.Substring(dosPath.LastIndexOfAny(new[] { '\\', '/', ':' }) + 1);
        return Path.Combine(Folder, name);
    }

    /// <summary>The files in the folder whose names are slot names — `SAVE??.SAV` — in name order.</summary>
    public IEnumerable<string> Find()
        => Directory.Exists(Folder)
            ? Directory.EnumerateFiles(Folder).Select(Path.GetFileName).OfType<string>()
                       .Where(n => SlotName().IsMatch(n)).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList()
            : Array.Empty<string>();

    /// <summary>
    /// Any two characters between SAVE and .SAV match, not only digits, in either case.
    /// </summary>
    [GeneratedRegex(@"^SAVE..\.SAV$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SlotName();

    /// <summary>
    /// The save's caption, without opening it for play — only the caption chunk is read;
    /// null where the file is missing, the caption chunk is absent, or the file cannot be read.
    /// </summary>
    public byte[]? ReadCaption(string path)
    {
        try
        {
            // A null path throws ArgumentNullException, which is an ArgumentException, so it
            // yields null too.
            var file = Resolve(path);
            // The whole file is parsed, but only the caption chunk is taken. A file removed after
            // the Exists check fails with an IOException and gives null.
            return File.Exists(file)
                ? GffArchive.Parse(File.ReadAllBytes(file)).ReadChunk(CaptionType, SaveGame.CaptionId)
                : null;
        }
        catch (Exception bump) when (bump is IOException or InvalidDataException or ArgumentException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The archive at the file the name designates, parsed — null where the file does not
    /// exist or cannot be read or parsed.
    /// </summary>
    public SaveGame? Read(string path)
    {
        try
        {
            var file = Resolve(path);
            return File.Exists(file) ? SaveGame.Read(GffArchive.Parse(File.ReadAllBytes(file))) : null;
        }
        catch (Exception bump) when (bump is IOException or InvalidDataException or ArgumentException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the archive to the file the name designates, replacing what was there — a
    /// temporary file beside it first and a move, so a half-written save is never exposed.
    /// False where the folder cannot be created or the file not written.
    /// </summary>
    public bool Write(string path, byte[] archive)
    {
        ArgumentNullException.ThrowIfNull(archive);
        // A null path fails inside the try and returns false. A null archive has already thrown
        // above.
        try
        {
            // Does nothing when the folder already exists.
            Directory.CreateDirectory(Folder);
            // The temporary file sits beside the target, so the target is replaced only once the
            // whole archive is on disk.
            string file = Resolve(path), temp = file + ".tmp";
            File.WriteAllBytes(temp, archive);
            File.Move(temp, file, overwrite: true);
            return true;
        }
        catch (Exception bump) when (bump is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>The caption's text — ISO-8859-1, up to the first terminator.</summary>
    public static string CaptionText(byte[] caption)
        => Encoding.Latin1.GetString(caption).Split('\0')[0];

    /// <summary>The container identifier the caption lives under.</summary>
    private static readonly GffTag CaptionType = GffTag.Parse("STXT");
}
