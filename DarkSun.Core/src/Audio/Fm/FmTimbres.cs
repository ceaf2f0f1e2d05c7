namespace DarkSun.Core.Audio.Fm;

/// <summary>The game's FM timbre bank, STDPATCH.AD in the game folder.</summary>
public static class FmTimbres
{
    public const string FileName = "STDPATCH.AD";

    /// <summary>Reads the bank from the folder, matching the name in any case; null when the folder or file is missing.</summary>
    public static AilTimbreBank? Open(string folder)
    {
        if (!Directory.Exists(folder)) return null;
        string? path = Directory.EnumerateFiles(folder).FirstOrDefault(file =>
            string.Equals(Path.GetFileName(file), FileName, StringComparison.OrdinalIgnoreCase));
        return path is null ? null : AilTimbreBank.Parse(File.ReadAllBytes(path));
    }
}
