/*
 * An immutable 12-word GUI message: shorter inputs are zero-padded, reads go through copies, and a
 * default instance behaves as all zeros. Factory methods build the common control, key and close
 * messages.
 */
namespace DarkSun.Core.Frontend;

public readonly struct GuiMessage : IEquatable<GuiMessage>
{
    public const int Words = 12;
    public const int EventIndex = 0;
    public const int ControlIdIndex = 1;
    public const int KeyWordIndex = 6;

    private readonly ushort[] _words;

    public GuiMessage(ReadOnlySpan<ushort> words)
    {
        if (words.Length > Words)
            throw new ArgumentException($"A GUI message has {Words} words.", nameof(words));
        _words = new ushort[Words];
        words.CopyTo(_words);
    }

    /// <summary>
    /// Each int is truncated to 16 bits, so -1 becomes 65535.
    /// </summary>
    public static GuiMessage Of(params int[] words) => new([.. words.Select(w => (ushort)w)]);

    public ushort this[int n]
    {
        get
        {
            if ((uint)n >= Words) throw new ArgumentOutOfRangeException(nameof(n));
            // A default struct has no array and reads as zeros, so it equals an all-zero message.
            return _words is null ? (ushort)0 : _words[n];
        }
    }

    public int Event => this[EventIndex];
    public int ControlId => this[ControlIdIndex];
    public int KeyWord => this[KeyWordIndex];

    public GuiMessage WithWord(int n, ushort value)
    {
        var words = ToArray();
        if ((uint)n >= Words) throw new ArgumentOutOfRangeException(nameof(n));
        words[n] = value;
        return new GuiMessage(words);
    }

    public ushort[] ToArray() => _words is null ? new ushort[Words] : (ushort[])_words.Clone();

    /// <summary>
    /// ControlPressed puts the id in word 1 and x, y in words 6 and 7; KeyPressed puts the key in
    /// word 6, which KeyWord reads back.
    /// </summary>
    public static GuiMessage ControlPressed(int id, int x = 0, int y = 0) => Of(2, id, 0, 2, 14, 0, x, y);
    public static GuiMessage KeyPressed(int biosKey) => Of(6, 0, 0, 0, 0, 0, biosKey);
    public static GuiMessage CloseRequest() => Of(1);

    public bool Equals(GuiMessage other) => ToArray().AsSpan().SequenceEqual(other.ToArray());
    public override bool Equals(object? obj) => obj is GuiMessage m && Equals(m);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var w in ToArray())
            hash.Add(w);
        return hash.ToHashCode();
    }

    public override string ToString() => "[" + string.Join(", ", ToArray()) + "]";
    public static bool operator ==(GuiMessage a, GuiMessage b) => a.Equals(b);
    public static bool operator !=(GuiMessage a, GuiMessage b) => !a.Equals(b);
}
