using System.Text.Json;

namespace DarkSun.Content;

/// <summary>Where the game folder is named outside the settings.</summary>
public static class GameDirectory
{
    public const string Variable = "DSUN_GAME";

    /// <summary>The folder <c>DSUN_GAME</c> names, as a full path; null when unset or missing.</summary>
    public static string? FromEnvironment() =>
        Environment.GetEnvironmentVariable(Variable) is { Length: > 0 } folder && Directory.Exists(folder)
            ? Path.GetFullPath(folder) : null;

    /// <summary>The "game" value of the nearest <c>dsun.local.json</c> at or above
    /// <paramref name="programFolder"/> (null: the program's folder).</summary>
    public static string? FromLocalSettings(string? programFolder) =>
        LocalSetting(programFolder ?? AppContext.BaseDirectory, "game");

    /// <summary>
    /// Walks from the start folder up to the root, and the first <c>dsun.local.json</c> with a
    /// non-empty string under <paramref name="key"/> wins. Unparsable JSON, a missing key, a
    /// non-string value or an empty value all move on to the parent folder.
    /// </summary>
    public static string? LocalSetting(string startFolder, string key)
    {
        for (var folder = new DirectoryInfo(startFolder); folder is not null; folder = folder.Parent)
        {
            var path = Path.Combine(folder.FullName, "dsun.local.json");
            if (!File.Exists(path)) continue;

            try
            {
                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path));
                if (document.RootElement.TryGetProperty(key, out JsonElement value) &&
                    value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 } chosen)
                    return chosen;
            }
            catch (JsonException)
            {
            }
        }

        return null;
    }
}
