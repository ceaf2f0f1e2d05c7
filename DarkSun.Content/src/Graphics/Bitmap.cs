using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using DarkSun.Content.Gff;
using DarkSun.Core.World;

namespace DarkSun.Content.Graphics;

/// <summary>The shared head of a <c>BMP</c>, <c>ICON</c>, <c>TILE</c>, <c>PORT</c> or
/// <c>BMA</c> resource: a 4-byte value and a count of frames, each of which is a
/// 4-byte offset from the resource's first byte to that frame's own stream.</summary>
public sealed class Bitmap
{
    public static readonly GffTag BitmapType = GffTag.Parse("BMP ");
    public static readonly GffTag IconType = GffTag.Parse("ICON");
    public static readonly GffTag TileType = GffTag.Parse("TILE");
    public static readonly GffTag WallType = GffTag.Parse("WALL");
    public static readonly GffTag PortraitType = GffTag.Parse("PORT");
    public static readonly GffTag AnimationType = GffTag.Parse("BMA ");

    /// <summary>The chunk types whose resources share this head and this frame format.</summary>
    public static IReadOnlyList<GffTag> ImageTypes { get; } =
    [
        BitmapType, IconType, TileType, WallType, PortraitType, AnimationType,
    ];

    private Bitmap(uint leading, IReadOnlyList<BitmapFrame> frames)
    {
        Leading = leading;
        Frames = frames;
    }

    /// <summary>The four bytes before the frame count.</summary>
    public uint Leading { get; }
    public IReadOnlyList<BitmapFrame> Frames { get; }

    public static Bitmap Read(ReadOnlySpan<byte> resource)
    {
        if (resource.Length < 6)
        {
            throw new InvalidDataException("An image resource has at least 6 bytes.");
        }

        var count = BinaryPrimitives.ReadUInt16LittleEndian(resource[4..]);
        // Six head bytes come before the frame table. Three frames need at least 6 + 3 * 4 = 18
        // bytes, and a count of 0 reads no frames.
        if (6 + 4UL * count > (ulong)resource.Length)
        {
            throw new InvalidDataException(
                $"The frame table of {count} frames does not fit the resource.");
        }

        var frames = new BitmapFrame[count];
        for (var index = 0; index < count; index++)
        {
            var offset = BinaryPrimitives.ReadUInt32LittleEndian(resource[(6 + 4 * index)..]);
            // Only the frame's start is checked here. BitmapFrame.Read bounds-checks every byte it
            // reads after that.
            if (offset >= resource.Length)
            {
                throw new InvalidDataException($"Frame {index} starts outside the resource.");
            }
            frames[index] = BitmapFrame.Read(resource[(int)offset..]);
        }
        return new Bitmap(BinaryPrimitives.ReadUInt32LittleEndian(resource), frames);
    }

    /// <summary>
    /// The unsigned cast sends a negative index past the range check, so it returns null instead of
    /// throwing.
    /// </summary>
    public BitmapFrame? Frame(int index) => (uint)index < Frames.Count ? Frames[index] : null;
}

/// <summary>One span of a decoded frame: <see cref="Pixels"/> starts at
/// <see cref="Row"/> and <see cref="Column"/> and runs along that row.</summary>
public readonly record struct BitmapSpan(int Row, int Column, byte[] Pixels);

/// <summary>One frame, decoded out of its own byte stream: its width and height, then
/// rows of spans up to a <c>0xFF</c> row byte.</summary>
public sealed record BitmapFrame(int Width, int Height, IReadOnlyList<BitmapSpan> Spans)
{
    private const byte EndOfFrame = 0xFF;

    /// <summary>Bit 15 of a span's header: the last span on its row.</summary>
    private const ushort LastSpanInRow = 0x8000;

    public static BitmapFrame Read(ReadOnlySpan<byte> frame)
    {
        Need(frame, 0, 4);
        var width = BinaryPrimitives.ReadUInt16LittleEndian(frame);
        var height = BinaryPrimitives.ReadUInt16LittleEndian(frame[2..]);
        var spans = new List<BitmapSpan>();
        var at = 4;

        while (true)
        {
            // Each row starts with a row byte, and 0xFF ends the frame. Rows can therefore only be
            // numbered 0 to 254.
            Need(frame, at, 1);
            var row = frame[at++];
            if (row == EndOfFrame)
            {
                break;
            }
            ushort header;
            do
            {
                Need(frame, at, 4);
                header = BinaryPrimitives.ReadUInt16LittleEndian(frame[at..]);
                // The third header byte is the span's decoded pixel count, and the fourth is the
                // number of encoded bytes after the header.
                var skip = frame[at + 2];
                var length = frame[at + 3];
                at += 4;
                Need(frame, at, length);
                // Bits 0 to 14 of the header give the starting column.
                var column = header & ~LastSpanInRow;
                var pixels = Expand(frame.Slice(at, length), skip);
                // The check uses the decoded length. A span at column 10 with 6 pixels needs a
                // width of at least 16.
                if (row >= height || column + pixels.Length > width)
                {
                    throw new InvalidDataException(
                        $"Span at row {row}, column {column} lies outside the {width}x{height} frame.");
                }
                spans.Add(new BitmapSpan(row, column, pixels));
                at += length;
            }
            while ((header & LastSpanInRow) == 0);
        }
        return new BitmapFrame(width, height, spans);
    }

    /// <summary>A span's body is runs, each led by a count byte: an odd count repeats
    /// the one byte after it <c>(count >> 1) + 1</c> times, an even count copies that
    /// many bytes.</summary>
    private static byte[] Expand(ReadOnlySpan<byte> encoded, int pixelCount)
    {
        var pixels = new byte[pixelCount];
        var at = 0;
        var runs = 0;
        // Count byte 5 repeats the next byte 3 times. Count byte 4 copies the next 3 bytes as they
        // are.
        while (runs < encoded.Length)
        {
            var count = encoded[runs++];
            var length = (count >> 1) + 1;
            // This is checked before writing, so no run can write past the declared pixel count.
            if (at + length > pixelCount)
            {
                throw new InvalidDataException("A span decodes to more pixels than it declares.");
            }
            if ((count & 1) != 0)
            {
                Need(encoded, runs, 1);
                pixels.AsSpan(at, length).Fill(encoded[runs++]);
            }
            else
            {
                Need(encoded, runs, length);
                encoded.Slice(runs, length).CopyTo(pixels.AsSpan(at));
                runs += length;
            }
            at += length;
        }
        // The runs must fill the declared count exactly, not merely stay within it.
        if (at != pixelCount)
        {
            throw new InvalidDataException($"A span decodes to fewer pixels than it declares.");
        }
        return pixels;
    }

    /// <summary>A frame viewed as a picture: the sum of its spans over empty pixels,
    /// drawn in file order.</summary>
    public IndexedImage ToImage()
    {
        var image = new IndexedImage(Width, Height);
        foreach (var span in Spans)
        {
            image.Draw(span);
        }
        return image;
    }

    private static void Need(ReadOnlySpan<byte> bytes, int at, int length)
    {
        if (at + length > bytes.Length)
        {
            throw new InvalidDataException("Frame stream truncated.");
        }
    }
}
