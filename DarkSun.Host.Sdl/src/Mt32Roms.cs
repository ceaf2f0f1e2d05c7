using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DarkSun.Host.Sdl;

/// <summary>The two ROM images a device needs: its control program and its PCM samples, together with the
/// device they were found for.</summary>
internal sealed record Mt32RomFiles(string Control, string Pcm, string Module);

/// <summary>The MT-32's ROMs. They belong to Roland and cannot be shipped with the engine, so the host goes
/// looking for them.
/// <para>For the MT-32 and then the CM-32L, the matching device folders one level down are tried in
/// ordinal order, then the folder itself, and the first that holds both a control and a PCM image of that
/// device wins. CM-32L images are told apart from MT-32 ones by their file names.</para></summary>
internal static class Mt32Roms
{
    public const string FolderName = "MT32_ROMS";
    public const string FolderVariable = "DSUN_MT32_ROMS";

    /// <summary>
    /// Matched case-insensitively against the names of folders directly inside the ROM folder,
    /// never deeper.
    /// </summary>
    private static readonly string[] MT32_FOLDERS = ["MT32", "MT-32"];
    private static readonly string[] CM32L_FOLDERS = ["CM32L", "CM-32L", "CM32L-D", "LAPC"];

    /// <summary>Where the roms are expected to be: the folder given, then <c>DSUN_MT32_ROMS</c>, then a
    /// <c>MT32_ROMS</c> folder beside the program.</summary>
    public static string Folder(string? chosen, string? programFolder = null)
    {
        // A blank or whitespace-only choice counts as none. A relative path resolves against the
        // current directory.
        if (!string.IsNullOrWhiteSpace(chosen)) return Path.GetFullPath(chosen);

        var fromEnvironment = Environment.GetEnvironmentVariable(FolderVariable);
        if (!string.IsNullOrEmpty(fromEnvironment)) return Path.GetFullPath(fromEnvironment);

        var fallback = Path.Combine(programFolder ?? AppContext.BaseDirectory, FolderName);

        // A dsun.local.json at or above the program folder may name another folder in "mt32roms". It is
        // consulted only when the folder beside the program holds no roms.
        return Find(fallback, out _) is not null ? fallback : FromLocalSettings(programFolder ?? AppContext.BaseDirectory) ?? fallback;
    }

    /// <summary>
    /// On success the message is empty; on failure it says which folder was searched.
    /// </summary>
    public static Mt32RomFiles? Find(string folder, out string message)
    {
        if (!Directory.Exists(folder))
        {
            message = "no MT-32 ROM folder (" + folder + ")";
            return null;
        }

        // MT-32 is tried first, so it wins over CM-32L when both sets are present.
        foreach ((string device, string[] names, bool cm32l) in
                 new (string, string[], bool)[] { ("MT-32", MT32_FOLDERS, false), ("CM-32L", CM32L_FOLDERS, true) })
        {
            // Ordinal order puts "CM-32L" before "CM32L" because '-' (0x2D) sorts below '3'
            // (0x33).
            List<string> directories = Directory.EnumerateDirectories(folder)
                .Where(d => names.Contains(Path.GetFileName(d), StringComparer.OrdinalIgnoreCase))
                .Order(StringComparer.Ordinal)
                .ToList();
            // The ROM folder itself is tried after its device subfolders.
            directories.Add(folder);

            foreach (string directory in directories)
            {
                // Only files directly in this directory are listed, and the ".rom" extension
                // matches in any case.
                IEnumerable<string> files = Directory.EnumerateFiles(directory, "*.rom",
                    new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive });
                // The device is judged by file name alone, so CM-32L-named files are skipped on
                // the MT-32 pass even inside an "MT32" folder.
                List<string> roms = files.Where(f => IsCm32l(Path.GetFileName(f)) == cm32l).Order(StringComparer.Ordinal).ToList();

                // The control ROM wears "CTRL" or "CONTROL"; the waveform ROM "PCM".
                string? control = roms.FirstOrDefault(f => Has(f, "ctrl") || Has(f, "control"));
                string? pcm = roms.FirstOrDefault(f => Has(f, "pcm"));
                // Both images must come from the same directory. A control ROM in one folder is
                // never paired with a PCM ROM in another.
                if (control is not null && pcm is not null)
                {
                    message = "";
                    return new Mt32RomFiles(control, pcm, device);
                }
            }
        }

        message = "no MT-32 or CM-32L control and PCM ROM files in " + folder;
        return null;
    }

    private static bool Has(string path, string part) => Path.GetFileName(path).Contains(part, StringComparison.OrdinalIgnoreCase);

    private static bool IsCm32l(string name) => name.Contains("cm32l", StringComparison.OrdinalIgnoreCase) ||
                                                name.Contains("cm-32l", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Walks from the start folder up to the root, and the first file with a non-empty string
    /// "mt32roms" wins. Unparsable JSON, a missing key, a non-string value or an empty value all
    /// move on to the parent folder.
    /// </summary>
    private static string? FromLocalSettings(string startFolder) =>
        DarkSun.Content.GameDirectory.LocalSetting(startFolder, "mt32roms");
}
