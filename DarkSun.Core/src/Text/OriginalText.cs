/*
 * Supplies fixed message strings by slicing them out of an executable image that the host
 * provides, accepted only when its SHA-256 matches the stored hash. UseSource installs the byte
 * provider and resets both the lazily read image and the per-message cache. Get checks the message
 * index and returns a cached string if there is one. Otherwise it decodes the Table slice from the
 * image, or builds a placeholder of the same length. Until UseSource supplies bytes that pass the
 * hash, every message is a placeholder.
 */
using System.Security.Cryptography;
using System.Text;

namespace DarkSun.Core.Text;

/// <summary>
/// The Original message images. <see cref="Get"/> returns the bytes of the indicated program segment of DSUN.EXE,
/// without a decoding table and without the terminating NUL. An unverified executable is never used.
/// </summary>
public static class OriginalText
{
    /// <summary>SHA-256 of the verified ordinary DOS DSUN.EXE image.</summary>
    public const string ExecutableSha256 = "7bbd84f105b1ebe538a4abdfccdb2bacbf5b4fa763b45fa3a84499780f1d8c96";

    /// <summary>
    /// At is an offset into the whole image and Length counts bytes, which Latin1 turns into the
    /// same number of characters.
    /// </summary>
    private readonly record struct Position(int At, int Length)
    {
        /// <summary>Absolute byte offset of the first glyph.</summary>
        public int At { get; init; } = At;

        /// <summary>Element count of the indicated image, excluding NUL.</summary>
        public int Length { get; init; } = Length;
    }

    public static void UseSource(Func<byte[]?> executableBytes)
    {
        lock (SourceLock)
        {
            // Under the lock, the source, image and cache change together; the image is read again
            // on first use after this call, and strings cached from the previous source are
            // dropped.
            source = executableBytes;
            image = NewImage();
            Array.Clear(Cache);
        }
    }

    /// <summary>Whether image bytes can be returned. False means that <see cref="Get"/> returns bracket placeholders.</summary>
    public static bool Available => image.Value is not null;

    /// <summary>
    /// Get indexes Table by the integer value of OriginalMessage, so entries follow the enum's
    /// order.
    /// </summary>
    internal static int Count => Table.Length;

    // Limits from DSUN.EXE.
    private static readonly Position[] Table =
    [
        new(302920, 14), new(302944, 16), new(300900, 12), new(301748, 10),
        new(298231, 23), new(298258, 19), new(299467, 11), new(302397, 22),
        new(303006, 12), new(298772, 11), new(300376, 16), new(300363, 12),
        new(298838, 15), new(310629, 27), new(310609, 19), new(310688, 27),
        new(310720, 12), new(310759, 11), new(304723, 36), new(304760, 37),
        new(309765, 11), new(309674, 19), new(309638, 21), new(309694, 11),
        new(309706, 10), new(309319, 16), new(309349, 20), new(309370, 17),
        new(309559, 15), new(309581, 11), new(310210, 11), new(305068, 14),
        new(305129, 22), new(306820, 24), new(306845, 15), new(305004, 10),
        new(304979, 24), new(304967, 11), new(305015, 12), new(304131, 13),
        new(304547, 10), new(304106, 24), new(303486, 18), new(304294, 22),
        new(306541, 14), new(310382, 10), new(310382, 23), new(310406, 27),
        new(310434, 14), new(306417, 19), new(306437, 12), new(306450, 20),
        new(306471, 19), new(306491, 15), new(306507, 17), new(304874, 12),
        new(304887, 16), new(304904, 23), new(304928, 13), new(304095, 10),
        new(304145, 15), new(304180, 20), new(310291, 14), new(310306, 14),
        new(310321, 22), new(310344, 21), new(310366, 15), new(301497, 11),
        new(301509, 14), new(301524, 11), new(301536, 12), new(301549, 12),
        new(301562, 12), new(301575, 12), new(301588, 15), new(310031, 27),
        new(309960, 18), new(303814, 17), new(305172, 17), new(309660, 13),
        new(310064, 28), new(310093, 26), new(309593, 18), new(304243, 26),
        new(305152, 18), new(305191, 30), new(300345, 17), new(305083, 23),
        new(303511, 13), new(248800, 4),
    ];

    private static readonly object SourceLock = new();
    private static Func<byte[]?>? source;
    private static Lazy<byte[]?> image = NewImage();
    private static readonly string[] Cache = new string[Table.Length];

    public static string Get(OriginalMessage id)
    {
        var index = (int)id;
        // The unsigned comparison rejects negative ids as well as ids past the table.
        if ((uint)index >= (uint)Table.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(id));
        }

        var cached = Cache[index];
        if (cached is not null)
        {
            return cached;
        }

        var position = Table[index];
        var text = Placeholder(id, position.Length);
        var bytes = image.Value;
        // An entry that would run past the end of the image falls back to the placeholder.
        if (bytes is not null && position.At + position.Length <= bytes.Length)
        {
            text = Encoding.Latin1.GetString(bytes, position.At, position.Length);
        }

        // Placeholders are cached too and stay until the next UseSource.
        return Cache[index] = text;
    }

    private static string Placeholder(OriginalMessage id, int length)
    {
        var text = "[" + id + "]";
        // Pads with underscores or truncates so the placeholder has exactly the message's length,
        // e.g. a name Foo with length 8 gives [Foo]___, and with length 3 gives [Fo.
        return text.Length >= length ? text[..length] : text + new string('_', length - text.Length);
    }

    private static Lazy<byte[]?> NewImage()
    {
        // Lazy defers reading and hashing the executable until Available or Get first needs it;
        // its default mode runs the read once even with concurrent callers.
        return new Lazy<byte[]?>(ReadExecutable);
    }

    private static byte[]? ReadExecutable()
    {
        var bytes = source?.Invoke();
        // A hash mismatch or a null from the provider gives null, so the bytes are not sliced.
        return bytes is not null && Convert.ToHexStringLower(SHA256.HashData(bytes)) == ExecutableSha256 ? bytes : null;
    }
}
