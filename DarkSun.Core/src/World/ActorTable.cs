/*
 * Keeps the actor records in one fixed byte array of 320 records of 32 bytes, and reads or writes
 * each field at a fixed offset in little-endian order. Every per-actor accessor goes through
 * Record, which checks the id and returns that actor's 32-byte span. The constructor keeps the
 * caller's array as the backing store, and Load later copies new contents into that same array.
 * ShiftVisibleIndices walks the raw array over all records at once.
 */
using System.Buffers.Binary;
using DarkSun.Core.Scripting;

namespace DarkSun.Core.World;

/// <summary>
/// The 320×32-byte actor table.  Its records hold position, animation,
/// bitmap, anchor and flag fields; bytes without an accessor are kept as
/// they are.
/// </summary>
public sealed class ActorTable
{
    /// <summary>
    /// Record layout: flags at byte 0 and visible index at 1–2. Sprite origin is at 3–6, anchor at
    /// 7–8, cached position at 9–12, Z at 13 and state at 14. Bitmap slot is at 15–16, frame at 17,
    /// size at 18–19 and animation state at 20. Animation is at 21–22, command at 23, bitmap id at
    /// 24–25, template at 26–27 and animation tick at 28–31.
    /// </summary>
    private const int FlagsAt = 0;
    private const int AnimationAt = 21;
    private const int CommandAt = 23;
    private const int TemplateAt = 26;
    private const int AnimationTickAt = 28;

    public const int RecordSize = 32;
    public const int Capacity = 320;

    /// <summary>
    /// This is the array passed to the constructor, not a copy, so the caller and the table see
    /// each other's writes.
    /// </summary>
    private readonly byte[] _records;

    public byte Flags(int actor) => Record(actor)[FlagsAt];

    public void SetFlags(int actor, byte flags) => Record(actor)[FlagsAt] = flags;

    public short Animation(int actor)
        => BinaryPrimitives.ReadInt16LittleEndian(Record(actor).Slice(AnimationAt));

    public void SetAnimation(int actor, short animation)
        => BinaryPrimitives.WriteInt16LittleEndian(Record(actor).Slice(AnimationAt), animation);

    public byte Command(int actor) => Record(actor)[CommandAt];

    public void SetCommand(int actor, byte command) => Record(actor)[CommandAt] = command;

    /// <summary>
    /// The tick fills the record's last four bytes, 28 to 31.
    /// </summary>
    public uint AnimationTick(int actor)
        => BinaryPrimitives.ReadUInt32LittleEndian(Record(actor).Slice(AnimationTickAt));

    public void SetAnimationTick(int actor, uint tick)
        => BinaryPrimitives.WriteUInt32LittleEndian(Record(actor).Slice(AnimationTickAt), tick);

    public short Template(int actor)
        => BinaryPrimitives.ReadInt16LittleEndian(Record(actor).Slice(TemplateAt));

    public void SetTemplate(int actor, short template)
        => BinaryPrimitives.WriteInt16LittleEndian(Record(actor).Slice(TemplateAt), template);

    public (short X, short Y) SpriteOrigin(int actor)
        => (BinaryPrimitives.ReadInt16LittleEndian(Record(actor).Slice(3)),
            BinaryPrimitives.ReadInt16LittleEndian(Record(actor).Slice(5)));

    /// <summary>
    /// Read as signed, so a stored 0xFF gives -1.
    /// </summary>
    public sbyte Z(int actor) => (sbyte)Record(actor)[13];

    /// <summary>Signed blit width and height.</summary>
    public (sbyte Width, sbyte Height) BitmapSize(int actor)
        => ((sbyte)Record(actor)[18], (sbyte)Record(actor)[19]);

    /// <summary>
    /// Written unsigned but read back signed by BitmapSize, so a width of 200 reads as -56.
    /// </summary>
    public void SetBitmapSize(int actor, byte width, byte height)
    {
        Record(actor)[18] = width;
        Record(actor)[19] = height;
    }

    public short BitmapSlot(int actor)
        => BinaryPrimitives.ReadInt16LittleEndian(Record(actor).Slice(15));

    public void SetBitmapSlot(int actor, short slot)
        => BinaryPrimitives.WriteInt16LittleEndian(Record(actor).Slice(15), slot);

    public byte BitmapFrame(int actor) => Record(actor)[17];

    public void SetBitmapFrame(int actor, byte frame) => Record(actor)[17] = frame;

    public byte AnimationState(int actor) => Record(actor)[20];

    public void SetAnimationState(int actor, byte state) => Record(actor)[20] = state;

    public ushort BitmapId(int actor)
        => BinaryPrimitives.ReadUInt16LittleEndian(Record(actor).Slice(24));

    public void SetAnchor(int actor, sbyte x, sbyte y)
    {
        Record(actor)[7] = (byte)x;
        Record(actor)[8] = (byte)y;
    }

    public ActorTable(byte[] records)
    {
        // The array must be exactly 320 × 32 = 10240 bytes, and a null array throws before the
        // length check.
        ArgumentNullException.ThrowIfNull(records);
        if (records.Length != Capacity * RecordSize)
        {
            throw new ArgumentException(
                $"The actor table is {Capacity} records of {RecordSize} bytes.", nameof(records));
        }

        _records = records;
    }

    public void Load(ReadOnlySpan<byte> records)
    {
        // A wrong length throws before any byte is copied, so the table is never left partly
        // loaded.
        if (records.Length != Capacity * RecordSize)
        {
            throw new ArgumentException(
                $"The actor table is {Capacity} records of {RecordSize} bytes.", nameof(records));
        }

        // The copy goes into the existing array, so anyone holding that array sees the new
        // records.
        records.CopyTo(_records);
    }

    public ReadOnlySpan<byte> Records => _records;

    /// <summary>The actor's cached map-coordinate position (record bytes 9–12).</summary>
    public (ushort X, ushort Y) CachedPosition(int actor)
    {
        Span<byte> record = this.Record(actor);
        return (BinaryPrimitives.ReadUInt16LittleEndian(record.Slice(9)),
                BinaryPrimitives.ReadUInt16LittleEndian(this.Record(actor).Slice(11)));
    }

    public void SetCachedPosition(int actor, ushort x, ushort y)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(this.Record(actor).Slice(9), x);
        BinaryPrimitives.WriteUInt16LittleEndian(this.Record(actor).Slice(11), y);
    }

    /// <summary>The actor's visible-object table index (record bytes 1–2).</summary>
    public short VisibleIndex(int actor)
        => BinaryPrimitives.ReadInt16LittleEndian(this.Record(actor).Slice(1));

    /// <summary>
    /// Moves every actor's visible-object index in <c>[from, to)</c> by
    /// <paramref name="delta"/>.
    /// </summary>
    public void ShiftVisibleIndices(int from, int to, int delta)
    {
        // The stored index is read unsigned, so a stored -1 compares as 65535. For example, with
        // from 3, to 10 and delta -1, index 5 becomes 4 while index 10 stays as it is. The new
        // value wraps in 16 bits, so index 0 shifted by -1 is stored as 0xFFFF.
        for (int actor = 0; actor < Capacity; actor++)
        {
            // This reads the array directly rather than through Record; actor stays below
            // Capacity, so every offset lies inside the array.
            int at = (actor * RecordSize) + 1;
            ushort index = BinaryPrimitives.ReadUInt16LittleEndian(this._records.AsSpan(at));
            if (index >= from && index < to)
            {
                BinaryPrimitives.WriteUInt16LittleEndian(
                    this._records.AsSpan(at), unchecked((ushort)unchecked(index + delta)));
            }
        }
    }

    public void SetVisibleIndex(int actor, short index)
        => BinaryPrimitives.WriteInt16LittleEndian(this.Record(actor).Slice(1), index);

    /// <summary>Whether the movement flag (record bit 5) is set.</summary>
    public bool IsMoving(int actor) => (this.Flags(actor) & 0x20) != 0;

    /// <summary>The whole 32-byte record, for bookkeeping the table owns.</summary>
    public Span<byte> RecordBytes(int actor) => this.Record(actor);

    /// <summary>Copies one 32-byte record over another.</summary>
    public void CopyRecord(int from, int to) => this.Record(from).CopyTo(this.Record(to));

    /// <summary>
    /// Filling with 255 makes every signed 16-bit field read -1, including the visible index and
    /// the bitmap slot.
    /// </summary>
    public void Fill(int actor, byte value) => this.Record(actor).Fill(value);

    /// <summary>
    /// The actor's 32-byte record; an id outside the table is a fatal script error.
    /// </summary>
    private System.Span<byte> Record(int actor)
    {
        // The unsigned cast turns a negative id into a large value, so one comparison rejects both
        // negative ids and ids of 320 or more.
        if ((uint)actor >= Capacity)
        {
            throw new ScriptFatalException(
                $"Actor {actor} lies outside the actor table.");
        }

        // For example, actor 3 spans bytes 96 to 127 of the array.
        return this._records.AsSpan(actor * RecordSize, RecordSize);
    }

    /// <summary>
    /// The two bytes are read signed, matching the sbyte values SetAnchor writes.
    /// </summary>
    public (sbyte Left, sbyte Top) Anchor(int actor) => ((sbyte)this.Record(actor)[7], (sbyte)this.Record(actor)[8]);

    public void SetSpriteOrigin(int actor, short x, short y)
    {
        BinaryPrimitives.WriteInt16LittleEndian(this.Record(actor).Slice(3), x);
        BinaryPrimitives.WriteInt16LittleEndian(this.Record(actor).Slice(5), y);
    }
    public byte State(int actor) => this.Record(actor)[14];
}
