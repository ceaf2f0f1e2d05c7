using DarkSun.Core.Cinematics;
using DarkSun.Core.World;

namespace DarkSun.Host.Sdl;

/// <summary>
/// The line tracing the transition opcodes want, over
/// <see cref="LinePoints"/>' own table. The capacity in bytes is an argument,
/// so the buffer holds exactly the points the caller allows.
/// </summary>
internal sealed class SdlLineTracer : ILineTracer
{
    private readonly LinePoints _line = new();

    public IReadOnlyList<(short X, short Y)>? Trace(int x1, int y1, int x2, int y2,
        int capacityBytes)
    {
        // Narrowed to a word, so capacities over 0x7FFF wrap.
        short capacity = (short)capacityBytes;  // the block's header is a word
        // Two words per point plus two. A capacity of 40 gives 22 words, room for 11 points.
        var buffer = new ushort[Math.Max(2, (ushort)capacity / 2 + 2)];
        _line.SetBuffer(buffer, capacity);
        _line.Generate(x1, y1, x2, y2);
        // A first word of 999 gives null instead of a trace.
        if (buffer[0] == 999) return null;
        // One point per step along the longer axis, capped at what the buffer holds: (0,0) to
        // (5,-3) gives 5 points.
        int points = Math.Min(Math.Max(Distance(x2, x1), Distance(y2, y1)),
            buffer.Length / 2);
        var trace = new (short X, short Y)[points];
        for (int i = 0; i < points; i++)
            trace[i] = ((short)buffer[2 * i], (short)buffer[2 * i + 1]);
        return trace;
    }

    private static int Distance(int a, int b)
    {
        // Taken in 16-bit arithmetic: 3 - 6 is 0xFFFD, whose sign bit flips it back to 3.
        ushort distance = (ushort)(a - b);
        return (distance & 0x8000) != 0 ? (ushort)-distance : distance;
    }
}
