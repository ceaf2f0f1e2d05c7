namespace DarkSun.Host.Sdl;

using System.Text.RegularExpressions;

/// <summary>The headlines of a release announcement, for the front page. The announcement is Markdown, but only
/// its list items are worth a line of a small panel; reading stops at the getting-started, files or install
/// section.</summary>
internal static partial class LauncherReleaseNotes
{
    private static readonly string[] EndSections = ["getting started", "files", "install"];

    /// <remarks>Each headline is the bold lead-in of a list item when the item starts with one, otherwise the
    /// item's first sentence, cut at a colon that comes late enough.</remarks>
    public static IReadOnlyList<string> Items(string markdown)
    {
        var items = new List<string>();
        foreach (var raw in markdown.ReplaceLineEndings("\n").Split('\n'))
        {
            var line = raw.Trim();
            // This is a prefix match ignoring case, so "Installation" and "Files and folders"
            // headings also end the reading.
            if (line.StartsWith('#') && EndSections.Any(end => line.TrimStart('#').Trim().StartsWith(end, StringComparison.OrdinalIgnoreCase)))
            {
                break;
            }

            // Only "- " and "* " bullets count; numbered lists are not items.
            if (line.StartsWith("- ") || line.StartsWith("* "))
            {
                items.Add(line[2..].Trim());
            }
            else if (items.Count > 0 && items[^1].Length > 0 && line.Length > 0 && char.IsWhiteSpace(raw[0]))
            {
                items[^1] += " " + line;
            }
            else if (line.Length == 0 || !char.IsWhiteSpace(raw[0]))
            {
                items.Add(""); // a paragraph between the groups ends their wrap
            }
        }

        var headlines = new List<string>();
        // Drops the empty break markers.
        headlines.AddRange(items.Where(item => item.Length > 0).Select(Short));
        return [.. headlines];
    }

    private static string Short(string item)
    {
        var bold = Bold().Match(item);
        // A bold span counts only when the item opens with it.
        if (bold.Success && bold.Index == 0)
        {
            return Plain(bold.Groups[1].Value).TrimEnd('.', ':');
        }

        var plain = Plain(item);
        var sentence = Sentence().Match(plain);
        var first = sentence.Success ? plain[..(sentence.Index + 1)] : plain;
        var cut = first.IndexOf(':');
        // A colon cuts only from index 8 on: "New launcher: pick a folder" gives "New launcher",
        // while "Fixes: the map" stays whole.
        var head = cut >= 8 ? first[..cut] : first;
        return head.Trim().TrimEnd(',', ';');
    }

    private static string Plain(string text) => Link().Replace(text, "$1")
        .Replace("**", "").Replace("`", "").Replace("__", "").Replace("*", "");

    [GeneratedRegex(@"\[([^\]]*)\]\([^)]*\)")] private static partial Regex Link();

    [GeneratedRegex(@"^\*\*(.+?)\*\*")] private static partial Regex Bold();

    /// <summary>
    /// A sentence ends only where whitespace and a capital follow, so "v1.2" and "e.g. the" do not
    /// end it.
    /// </summary>
    [GeneratedRegex(@"[.!?](?=\s+[A-Z])")] private static partial Regex Sentence();
}
