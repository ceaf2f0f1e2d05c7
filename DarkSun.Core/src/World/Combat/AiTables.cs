using System;
using System.Buffers.Binary;
using System.IO;

namespace DarkSun.Core.World.Combat;

/// <summary>
/// The executable's AI tables: the per-power weight bytes, the special
/// power rows keyed by character special code, the item classes the
/// supporting items pack, the power data block, the slot tables, and the
/// eleven innate powers a character may know.
/// </summary>
public sealed class AiTables
{
    private readonly byte[] _weights;
    private readonly byte[] _specials;
    private readonly byte[] _classes;
    private readonly byte[] _powerBlock;
    private readonly byte[] _innateIds;
    private readonly byte[] _innatePowers;
    private readonly byte[] _slotRows;
    private readonly byte[] _slotLimits;

    private AiTables(byte[] weights, byte[] specials, byte[] classes,
        byte[] powerBlock, byte[] innateIds, byte[] innatePowers,
        byte[] slotRows, byte[] slotLimits)
    {
        _weights = weights;
        _specials = specials;
        _classes = classes;
        _powerBlock = powerBlock;
        _innateIds = innateIds;
        _innatePowers = innatePowers;
        _slotRows = slotRows;
        _slotLimits = slotLimits;
    }

    /// <summary>
    /// Reads the tables from the executable image: power weights at 250448,
    /// special power rows at 250652, item-template classes at 264816, power
    /// and spell data at 282512, innate ids and powers at 298800 and
    /// 298811, slot rows from 298820 and slot limits at 298968.
    /// </summary>
    public static AiTables FromExecutable(byte[] exe)
    {
        // Each table is copied, so later changes to the image do not reach it. A table running
        // past the image's end throws instead of reading short.
        byte[] Slice(int at, int length)
        {
            if (at + length > exe.Length)
            {
                throw new InvalidDataException("The executable is too short for the AI tables.");
            }
            return exe.AsSpan(at, length).ToArray();
        }

        return new AiTables(
            Slice(WeightsAt, WeightsLength),
            Slice(SpecialsAt, SpecialsLength),
            Slice(ClassesAt, ClassesLength),
            Slice(PowerBlockAt, PowerBlockLength),
            Slice(InnateIdsAt, InnateCount),
            Slice(InnatePowersAt, InnateCount),
            Slice(SlotRowsAt - SlotRowsBefore, SlotRowsLength),
            Slice(SlotLimitsAt, SlotLimitsLength));
    }

    /// <summary>
    /// Every table is zero, so lookups return 0 until real tables are set.
    /// </summary>
    public static AiTables Empty { get; } = new(
        new byte[WeightsLength], new byte[SpecialsLength],
        new byte[ClassesLength], new byte[PowerBlockLength],
        new byte[InnateCount], new byte[InnateCount],
        new byte[SlotRowsLength], new byte[SlotLimitsLength]);

    /// <summary>
    /// The 11 innate ids are followed directly by their 11 powers, in matching order.
    /// </summary>
    public const int InnateCount = 11;

    private const int WeightsAt = 250448;
    private const int WeightsLength = 174;
    private const int SpecialsAt = 250652;
    private const int SpecialsLength = 90;
    private const int ClassesAt = 264816;
    private const int ClassesLength = 14;
    private const int PowerBlockAt = 282512;
    private const int PowerBlockLength = 1378;
    private const int InnateIdsAt = 298800;
    private const int InnatePowersAt = 298811;
    private const int InnateLength = InnateCount;
    private const int SpecialRecord = 8;
    private const int PowerRecordsAt = 412;
    private const int PowerRecord = 7;
    private const int SpecialChoices = 10;
    private const int SpellListsAt = 272;
    private const int SpellListRecord = 14;
    private const int DataSegmentAt = 297312;
    private const int SlotRowsAt = 298948;
    private const int SlotRowsBefore = 128;
    private const int SlotRowsLength = 256;
    private const int SlotLimitsAt = 298968;
    private const int SlotLimitsLength = 32;

    /// <summary>The signed weight byte of a power, 0 when out of range.</summary>
    public int Weight(int power) =>
        (uint)power >= (uint)_weights.Length ? 0 : (sbyte)_weights[power];

    /// <summary>The item class of a supporting item's category.</summary>
    public int ItemClass(int category) =>
        (uint)category >= (uint)_classes.Length ? 0 : _classes[category];

    /// <summary>The cost of one special power.</summary>
    public int SpecialCost(int special) => Read(_powerBlock, 1 + SpecialRecord * special);

    /// <summary>The power a special row yields for a roll of 0 to 9.</summary>
    public int SpecialPower(int special, int roll) =>
        Read(_specials, special * SpecialChoices + roll);
    /// <summary>
    /// Power records are 7 bytes starting at 412 in the power block, with the group at +0 and the
    /// kinds at +1.
    /// </summary>
    public int PowerGroup(int power) => Read(_powerBlock, PowerRecordsAt + PowerRecord * power);
    /// <summary>
    /// This shares 8-byte records with SpecialCost: cost at +1, upkeep at +2.
    /// </summary>
    public int UpkeepCost(int power) => Read(_powerBlock, 2 + SpecialRecord * power);
    public int PowerKinds(int power) => Read(_powerBlock, PowerRecordsAt + PowerRecord * power + 1);
    public int SpellListPower(int list, int slot)
    {
        int at = SpellListsAt + SpellListRecord * list + 2 * slot;
        // Out-of-range slots give int.MinValue, which no stored signed 16-bit value can equal.
        if (at < 0 || at + 1 >= _powerBlock.Length)
        {
            return int.MinValue;
        }
        return (short)(_powerBlock[at] | (_powerBlock[at + 1] << 8));
    }
    /// <summary>
    /// Read as a signed byte. Class 0 reads the byte at 298948.
    /// </summary>
    public int SlotRows(int classId) =>
        (uint)(classId + SlotRowsBefore) >= (uint)_slotRows.Length
            ? 0
            : (sbyte)_slotRows[classId + SlotRowsBefore];
    /// <summary>
    /// Limits are little-endian 16-bit values, two bytes per row, so rows run from 0 to 15.
    /// </summary>
    public int SlotLimit(int row) =>
        (uint)(row * 2 + 1) >= (uint)_slotLimits.Length
            ? 0
            : _slotLimits[row * 2] | (_slotLimits[row * 2 + 1] << 8);
    public static uint ClassMask(int classId) =>
        (uint)classId >= (uint)ExecutablePowerTable.StartupClassMasks.Length
            ? 0
            : ExecutablePowerTable.StartupClassMasks[classId];

    /// <summary>The innate power identifier of one innate table index.</summary>
    public int InnateId(int index) => Read(_innateIds, index);

    /// <summary>The power an innate table index corresponds with.</summary>
    public int InnatePower(int index) => Read(_innatePowers, index);

    /// <summary>
    /// Out-of-range reads give 0, which cannot be told apart from a stored 0.
    /// </summary>
    private static int Read(byte[] table, int at) =>
        (uint)at >= (uint)table.Length ? 0 : table[at];
}
