namespace DarkSun.Core.Scripting;

/// <summary>
/// A secondary script's bytes, owned: each run copies its chunk from the container and
/// appends the exit byte, so the string owns its bytes and the exit byte is always there
/// to be read. The index reads one byte whatever the cursor was left at.
/// </summary>
public sealed class ScriptCode : IInstructionStream
{
    public const byte ExitScript = 0x31;

    private readonly byte[] _bytes;

    public ScriptCode(ReadOnlySpan<byte> chunk)
    {
        // The extra byte holds ExitScript, so running off the chunk's end reads an exit instead of
        // failing.
        _bytes = new byte[chunk.Length + 1];
        chunk.CopyTo(_bytes);
        _bytes[^1] = ExitScript;
    }

    /// <summary>
    /// The length counts only the chunk, not the appended exit byte.
    /// </summary>
    public int Length => _bytes.Length - 1;

    public int Ip { get; set; }

    public byte ReadByte()
    {
        var value = Peek(0);
        Ip++;
        return value;
    }

    public byte Peek(int ahead) => At(Ip + ahead);

    public byte At(int offset)
    {
        // The bounds include the exit byte. For a 4-byte chunk, offsets 0 to 4 read and offset 5
        // throws.
        if (offset < 0 || offset >= _bytes.Length)
        {
            throw new ScriptFatalException($"Script read past its chunk at {offset}.");
        }

        return _bytes[offset];
    }
}
