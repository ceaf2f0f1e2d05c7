/*
 * Recolors an image resource in place by passing each pixel byte through a 256-byte table, walking
 * the same row and span layout that BitmapFrame.Read decodes. Only the first frame-table slot is
 * read; each later frame is taken to start right where the one before it ends.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace DarkSun.Content.Graphics;

/// <summary>Translates every pixel byte of every frame of an image resource through a
/// 256-entry table, in place.</summary>
public static class BitmapRecolor
{
    /// <summary>The one table size: one byte of translation per color value.</summary>
    public const int TableSize = 256;

    private const int FrameCountAt = 4;
    private const int FrameTableAt = 6;
    /// <summary>
    /// Four bytes serve both as a frame's width and height head and as each span's header.
    /// </summary>
    private const int FrameHeader = 4;
    private const byte EndOfFrame = 0xFF;
    private const ushort LastSpanInRow = 0x8000;

    /// <summary>Applies the table in <paramref name="table"/>'s first 256 entries to
    /// every pixel byte of every span of every frame.</summary>
    public static void Apply(Span<byte> resource, ReadOnlySpan<byte> table)
    {
        if (table.Length < TableSize)
        {
            throw new ArgumentException("A translation table has 256 entries.", nameof(table));
        }

        Need(resource, FrameCountAt, 2);
        var count = BinaryPrimitives.ReadUInt16LittleEndian(resource[FrameCountAt..]);
        if (count == 0)
        {
            return;
        }
        Need(resource, FrameTableAt, 4);
        // A first-frame offset above int.MaxValue throws OverflowException from the checked cast.
        var at = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(resource[FrameTableAt..]));

        for (var frame = 0; frame < count; frame++)
        {
            at += FrameHeader;
            while (true)
            {
                Need(resource, at, 1);
                // A 0xFF row byte ends the current frame, and the next frame's four-byte head is
                // expected right after it.
                if (resource[at++] == EndOfFrame)
                {
                    break;
                }
                ushort header;
                do
                {
                    Need(resource, at, 4);
                    header = BinaryPrimitives.ReadUInt16LittleEndian(resource[at..]);
                    // The span's encoded length is its header's fourth byte; its runs must end
                    // exactly there or the span is rejected.
                    var end = at + FrameHeader + resource[at + 3];
                    at += FrameHeader;
                    do
                    {
                        Need(resource, at, 1);
                        var count_ = resource[at++];
                        // An even count byte leads (count >> 1) + 1 literal pixels, all
                        // translated; an odd one leads a single fill byte, translated once. For
                        // example 0x04 translates three bytes, while 0x05 translates one byte that
                        // stands for three pixels. Count bytes themselves are left as they are.
                        var length = (count_ & 1) == 0 ? (count_ >> 1) + 1 : 1;
                        Need(resource, at, length);
                        for (var index = 0; index < length; index++)
                        {
                            resource[at] = table[resource[at]];
                            at++;
                        }
                    }
                    while (at < end);
                    if (at != end)
                    {
                        throw new InvalidDataException(
                            "A span's runs overshoot its encoded byte count.");
                    }
                }
                while (header < LastSpanInRow);
            }
        }
    }

    private static void Need(ReadOnlySpan<byte> resource, int at, int count)
    {
        if ((uint)at > (uint)resource.Length || (long)at + count > resource.Length)
        {
            throw new InvalidDataException("An image resource ends inside its frame data.");
        }
    }
}
