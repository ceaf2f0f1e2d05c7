/*
 * Cuts one frame out of an image resource's bytes in place, reading the first four bytes as the
 * total size, the word at 4 as the frame count and the four-byte slots from offset 6 as frame
 * offsets. Frame bytes move first, then the size, count and slots are rewritten, and last the
 * removed slot is squeezed out of the table.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace DarkSun.Content.Graphics;

/// <summary>Cuts one frame out of an image resource's raw little-endian bytes.</summary>
public static class BitmapFrameRemoval
{
    private const int CountAt = 4;
    private const int TableAt = 6;
    private const int SlotSize = 4;

    /// <summary>Removes the frame at <paramref name="frame"/>, closing the gap its bytes
    /// leave and dropping its slot from the frame table. A frame number past the last
    /// frame leaves the bytes untouched.</summary>
    public static void Remove(byte[] resource, int frame)
    {
        ArgumentNullException.ThrowIfNull(resource);

        var count = Word(resource, CountAt);
        var last = (short)(count - 1);
        // A count of 0 makes last -1, and any negative frame becomes a ushort above last, so both
        // return with the bytes unchanged.
        if (last < 0 || (ushort)frame > (ushort)last)
        {
            return;
        }

        var removed = (ushort)frame;
        var total = Dword(resource, 0);
        var removedBytes = total;
        // The last frame's cut runs from its offset to the total size; any other frame's cut runs
        // to the next frame's offset, and everything from there slides down over it.
        if (removed != last)
        {
            var next = Dword(resource, SlotAt(removed + 1));
            removedBytes = next;
            Move(resource, Dword(resource, SlotAt(removed)), next, total - next);
        }

        removedBytes -= Dword(resource, SlotAt(removed));
        total -= removedBytes;
        SetDword(resource, 0, total);
        SetWord(resource, CountAt, (ushort)(count - 1));

        // Every old slot loses four bytes for the table slot about to go, and slots after the
        // removed frame also lose the cut. Example: offsets 18, 30, 50 and total 70, removing
        // frame 1: the cut is 20, the slots become 14, 26, 26 and the total 50, and the slot shift
        // below then leaves 14, 26.
        for (var index = 0; index < count; index++)
        {
            var offset = Dword(resource, SlotAt(index)) - SlotSize;
            SetDword(resource, SlotAt(index), index > removed ? offset - removedBytes : offset);
        }

        var slot = (uint)SlotAt(removed);
        Move(resource, slot, slot + SlotSize, total - (slot + SlotSize));
        // Takes four from the 32-bit size one 16-bit half at a time: a low word below 4 wraps, and
        // one is borrowed from the high word.
        var declared = Word(resource, 0);
        var remainder = (ushort)(declared - SlotSize);
        SetWord(resource, 0, remainder);
        if (declared < SlotSize)
        {
            SetWord(resource, 2, (ushort)(Word(resource, 2) - 1));
        }
    }

    private static int SlotAt(int slot) => TableAt + SlotSize * slot;

    private static void Move(byte[] resource, uint to, uint from, uint length)
    {
        if (length == 0)
        {
            return;
        }
        if ((ulong)to + length > (uint)resource.Length || (ulong)from + length > (uint)resource.Length)
        {
            throw new InvalidDataException(
                "The image resource's size or frame offsets lie outside its bytes.");
        }
        Array.Copy(resource, from, resource, to, length);
    }

    private static ushort Word(byte[] resource, int at) =>
        BinaryPrimitives.ReadUInt16LittleEndian(Bytes(resource, at, 2));

    private static uint Dword(byte[] resource, int at) =>
        BinaryPrimitives.ReadUInt32LittleEndian(Bytes(resource, at, 4));

    private static void SetWord(byte[] resource, int at, ushort value) =>
        BinaryPrimitives.WriteUInt16LittleEndian(Bytes(resource, at, 2), value);

    private static void SetDword(byte[] resource, int at, uint value) =>
        BinaryPrimitives.WriteUInt32LittleEndian(Bytes(resource, at, 4), value);

    private static Span<byte> Bytes(byte[] resource, int at, int length)
    {
        if ((uint)at > (uint)resource.Length || (long)at + length > resource.Length)
        {
            throw new InvalidDataException("The image resource's frame table lies outside its bytes.");
        }
        return resource.AsSpan(at, length);
    }
}
