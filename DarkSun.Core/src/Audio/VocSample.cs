namespace DarkSun.Core.Audio;

/// <summary>
/// A Creative Voice sample: a digitised sound held in a VOC file.
/// </summary>
public static class VocSample
{
    const string Signature = "Creative Voice File";
    const int HeaderMinimum = 26;

    /// <summary>
    /// The block value that means copying starts at the first block; any
    /// other value names the Marker block copying starts at.
    /// </summary>
    public const int FromStart = 0xFFFF;

    /// <summary>
    /// The 8-bit mono clip a VOC file holds, copied from the start or from
    /// the Marker block naming <paramref name="block"/>. Null when the file
    /// cannot be read.
    /// </summary>
    public static PcmClip Parse(ReadOnlySpan<byte> file, int block = FromStart)
    {
        // The 19-byte signature opens the file, and 26 bytes cover the header up to and including
        // the data offset word at bytes 20-21. Word never reads past the end here.
        if (file.Length < HeaderMinimum || !file[..Signature.Length].SequenceEqual("Creative Voice File"u8))
            return null;
        int at = DataOffset(file);
        // The first block must lie past the header. An offset equal to the length leaves no
        // blocks, so no rate is set and the result is null.
        if (at < HeaderMinimum || at > file.Length)
            return null;
        var pcm = new List<byte>(file.Length);
        int rate = 0;
        bool timed = false;       // Extended block set the rate
        bool copying = block == FromStart;
        var loops = new Stack<(int At, int Count)>();
        int steps = 0;
        // A zero type byte ends the block list, as does reaching the end of the file.
        while (at < file.Length && file[at] != 0)
        {
            // Guards against endless Repeat loops.
            if (++steps > 1_000_000)
                return null;
            var type = (VocBlock)file[at];
            if (at + 4 > file.Length)
                return null;
            // A 24-bit little-endian count of body bytes after the 4-byte block header: bytes 0x10
            // 0x27 0x00 give 10000.
            int length = file[at + 1] | file[at + 2] << 8 | file[at + 3] << 16;
            int body = at + 4;
            if (body + length > file.Length)
                return null;
            int next = body + length;
            switch (type)
            {
                case VocBlock.SoundData:
                    if (length >= 2)
                    {
                        if (file[body + 1] != 0)
                            return null;         // compressed sample
                        // An Extended block's rate wins for the one Sound Data block after it.
                        // Clearing timed makes later blocks use their own divisor again: 156 gives
                        // 1000000 / 100 = 10000. The divisor byte keeps the denominator between 1
                        // and 256.
                        if (!timed)
                            rate = RateOfDivisor(file[body]);
                        timed = false;
                        if (copying)
                            pcm.AddRange(file.Slice(body + 2, length - 2));
                    }
                    break;
                case VocBlock.Continuation:
                    if (copying)
                        pcm.AddRange(file.Slice(body, length));
                    break;
                case VocBlock.Silence:
                    if (length >= 3)
                    {
                        if (copying)
                            pcm.AddRange(Enumerable.Repeat((byte)0x80, Word(file, body) + 1));
                    }
                    break;
                case VocBlock.Marker:
                    // A marker only switches copying on; once copying, later markers change
                    // nothing.
                    if (length >= 2 && !copying && Word(file, body) == block)
                        copying = true;
                    break;
                case VocBlock.Repeat:
                    if (length >= 2)
                        loops.Push((next, Word(file, body)));
                    break;
                case VocBlock.EndRepeat:
                    if (loops.Count > 0)
                    {
                        var (restart, count) = loops.Pop();
                        // Counts of 0 and 0xFFFF pop the loop and fall through, so 0xFFFF plays
                        // the blocks once.
                        if (count > 0 && count < 0xFFFF)
                        {
                            loops.Push((restart, count - 1));
                            next = restart;
                        }
                    }
                    break;
                case VocBlock.Extended:
                    // Not sample audio: just the rate the next block runs at.
                    if (length >= 4)
                    {
                        if (file[body + 2] != 0 || file[body + 3] != 0)
                            return null;         // packed or stereo sample
                        // The denominator runs from 1 to 65536. A constant of 39936 gives
                        // 256000000 / 25600 = 10000.
                        rate = 256000000 / (65536 - Word(file, body));
                        timed = true;
                    }
                    break;
                case VocBlock.NewFormat:
                    if (length >= 12)
                    {
                        // A 32-bit little-endian rate. One with the top bit set is negative and,
                        // if it is still the last rate set, makes the result null.
                        rate = Word(file, body) | file[body + 2] << 16 | file[body + 3] << 24;
                        // The 12-byte header holds bits per sample, channels and a codec word; the
                        // samples follow it.
                        if (file[body + 4] != 8 || file[body + 5] != 1 || Word(file, body + 6) != 0)
                            return null;         // only 8-bit mono is read
                        if (copying)
                            pcm.AddRange(file.Slice(body + 12, length - 12));
                    }
                    break;
            }
            at = next;
        }
        // The rate is the last one any block set, and it applies to the whole clip. Null when no
        // block set a positive rate or the named marker never came.
        return rate > 0 & copying ? new PcmClip(pcm.ToArray(), rate) : null;
    }

    /// <summary>
    /// The little-endian word at bytes 20-21: where the first block starts.
    /// </summary>
    public static int DataOffset(ReadOnlySpan<byte> file) => Word(file, 20);

    static int Word(ReadOnlySpan<byte> file, int at) => file[at] | file[at + 1] << 8;

    // The Sound Data block's time constant: 1000000 / (256 - divisor).
    static int RateOfDivisor(int divisor) => 1_000_000 / (256 - divisor);

    enum VocBlock : byte
    {
        SoundData = 1, Continuation = 2, Silence = 3, Marker = 4, Repeat = 6,
        EndRepeat = 7, Extended = 8, NewFormat = 9
    }
}
