/*
 * Holds 4 × 11 × 12 = 528 bytes, but only the first two bytes of each record, a little-endian
 * short kind, are read or written. Offset throws on an out-of-range slot or record; for example,
 * slot 1 record 2 is at 132 + 24 = 156.
 */
using System;
using System.Buffers.Binary;

namespace DarkSun.Core.World.PartyScreens;

/// <summary>
/// The party's action records: four members' eleven 12-byte records, the first
/// field a kind.
/// </summary>
public sealed class PartyActionTable
{
    public const int Slots = 4;
    public const int Records = 11;
    public const int RecordSize = 12;
    private const int SlotSize = Records * RecordSize;

    private readonly byte[] _bytes = new byte[Slots * SlotSize];

    public short Kind(int slot, int record)
    {
        return BinaryPrimitives.ReadInt16LittleEndian(_bytes.AsSpan(Offset(slot, record)));
    }

    public void SetKind(int slot, int record, short kind)
    {
        BinaryPrimitives.WriteInt16LittleEndian(_bytes.AsSpan(Offset(slot, record)), kind);
    }

    public void Clear(int slot)
    {
        // An out-of-range slot is ignored here rather than thrown.
        if ((uint)slot >= Slots)
        {
            return;
        }

        for (int record = 0; record < Records; record++)
        {
            /// <summary>
            /// Only the kind is zeroed; the other ten bytes of each record keep their values.
            /// </summary>
            SetKind(slot, record, 0);
        }
    }

    private static int Offset(int slot, int record)
    {
        if ((uint)slot >= Slots || (uint)record >= Records)
        {
            throw new ArgumentOutOfRangeException(nameof(slot), $"No action record {record} of slot {slot}.");
        }

        return (slot * SlotSize) + (record * RecordSize);
    }
}
