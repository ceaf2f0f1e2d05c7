namespace DarkSun.Core.Text;

/// <summary>
/// One caller-supplied piece of an original format string, spent by the next conversion the bytes
/// reach. The original gets these as raw words off the stack (Game.C:16953-16984, 22430-22453); the
/// port makes the type part of the value, so "the next argument" is never rediscovered from the
/// bytes and a mismatch is a diagnosable fault instead of a wrong record or a torn string.
/// </summary>
public readonly struct FormatArgument
{
    private readonly long _value;
    private readonly byte[]? _text;
    private readonly Action<int, int>? _store;

    private FormatArgument(FormatArgumentKind kind, long value, byte[]? text, Action<int, int>? store)
    {
        Kind = kind;
        _value = value;
        _text = text;
        _store = store;
    }

    public FormatArgumentKind Kind { get; }

    /// <summary>A sixteen-bit value the caller read before it went onto the stack.</summary>
    public static FormatArgument Word(int value) => new(FormatArgumentKind.Word, (ushort)value, null, null);

    /// <summary>A thirty-two-bit value.</summary>
    public static FormatArgument DoubleWord(long value) =>
        new(FormatArgumentKind.DoubleWord, (uint)value, null, null);

    /// <summary>A text the caller passed by near pointer.</summary>
    public static FormatArgument Text(byte[] bytes) => new(FormatArgumentKind.Text, 0, bytes, null);

    /// <summary>The counter forms: one that counts the converted bytes (bare %n, Game.C:17016-17023)
    /// and one that stores a word back into a caller cell (%1n, Game.C:17027-17042).</summary>
    public static FormatArgument Counter(Action<int, int> store) =>
        new(FormatArgumentKind.Counter, 0, null, store);

    /// <summary>
    /// Each accessor throws FormatException when the conversion and the argument disagree, rather
    /// than converting.
    /// </summary>
    internal int AsWord()
    {
        if (Kind != FormatArgumentKind.Word)
        {
            throw Mismatch("a 16-bit word");
        }

        return (ushort)_value;
    }

    internal uint AsDoubleWord()
    {
        if (Kind != FormatArgumentKind.DoubleWord)
        {
            throw Mismatch("a 32-bit double word");
        }

        return (uint)_value;
    }

    internal byte[] AsText()
    {
        if (Kind != FormatArgumentKind.Text)
        {
            throw Mismatch("a string");
        }

        // Only Text stores bytes, so the kind check guards this.
        return _text!;
    }

    internal Action<int, int> AsCounter()
    {
        if (Kind != FormatArgumentKind.Counter)
        {
            throw Mismatch("a counter");
        }

        return _store!;
    }

    private FormatException Mismatch(string wanted) =>
        new($"The conversion reads {wanted}, but the argument is a {Kind}.");
}
