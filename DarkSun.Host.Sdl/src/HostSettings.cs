using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

using DarkSun.Content;

namespace DarkSun.Host.Sdl;

// The program's settings hold the choices that have no place in the game itself: how the
// window behaves, how the image is scaled and filtered, whether sound and music play, how
// the world animates, and which game folder is used.
//
// The settings are applied once; nothing changes between two frames.
sealed class HostSettings
{
    /// <summary>
    /// Names the settings file when no `--settings` switch is given; an empty value counts as
    /// unset.
    /// </summary>
    public const string FileVariable = "DSUN_SETTINGS";

    /// <summary>
    /// Largest whole-number scale accepted from the file or the arguments; a `Scale` of 0 means fit
    /// the window.
    /// </summary>
    public const int MaxScale = 8;

    // The file normally stands beside the game.
    public const string FileName = "settings.json";

    // The values the program runs over.  `Current` is the one that has been applied.
    public static HostSettings Current { get; private set; }

    /// <summary>
    /// Null when no game folder is set; an empty string from the file is stored as null.
    /// </summary>
    public string Game { get; set; }

    public bool Fullscreen { get; set; }
    /// <summary>
    /// 0 is "fit" and 1 to `MaxScale` a fixed factor; `ToJson` writes any value below 1 as "fit".
    /// </summary>
    public int Scale { get; set; }
    public bool IntegerScaling { get; set; }
    public bool Linear { get; set; }
    public bool AspectCorrect { get; set; }
    public bool QuickSkip { get; set; }
    public bool NoIntro { get; set; }
    public bool SystemCursor { get; set; }
    /// <summary>
    /// The file and the arguments clamp this to 1..96; the setter itself does not.
    /// </summary>
    public int FrameTicks { get; set; } = 4;
    public bool Smooth { get; set; } = true;
    public bool Sound { get; set; } = true;
    public bool Music { get; set; } = true;

    // The volume, from 0 to 127, at which the music begins.
    public int MusicVolume { get; set; } = 100;

    public MusicDevice MusicDevice { get; set; }
    public string Mt32Roms { get; set; }

    /// <summary>
    /// Both the file and the arguments pass through here, so 200 becomes 127 and -5 becomes 0.
    /// </summary>
    static int ClampVolume(int volume) => Math.Clamp(volume, 0, 127);

    /// <summary>
    /// Built afresh on each read from the current values.
    /// </summary>
    public DisplayOptions Display => new(Fullscreen, Scale, IntegerScaling, Linear, AspectCorrect);

    // A copy the arguments can change, so that the stored values stay as they were.
    public HostSettings Clone() => (HostSettings)MemberwiseClone();

    // Where `settings.json` is read and written from.  A `--settings` or the variable wins
    // over everything; with neither, an existing file in the program's folder is used.
    // Failing that, the program's folder still wins when it can be written, and an older
    // file from the legacy location is copied there once; a folder that cannot be written
    // leaves the legacy location in use.
    public static string DefaultPath(string[] args = null) =>
        DefaultPath(args, AppContext.BaseDirectory, LegacyPath);

    internal static string LegacyPath => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "DarkSunRewrite", FileName);

    internal static string DefaultPath(string[] args, string programFolder, string legacy)
    {
        if (args is not null)
        {
            // Only the first `--settings` counts, and one given last with no path after it is
            // ignored. A relative path is resolved against the current working folder.
            int given = Array.IndexOf(args, "--settings");
            if (given >= 0 && given + 1 < args.Length)
                return Path.GetFullPath(args[given + 1]);
        }

        string named = Environment.GetEnvironmentVariable(FileVariable);
        if (named is not null && named.Length > 0) return Path.GetFullPath(named);

        string beside = Path.GetFullPath(Path.Combine(programFolder, FileName));
        if (File.Exists(beside)) return beside;           // the file stands beside the game
        // The probe runs only when no file stands beside the program yet.
        if (!Writable(programFolder)) return legacy;       // ProgramFiles, an AppImage
        if (File.Exists(legacy))                           // an installation written before
            try
            {
                // The copy happens only while no file stands beside the program, so later runs
                // stop at the check above. If it fails, the legacy file stays in use and its
                // values are not lost.
                File.Copy(legacy, beside);
            }
            catch (Exception reason) when (reason is IOException or UnauthorizedAccessException)
            {
                return legacy;
            }
        return beside;
    }

    static bool Writable(string folder)
    {
        try
        {
            // The probe's name carries the process id, so two instances starting together do not
            // meet on `CreateNew`; `DeleteOnClose` removes it when the stream closes.
            using (new FileStream(Path.Combine(folder,
                $".settings-probe-{Environment.ProcessId}.tmp"),
                FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                return true;
        }
        catch (Exception reason) when (reason is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    // The file's values are laid over the built-in ones; a value that makes no sense is
    // left as it was, and the reason is reported.
    public void ApplyJson(JsonElement root, List<string> warnings)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            warnings.Add("the settings file is not a JSON object; ignored");
            return;
        }

        foreach (JsonProperty property in root.EnumerateObject())
        {
            JsonElement value = property.Value;
            // Names match without regard to case; unknown names are skipped without a warning, and
            // a name given twice keeps its last value.
            switch (property.Name.ToLowerInvariant())
            {
                case "game":
                    string text = value.ValueKind == JsonValueKind.String ? value.GetString() : null;
                    // A value that is not a non-empty string clears the folder without a warning.
                    Game = text is { Length: > 0 } ? text : null;
                    break;
                case "fullscreen":
                    Set(value, property.Name, warnings, v => Fullscreen = v);
                    break;
                case "scale":
                    // A number or a string is accepted: 3, "3x" and "fit" all pass, but 2.5 fails
                    // `TryScale` and is reported.
                    string raw = value.ValueKind == JsonValueKind.Number ? value.GetRawText()
                        : (value.ValueKind == JsonValueKind.String ? value.GetString() : null);
                    if (TryScale(raw, out int scale)) Scale = scale;
                    else warnings.Add($"scale: expected \"fit\" or a number from 1 to {MaxScale}");
                    break;
                case "integerscaling":
                    Set(value, property.Name, warnings, v => IntegerScaling = v);
                    break;
                case "filter":
                    if (value.ValueKind == JsonValueKind.String && TryFilter(value.GetString(), out bool filtered))
                        Linear = filtered;
                    else
                        warnings.Add("filter: expected \"nearest\" or \"linear\"");
                    break;
                case "aspectcorrect":
                    Set(value, property.Name, warnings, v => AspectCorrect = v);
                    break;
                case "frameticks":
                    // A fraction such as 4.5 fails `TryGetInt32` and is reported; a whole number
                    // out of range is clamped without a warning, so 200 becomes 96.
                    if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int ticks))
                        FrameTicks = Math.Clamp(ticks, 1, 96);
                    else
                        warnings.Add("frameTicks: expected a number from 1 to 96");
                    break;
                case "smooth":
                    Set(value, property.Name, warnings, v => Smooth = v);
                    break;
                case "quickskip":
                    Set(value, property.Name, warnings, v => QuickSkip = v);
                    break;
                case "nointro":
                    Set(value, property.Name, warnings, v => NoIntro = v);
                    break;
                case "systemcursor":
                    Set(value, property.Name, warnings, v => SystemCursor = v);
                    break;
                case "sound":
                    Set(value, property.Name, warnings, v => Sound = v);
                    break;
                case "music":
                    Set(value, property.Name, warnings, v => Music = v);
                    break;
                case "musicdevice":
                    if (value.ValueKind == JsonValueKind.String
                        && TryMusicDevice(value.GetString(), out MusicDevice device))
                        MusicDevice = device;
                    else
                        warnings.Add("musicDevice: expected \"auto\", \"mt32\", \"midi\" or \"fm\"");
                    break;
                case "musicvolume":
                    if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int volume))
                        MusicVolume = ClampVolume(volume);
                    else
                        warnings.Add("musicVolume: expected a number from 0 to 127");
                    break;
                case "mt32roms":
                    // An empty string clears the folder; JSON null leaves it as it was, without a
                    // warning.
                    if (value.ValueKind == JsonValueKind.String)
                    {
                        string folder = value.GetString();
                        Mt32Roms = folder is { Length: > 0 } ? folder : null;
                    }
                    else if (value.ValueKind != JsonValueKind.Null)
                        warnings.Add("mt32Roms: expected a folder");
                    break;
            }
        }
    }

    /// <summary>
    /// Only JSON true and false count; "true" as a string or 1 is reported and the value left as it
    /// was.
    /// </summary>
    static void Set(JsonElement value, string name, List<string> warnings, Action<bool> set)
    {
        if (value.ValueKind is JsonValueKind.True or JsonValueKind.False) set(value.GetBoolean());
        else warnings.Add(name + ": expected true or false");
    }

    /// <summary>
    /// "fit" succeeds with 0. Trailing x's are cut, so "4x" and "4xx" give 4; `NumberStyles.None`
    /// refuses signs and spaces, and 0 or 9 fails the range check.
    /// </summary>
    public static bool TryScale(string text, out int scale)
    {
        scale = 0;
        if (text is null) return false;
        if (text.Equals("fit", StringComparison.OrdinalIgnoreCase)) return true;
        if (int.TryParse(text.TrimEnd('x', 'X'), NumberStyles.None,
            CultureInfo.InvariantCulture, out int factor) && factor is >= 1 and <= MaxScale)
        {
            scale = factor;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Null and unknown names fail with `device` left at `Auto`; each device accepts several
    /// spellings.
    /// </summary>
    public static bool TryMusicDevice(string text, out MusicDevice device)
    {
        device = MusicDevice.Auto;
        switch (text?.ToLowerInvariant())
        {
            case "auto":
                return true;
            case "midi" or "gm":
                device = MusicDevice.GeneralMidi;
                return true;
            case "fm" or "opl":
                device = MusicDevice.Fm;
                return true;
            case "mt32" or "mt-32" or "roland":
                device = MusicDevice.Mt32;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// On failure `linear` is false, so callers check the result before using it.
    /// </summary>
    public static bool TryFilter(string text, out bool linear)
    {
        linear = false;
        if (text is null) return false;
        if (text.Equals("linear", StringComparison.OrdinalIgnoreCase)) { linear = true; return true; }
        return text.Equals("nearest", StringComparison.OrdinalIgnoreCase);
    }

    // The arguments always win: a terminal's `--fullscreen` overrides the file.
    public HostSettings ApplyArguments(string[] args)
    {
        // Switches match exactly, with case; later ones override earlier ones, so "--fullscreen
        // --windowed" ends windowed. A switch's value is not consumed: the loop visits it next,
        // where it matches nothing. A bad or missing value leaves the setting unchanged and is not
        // reported.
        for (int n = 0; n < args.Length; n++)
        {
            string next = n + 1 < args.Length ? args[n + 1] : null;
            switch (args[n])
            {
                case "--fullscreen": Fullscreen = true; break;
                case "--windowed": Fullscreen = false; break;
                case "--scale":
                    if (TryScale(next, out int scale)) Scale = scale;
                    break;
                case "--integer-scale": IntegerScaling = true; break;
                case "--no-integer-scale": IntegerScaling = false; break;
                case "--filter":
                    if (TryFilter(next, out bool filtered)) Linear = filtered;
                    break;
                case "--aspect-correct": AspectCorrect = true; break;
                case "--square-pixels": AspectCorrect = false; break;
                case "--frame-ticks":
                    // `NumberStyles.Integer` allows a sign and surrounding spaces; -3 is clamped
                    // to 1.
                    if (int.TryParse(next, NumberStyles.Integer, CultureInfo.InvariantCulture, out int ticks))
                        FrameTicks = Math.Clamp(ticks, 1, 96);
                    break;
                case "--no-smooth": Smooth = false; break;
                case "--smooth": Smooth = true; break;
                case "--quick-skip": QuickSkip = true; break;
                case "--no-quick-skip": QuickSkip = false; break;
                case "--no-intro": NoIntro = true; break;
                case "--intro": NoIntro = false; break;
                case "--system-cursor": SystemCursor = true; break;
                case "--no-system-cursor": SystemCursor = false; break;
                case "--no-sound": Sound = false; break;
                case "--with-sound": Sound = true; break;
                case "--no-music": Music = false; break;
                case "--with-music": Music = true; break;
                case "--music-device":
                    if (TryMusicDevice(next, out MusicDevice device)) MusicDevice = device;
                    break;
                case "--mt32-roms":
                    // An empty value is ignored, so the folder cannot be cleared from here.
                    if (next is { Length: > 0 }) Mt32Roms = next;
                    break;
                case "--music-volume":
                    if (int.TryParse(next, NumberStyles.Integer, CultureInfo.InvariantCulture, out int volume))
                        MusicVolume = ClampVolume(volume);
                    break;
            }
        }
        // Returned so the call can follow `Clone()` in one expression.
        return this;
    }

    public string ToJson()
    {
        using var stream = new MemoryStream();
        // The writer is disposed in its own block so it has flushed into the stream before
        // `ToArray` reads it.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            // Keys are written in camelCase; `ApplyJson` lowers them before matching, so the file
            // reads back.
            if (Game is not null) writer.WriteString("game", Game);
            writer.WriteBoolean("fullscreen", Fullscreen);
            // "fit" for 0 reads back through `TryScale` as 0.
            if (Scale > 0) writer.WriteNumber("scale", Scale);
            else writer.WriteString("scale", "fit");
            writer.WriteBoolean("integerScaling", IntegerScaling);
            writer.WriteString("filter", Linear ? "linear" : "nearest");
            writer.WriteBoolean("aspectCorrect", AspectCorrect);
            writer.WriteNumber("frameTicks", FrameTicks);
            writer.WriteBoolean("smooth", Smooth);
            writer.WriteBoolean("quickSkip", QuickSkip);
            writer.WriteBoolean("noIntro", NoIntro);
            writer.WriteBoolean("systemCursor", SystemCursor);
            writer.WriteBoolean("sound", Sound);
            writer.WriteBoolean("music", Music);
            writer.WriteString("musicDevice", MusicDevice switch
            {
                MusicDevice.GeneralMidi => "midi",
                MusicDevice.Fm => "fm",
                MusicDevice.Mt32 => "mt32",
                _ => "auto"
            });
            if (Mt32Roms is { Length: > 0 }) writer.WriteString("mt32Roms", Mt32Roms);
            writer.WriteNumber("musicVolume", MusicVolume);
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray()) + Environment.NewLine;
    }

    // A damaged file is reported and the defaults are used; it is never repaired behind
    // the player's back.
    public static HostSettings Load(string path, List<string> warnings)
    {
        var settings = new HostSettings();
        // A missing file is not a warning; the built-in values are used.
        if (!File.Exists(path)) return settings;
        // Comments and trailing commas are accepted rather than reported.
        try
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path),
                new JsonDocumentOptions
                {
                    AllowTrailingCommas = true,
                    CommentHandling = JsonCommentHandling.Skip
                });
            settings.ApplyJson(document.RootElement, warnings);
        }
        catch (Exception reason) when (reason is JsonException or IOException or UnauthorizedAccessException)
        {
            warnings.Add($"{path}: {reason.Message}; the defaults are used");
            // A fresh object, so no value applied before the failure survives.
            return new HostSettings();
        }
        return settings;
    }

    // Returns whether the file was written; the reason goes into the message string.
    public bool Save(string path, out string error)
    {
        // Stays empty on success.
        error = "";
        try
        {
            // Creates the parent folder first, such as the one under local application data for
            // the legacy path.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, ToJson());
            return true;
        }
        catch (Exception reason) when (reason is IOException or UnauthorizedAccessException)
        {
            error = reason.Message;
            return false;
        }
    }

    // Reads the file and lays the arguments over it: `Stored` is what the file holds,
    // `Effective` what the run uses.
    public static Resolved Resolve(string[] args, string path = null)
    {
        // A `--settings` switch in the same arguments picks the file.
        path ??= DefaultPath(args);
        var warnings = new List<string>();
        HostSettings stored = Load(path, warnings);
        // `Stored` carries none of the switches, so saving it does not write them into the file.
        return new Resolved(path, stored, stored.Clone().ApplyArguments(args), warnings);
    }

    // The stored settings, the ones in force and the warnings met on the way.
    public sealed record Resolved(string Path, HostSettings Stored, HostSettings Effective, List<string> Warnings)
    {
        // The arguments laid over the stored choices; the stored ones are left as they are.
        public Resolved WithArguments(string[] args) =>
            this with { Effective = Stored.Clone().ApplyArguments(args) };
    }

    // The requested folder wins, then the environment, then the last folder the launcher
    // stored.  A requested folder that is missing finds no game: pointing back at the old
    // one would hide the typo.
    public static string LocateGame(string requested, string stored)
    {
        // A requested folder, even an empty or missing one, ends the search; a missing one gives
        // null.
        if (requested is not null) return Directory.Exists(requested) ? Path.GetFullPath(requested) : null;
        string found = GameDirectory.FromEnvironment();
        if (found is not null) return found;
        // An empty stored folder, or one that no longer exists, is passed over.
        if (stored is { Length: > 0 } && Directory.Exists(stored)) return stored;
        return GameDirectory.FromLocalSettings(null);
    }

    // Every process-global value the running host reads, written at once.
    public void Activate()
    {
        // `ForRun` returns this object from here on; a second call replaces every value.
        Current = this;
        SdlDisplay.Options = Display;
        SdlDisplay.SystemCursor = SystemCursor;
        WorldFeel.FrameTicks = FrameTicks;
        WorldFeel.Smooth = Smooth;
        SdlSound.StartingMusicVolume = MusicVolume;
    }

    // The settings in force for a host entry point: what an earlier host applied first, so
    // that CLI and GUI read one value, or the arguments alone in a test.
    public static HostSettings ForRun(string[] args) => Current ?? new HostSettings().ApplyArguments(args);
}
