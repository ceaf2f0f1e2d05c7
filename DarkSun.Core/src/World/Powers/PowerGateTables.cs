/*
 * Holds three byte ranges copied from the executable and reads fixed-layout fields from them:
 * 18-byte visual rows, a psychic area with a per-type record index and 12-byte resistance records,
 * and 8-byte special entries. A read outside a table returns 0 instead of throwing.
 */
using System;

namespace DarkSun.Core.World.Powers
{
    public sealed class PowerGateTables
    {
        private const int VisualAt = 0x4_1c10, VisualLength = 0x1000;
        private const int PsychicAt = 0x4_3850, PsychicLength = 0x400;
        private const int SpecialsAt = 0x4_4f90, SpecialsLength = 0x200;
        private const int RowSize = 18, ClassTable = 168, RecordTable = 210, RecordSize = 12;

        private readonly byte[] _visual, _psychic, _specials;

        public PowerGateTables(byte[] visual, byte[] psychic, byte[] specials)
        {
            _visual = visual;
            _psychic = psychic;
            _specials = specials;
        }

        /// <summary>
        /// A slice is cut short when the executable ends inside it, and only a start at or past the
        /// end throws.
        /// </summary>
        public static PowerGateTables FromExecutable(byte[] exe)
        {
            byte[] Slice(int at, int length)
                => at < exe.Length ? exe.AsSpan(at, Math.Min(length, exe.Length - at)).ToArray()
                : throw new System.IO.InvalidDataException("The executable is too short for the power gate tables.");
            return new PowerGateTables(Slice(VisualAt, VisualLength), Slice(PsychicAt, PsychicLength), Slice(SpecialsAt, SpecialsLength));
        }

        public byte VisualByte(int row, int offset) => At(_visual, RowSize * row + offset);
        public byte VisualType(int row) => At(_visual, RowSize * row + 2);

        public byte ResistanceRecord(int type) => At(_psychic, ClassTable + type);
        /// <summary>
        /// Little-endian 16-bit masks fill the record's first bytes and byte values start at offset
        /// 8, so record 1, slot 2 reads masks at 226 and 227 and its value at 232.
        /// </summary>
        public ushort ResistanceMask(int record, int slot)
            => (ushort)(At(_psychic, RecordTable + RecordSize * record + 2 * slot) | At(_psychic, RecordTable + RecordSize * record + 2 * slot + 1) << 8);
        public byte ResistanceValue(int record, int slot) => At(_psychic, RecordTable + 8 + RecordSize * record + slot);

        public byte SpecialKind(int special) => At(_specials, 8 * special + 5);
        public byte SpecialCost(int special) => At(_specials, 8 * special + 1);

        /// <summary>
        /// Returns the held array itself, so a caller's writes change later reads.
        /// </summary>
        public byte[] VisualSlice() => _visual;

        private static byte At(byte[] table, int at) => (uint)at < (uint)table.Length ? table[at] : (byte)0;
    }
}
