using System.Buffers.Binary;
using DarkSun.Core.Objects;

namespace DarkSun.Core.World.Combat;

/// <summary>Power descriptors, power classes, mask-limited levels and the startup power-class masks from the executable.</summary>
public sealed class ExecutablePowerTable : IPowerTable
{
    /// <summary>
    /// 196 rows of 0x20 bytes make the 6 272-byte descriptor table that FromRecords demands.
    /// </summary>
    const int TableAt = 0x41F70, RecordSize = 0x20, Powers = 196, FirstPsionic = 138;
    /// <summary>
    /// Each school mask is read as four bytes at the start of a 7-byte row. Class ids are biased by
    /// 128, so signed ids -128..127 map to slots 0..255, 1024 bytes in all.
    /// </summary>
    const int SchoolMasksAt = 0x4512D, SchoolStride = 7,
              ClassMasksAt = 0x3D518, ClassMaskSpan = 128;
    /// <summary>
    /// 0x41F40 + 0x30 = 0x41F70 = TableAt, so the header sits directly before the descriptors;
    /// DescriptorOffset relies on this.
    /// </summary>
    const int HeaderAt = 0x41F40, HeaderSize = 0x30, PsionicAt = 0x44F90, PsionicSize = 1378;
    private readonly byte[] _records, _schoolMasks, _classMasks;

    /// <summary>
    /// Zeroed until WithBlocks installs real blocks, so ProjectileImage and PsionicRecordByte read
    /// 0 before that.
    /// </summary>
    byte[] _header = new byte[HeaderSize], _psionic = new byte[PsionicSize];

    /// <summary>
    /// Absent masks become zeroes, so ClassMask and SchoolMask read 0 and Level returns 0.
    /// </summary>
    ExecutablePowerTable(byte[] records, byte[]? schoolMasks = null, byte[]? classMasks = null)
    { _records = records; _schoolMasks = schoolMasks ?? new byte[Powers * SchoolStride]; _classMasks = classMasks ?? new byte[1024]; }

    /// <summary>The unpacked character records, used for caster levels.</summary>
    public ObjectStore? Objects { get; set; }

    /// <summary>Offset of a descriptor row, counted from the start of the header block.</summary>
    public static int DescriptorOffset(int power) => HeaderSize + power * RecordSize;

    /// <summary>Builds a table from its 6 272 raw bytes without the executable.</summary>
    public static ExecutablePowerTable FromRecords(byte[] records, byte[]? schoolMasks = null, byte[]? classMasks = null)
        => records.Length == Powers * RecordSize ? new ExecutablePowerTable(records.ToArray(), schoolMasks?.ToArray(), classMasks?.ToArray())
           : throw new ArgumentException($"The table is {Powers} records of {RecordSize} bytes.", nameof(records));

    /// <summary>Reads the DOS executable.</summary>
    public static ExecutablePowerTable FromExecutable(byte[] exe)
    {
        // The class-mask window and the header lie below TableAt, so the first test covers them
        // too.
        if (TableAt + Powers * RecordSize > exe.Length || PsionicAt + PsionicSize > exe.Length || SchoolMasksAt + Powers * SchoolStride > exe.Length)
            throw new InvalidDataException("The executable is too short for the power table.");
        // The window starts 128 × 4 = 512 bytes before ClassMasksAt, so class id 0 lands exactly
        // at ClassMasksAt.
        var startup = exe.AsSpan(ClassMasksAt - ClassMaskSpan * 4, 1024).ToArray();
        // Slots for class ids 0..19 (bytes 512..591) take the start-up values in place of the
        // image bytes.
        for (int i = 0; i < StartupClassMasks.Length; i++)
            BinaryPrimitives.WriteUInt32LittleEndian(startup.AsSpan((i + ClassMaskSpan) * 4), StartupClassMasks[i]);
        // Every block is copied, so the table shares no memory with the executable array.
        return new ExecutablePowerTable(exe.AsSpan(TableAt, Powers * RecordSize).ToArray(),
            exe.AsSpan(SchoolMasksAt, Powers * SchoolStride).ToArray(), startup)
            .WithBlocks(exe.AsSpan(HeaderAt, HeaderSize).ToArray(), exe.AsSpan(PsionicAt, PsionicSize).ToArray());
    }

    /// <summary>The power-class mask of a character class, classes outside the table have none.</summary>
    public uint ClassMask(int classId) => classId + ClassMaskSpan is >= 0 and < 256
        ? BinaryPrimitives.ReadUInt32LittleEndian(_classMasks.AsSpan((classId + ClassMaskSpan) * 4)) : 0;

    /// <summary>The school mask of a power, 0 outside the table.</summary>
    public uint SchoolMask(int power) => (uint)power < 196
        ? BinaryPrimitives.ReadUInt32LittleEndian(_schoolMasks.AsSpan(power * SchoolStride)) : 0;

    /// <summary>Row of a power.</summary>
    public ReadOnlySpan<byte> Record(int power) => (uint)power < 196
        ? _records.AsSpan(power * RecordSize, RecordSize)
        : throw new DarkSun.Core.Scripting.ScriptUnsupportedException($"Power {power} is outside the descriptor table.");

    /// <summary>Power level, the highest level among the classes that may cast it and hold its school.</summary>
    public int Level(int caster, int power)
    {
        // Throws unless Objects was set.
        var rec = new CombatRecords(Objects ?? throw new DarkSun.Core.Scripting.ScriptUnsupportedException("The caster level needs the object store (ExecutablePowerTable.Objects).")).CharacterOf(caster);
        var school = BinaryPrimitives.ReadUInt32LittleEndian(_schoolMasks.AsSpan(power * SchoolStride));
        int level = 0;
        // The record holds three class slots at 0x21..0x23, with their levels at 0x24..0x26.
        for (int c = 0; c < 3; c++)
        {
            sbyte id = (sbyte)rec[0x21 + c];
            // An empty slot is skipped. When byte 0x18 is 1, a second or third class whose level
            // is at or above the first class's level is skipped too.
            if (id == 0 || (c > 0 && rec[0x18] == 1 && (sbyte)rec[0x24 + c] >= (sbyte)rec[0x24]))
                continue;
            // An sbyte plus 128 is always 0..255, so this read never leaves the 1024 bytes.
            uint classes = BinaryPrimitives.ReadUInt32LittleEndian(_classMasks.AsSpan((id + ClassMaskSpan) * 4));
            // Only bits 2..20 count. For example, school 0x10 and class 0x12 share 0x10 and
            // qualify; school 0x02 and class 0x12 share only bit 1 and do not.
            if ((school & classes & 0x1FFFFCu) != 0)
                level = Math.Max(level, (sbyte)rec[0x24 + c]);
        }
        // 0 when no class slot qualifies.
        return level;
    }

    /// <summary>Installs the projectile reel and the psionic table of an executable image.</summary>
    public ExecutablePowerTable WithBlocks(byte[] header, byte[] psionic) { _header = header ?? _header; _psionic = psionic ?? _psionic; return this; }

    /// <summary>Projectile reel of a requested image.</summary>
    public int ProjectileImage(int selector) => (uint)(selector * 3 + 1) < _header.Length ? BinaryPrimitives.ReadUInt16LittleEndian(_header.AsSpan(selector * 3)) : 0;

    /// <summary>One byte of a psionic power record.</summary>
    public byte PsionicRecordByte(int power, int offset) => (uint)(power * 8 + offset) < _psionic.Length ? _psionic[power * 8 + offset] : (byte)0;

    /// <summary>Overwrites one descriptor byte in the table.</summary>
    public void Patch(int power, int offset, byte value) => _records[power * RecordSize + offset] = value;

    /// <summary>The art table tested by the condition predicate is not located in the image.</summary>
    public bool DoublesReach(int condition) => throw new DarkSun.Core.Scripting.ScriptUnsupportedException("The condition table of sub_8C76F is not located in the executable image.");

    /// <summary>The 20 masks set during start-up.</summary>
    internal static readonly uint[] StartupClassMasks = { 0, 6, 0xA, 0x12, 0x22, 0x42, 0x82, 0x102, 0x202, 0x400, 0x800,
        0x1001, 0x2000, 0x4002, 0x8002, 0x10002, 0x20002, 0x40000, 0x80001, 0x100002 };
}
