namespace DarkSun.Core.World.Inventory;

/// <summary>Appends text to a bounded buffer, as the screens' fixed-size strings do.</summary>
public static class BoundedText
{
    /// <summary>The prefix followed by the text, cut to <paramref name="limit"/> characters; null reads as empty.</summary>
    public static string Append(string? prefix, string? text, int limit)
    {
        string joined = (prefix ?? string.Empty) + (text ?? string.Empty);
        return joined.Length > limit ? joined[..limit] : joined;
    }
}
