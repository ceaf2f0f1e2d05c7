using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using DarkSun.Core.Frontend;
using DarkSun.Core.World;
using DarkSun.Content.Gff;

namespace DarkSun.Persistence;

/// <summary>The game's <see cref="ISaveMenuFiles"/>: the save folder, written and read back — the caption is the one the menu gave, and the archives are the save GFFs (<see cref="SaveSlots"/>).</summary>
/// <param name="slots">The folder.</param>
/// <param name="world">What is saved.</param>
/// <param name="banks">The loaded regions; null in headless use.</param>
/// <param name="load">Where a read save archive goes, with the file it was read from.</param>
/// <param name="pathPrefix">What the folder means to the installation the game answers.</param>
/// <param name="charactersSeed">The installation's characters file; null where there is none.</param>
public sealed class SaveMenuDisk(
    SaveSlots slots,
    GameWorld world,
    RegionBanks? banks,
    Func<SaveGame, string, bool>? load,
    string pathPrefix = "",
    string? charactersSeed = null) : ISaveMenuFiles
{
    /// <summary>What the folder means to the installation the game answers — empty by default.</summary>
    /// <remarks>
    /// Paths the game passes may carry this prefix, which
    /// <see cref="SaveSlots.Resolve"/> strips to find where the folder keeps each one.
    /// </remarks>
    public string PathPrefix { get; } = pathPrefix;

    /// <summary>What the save menu lists: the slot files the folder holds.</summary>
    public IEnumerable<string> FindSlotFiles() => slots.Find();

    /// <summary>The caption under the highlighted slot — absent, the menu shows none.</summary>
    public byte[]? ReadCaption(string path) => slots.ReadCaption(path);

    /// <summary>The last load's archive as read.</summary>
    private SaveGame? _loaded;

    /// <summary>The preferences chunk's identifier in `CHARSAVE.GFF`.</summary>
    private static readonly GffTag PreferencesTag = GffTag.Parse("PREF");

    /// <summary>The preferences chunk's identifier in the loaded save archive.</summary>
    private static readonly GffTag SaveElementTag = GffTag.Parse("FRPR");

    /// <summary>The preferences chunk's id in either archive.</summary>
    private const int PreferencesId = 100;

    /// <summary>The preferences image to apply — `CHARSAVE.GFF`'s where it holds one, otherwise the last loaded save's; null where neither has one.</summary>
    public byte[]? ReadPreferences()
    {
        // The characters file's own first; its read failures fall through to the loaded save.
        string folder = Path.Combine(slots.Folder, "CHARSAVE.GFF");
        // Without a characters file, go straight to the loaded save.
        if (File.Exists(folder))
        {
            try
            {
                var archive = GffArchive.Parse(File.ReadAllBytes(folder));
                var own = archive.ReadChunk(PreferencesTag, PreferencesId);
                // A file without a PREF 100 chunk also falls through to the loaded save.
                if (own != null) return own;
            }
            catch (Exception bump) when (bump is IOException or InvalidDataException or ArgumentException or UnauthorizedAccessException) { }
        }
        // Null when nothing was loaded or the last read failed. In the save, the preferences sit
        // among the others as FRPR 100.
        var chunk = _loaded?.Others
            .FirstOrDefault(c => c.Type == SaveElementTag && c.Id == PreferencesId);
        return chunk?.Bytes;
    }

    /// <summary>Writes what was played to the named slot file — the caption's bytes, which the captured menus cap where the game does.</summary>
    public bool Write(string path, string caption)
    {
        // Headless use has no banks and never writes. A false from Serialize stops before any file
        // is touched.
        if (world == null || banks == null
            || !banks.Serialize(world, 0, Encoding.Latin1.GetBytes(caption))) return false;
        // The working save, overlaid with the chunks the world's archive saved.
        var archive = banks.Working.WithOthers(world.Regions.Archive.Saved()
            .Select(c => new SaveChunk(new GffTag(c.Tag), c.Id, c.Bytes)));
        // The archive is overlaid in place only while it still matches its source chunk for chunk.
        // Any appended chunk makes it pack.
        return slots.Write(path, archive.ToArchive().ToBytes());
    }

    /// <summary>Reads the named slot file and hands it to the loader; false where it could not be read or loaded.</summary>
    /// <remarks>
    /// The archive is kept as read (<see cref="ReadPreferences"/> takes the save's preferences
    /// from it).
    /// </remarks>
    public bool Read(string path)
    {
        // Set even when the read fails, so a failed read drops the previous save as the
        // preferences source.
        _loaded = slots.Read(path);
        // The loader gets the resolved file under the folder, not the path as passed. It runs only
        // once the archive has parsed.
        return _loaded != null && load != null && load(_loaded, slots.Resolve(path));
    }
}
