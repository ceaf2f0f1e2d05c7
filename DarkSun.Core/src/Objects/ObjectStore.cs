using System.Buffers.Binary;
using DarkSun.Core.Scripting;
using DarkSun.Core.Text;
using DarkSun.Core.World;

namespace DarkSun.Core.Objects;

/// <summary>
/// The object system, from TSetObjectField/TGetObjectField in Scene.cs: a game
/// object is a handle into a three-byte catalog (object kind, object index), and
/// a field access dispatches on that kind and reads the record in the pool the
/// kind names. Kind 1 is a combatant.
/// </summary>
public sealed class ObjectStore : IScriptObjects
{
    /// <summary>No object; EWorldGameObjects::NoObject.</summary>
    public const int NoObject = 9_999;

    /// <summary>Local object handles; NWigs' INPUT_OBJECTS capacity of 320.</summary>
    public const int ActorHandles = 320;

    /// <summary>
    /// The combatant field holding each object's external id, read by the
    /// negative selectors of the handle search.
    /// </summary>
    public const int ExternalIdField = 72;

    /// <summary>The ready-items link field.</summary>
    public const int ReadyLink = 77;

    /// <summary>The weapon link field.</summary>
    public const int WeaponLink = 78;

    /// <summary>The pack link field.</summary>
    public const int PackLink = 79;

    /// <summary>An item's quantity field.</summary>
    public const int ItemQuantityField = 82;

    /// <summary>The handles a search walks.</summary>
    public const int SearchedHandles = 320;

    public ObjectStore(ObjectLayout layout, byte[] catalog, IReadOnlyList<byte[]> pools)
    {
        Layout = layout ?? throw new ArgumentNullException(nameof(layout));
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        ArgumentNullException.ThrowIfNull(pools);
        // The list is copied into a fresh array, so later changes to the caller's list leave the
        // pool set alone; the byte arrays themselves are shared, not cloned.
        _pools = [.. pools];
        if (_pools.Length != 5)
            throw new ArgumentException("An object store has five pools.", nameof(pools));
    }

    /// <summary>The five object pools, one per kind (kind - 1).</summary>
    public byte[] Pool(ObjectKind kind) => _pools[(byte)kind - 1];

    /// <summary>The handle catalog, updated in place so mirrors never go stale.</summary>
    public ReadOnlySpan<byte> Catalog => _catalog;

    /// <summary>Restores an image onto the store's existing buffers.</summary>
    /// <remarks>
    /// A pool the store has not loaded yet takes a copy of the image's buffer;
    /// a loaded one is overwritten in place.
    /// </remarks>
    public void Load(ReadOnlySpan<byte> catalog, IReadOnlyDictionary<ObjectKind, byte[]> pools)
    {
        ArgumentNullException.ThrowIfNull(pools);
        // An image shorter than the catalog leaves the remaining entries as they were; a longer
        // one is cut to the catalog's size.
        catalog[..Math.Min(catalog.Length, _catalog.Length)].CopyTo(_catalog);
        foreach (var (kind, buffer) in pools)
        {
            // A loaded pool keeps its own array, so spans and Memory views taken from it stay
            // valid after a load. Only the image's first live.Length bytes are copied, and a
            // shorter image leaves the pool's tail untouched.
            var live = _pools[(byte)kind - 1];
            if (live is not null)
                buffer.AsSpan(0, Math.Min(buffer.Length, live.Length)).CopyTo(live);
            else
                _pools[(byte)kind - 1] = (byte[])buffer.Clone();
        }
    }

    /// <summary>The layout loaded from SSI.DAT.</summary>
    public ObjectLayout Layout { get; }

    /// <summary>
    /// Set when a traversal's cursor wrapped past the handle pool end, or its
    /// selector matched nothing and let the cursor run off the catalog.
    /// </summary>
    public bool TraversalOverflowed { get; internal set; }

    /// <summary>The catalog size.</summary>
    public int Count => _catalog.Length / CatalogEntrySize;

    /// <summary>The handle that doubles as the reference target.</summary>
    public const int ReferenceHandle = 520;

    /// <summary>Item 22's next-item field.</summary>
    public const byte NextItemType = 22;

    /// <summary>
    /// Observes each field access: the kind and record the field lives in and
    /// the field's byte offset there.
    /// </summary>
    internal Action<ObjectKind, int, int>? AccessObserver { get; set; }

    /// <summary>TSetObjectField's status at 34CD:617F: 0 OK, -1 field unset, -2 no object.</summary>
    public int LastError { get; internal set; }

    /// <summary>
    /// The record field the last access reached — load or store alike.
    /// </summary>
    public (ObjectKind Kind, int Index, int Offset)? LastField { get; internal set; }

    /// <summary>TGetObjectType: the stored type of the last field located.</summary>
    public byte LastType { get; internal set; }

    /// <summary>The catalog entry at a handle, without bounds policy.</summary>
    public (ObjectKind Kind, int Index) Entry(int handle)
    {
        // Each entry is three bytes: the kind byte, then a little-endian signed 16-bit record
        // index. Handle 7 lives at bytes 21..23.
        var at = Handle(handle) * CatalogEntrySize;
        return ((ObjectKind)_catalog[at], BinaryPrimitives.ReadInt16LittleEndian(_catalog.AsSpan(at + 1)));
    }

    /// <summary>Writes a catalog entry.</summary>
    public void SetEntry(int handle, ObjectKind kind, int index)
    {
        _catalog[Handle(handle) * CatalogEntrySize] = (byte)kind;
        // Handle() on the line above has already range-checked this handle, so the unchecked
        // multiply here stays inside the catalog.
        BinaryPrimitives.WriteInt16LittleEndian(_catalog.AsSpan((handle * CatalogEntrySize) + 1), (short)index);
    }

    /// <summary>Clears the handle catalog.</summary>
    public void ClearCatalog() => Array.Clear(_catalog);

    /// <summary>Clears a handle's kind.</summary>
    public void ClearKind(int handle) => _catalog[Handle(handle) * CatalogEntrySize] = 0;

    /// <summary>Writes a handle's record index.</summary>
    public void SetIndex(int handle, int index) =>
        BinaryPrimitives.WriteInt16LittleEndian(_catalog.AsSpan(Handle(handle) * CatalogEntrySize + 1), (short)index);

    /// <summary>Copies one catalog entry over another.</summary>
    public void CopyEntry(int from, int to)
    {
        _catalog.AsSpan(Handle(from) * CatalogEntrySize, CatalogEntrySize)
            .CopyTo(_catalog.AsSpan(Handle(to) * CatalogEntrySize, CatalogEntrySize));
    }

    /// <inheritdoc />
    // NWigs searches by external identifiers and advances through the object
    // catalog. Restart cases begin at handle zero; continue cases pass the
    // previous result as their initial cursor.
    public int Find(int id)
    {
        var cursor = 0;
        return Next(ref cursor, id);
    }

    /// <inheritdoc />
    public int Next(ref int cursor, int selector)
    {
        // Only the low 16 bits count, so 0xFFFE is selector -2.
        selector = (short)selector;
        if (selector >= 0)
        {
            // A non-negative selector is the handle itself. It also ends the traversal, because
            // the cursor is pushed to the end.
            cursor = ActorHandles;
            return selector;
        }
        // A negative selector is matched against each occupied handle's external id field. The
        // cursor stops one past the match, so the next call resumes there.
        while (cursor < ActorHandles)
        {
            var handle = cursor++;
            if (Entry(handle).Kind != ObjectKind.None &&
                (short)ReadField(handle, ExternalIdField) == selector)
                return handle;
        }
        cursor = ActorHandles;
        return NoObject;
    }

    /// <summary>
    /// The first handle at or after from carrying the id. A start of 9999 or
    /// above, as an unsigned word, restarts at handle zero.
    /// </summary>
    public int NextWithExternalId(int start, int id)
    {
        // The start is read as an unsigned word, so -1 becomes 65535 and, like 9999, restarts the
        // scan at handle 0.
        var from = (ushort)start < NoObject ? (ushort)start : 0;
        for (var handle = from; handle < ActorHandles; handle++)
        {
            if (Entry(handle).Kind == ObjectKind.None ||
                ReadField(handle, ExternalIdField) != (short)id)
                continue;
            return handle;
        }
        return NoObject;
    }

    /// <summary>
    /// TGetObjectField's accessor chain: each field's value is the object the
    /// next field is read from. This is the load path; WritePath is the store's.
    /// </summary>
    public int Read(int obj, ReadOnlySpan<byte> fields)
    {
        // assert(FieldCount > 0) at cc:TGetObjectField.
        if (fields.Length == 0) throw new ScriptUnsupportedException(
            "An empty object field path reads past its fields in the original.");
        return ReadPath(obj, fields, fields.Length);
    }

    /// <summary>Reads the chain over a path prefix with no cursor or header.</summary>
    public int ReadPath(int obj, ReadOnlySpan<byte> fields, int count)
    {
        var current = obj;
        var n = 0;
        // The body runs before the test, so at least one field is read whatever count is. A chain
        // stops early at the first field that leaves LastError nonzero, and returns that field's
        // value.
        do { current = ReadField((short)current, fields[n++]); } while (LastError == 0 && n < count);
        return current;
    }

    /// <summary>Writes a value through the path's final field.</summary>
    public void WritePath(int obj, ReadOnlySpan<byte> fields, int value)
    {
        // Every field but the last resolves the owner, and the last field is the one written. A
        // missing owner or a failed step writes nothing.
        var owner = ReadPath(obj, fields, fields.Length - 1);
        if (LastError == 0 && owner != NoObject) WriteField((short)owner, fields[^1], value);
    }

    /// <inheritdoc />
    public void Write(int obj, ReadOnlySpan<byte> fields, int value)
    {
        switch (fields.Length)
        {
            case 0: throw new ScriptUnsupportedException(
                "An empty object field path writes past its fields in the original.");
            case 1: WriteField(obj, fields[0], value); break;
            default: WritePath(obj, fields, value); break;
        }
    }

    /// <summary>
    /// TGetObjectFieldValue: one field's value, or — for a declared reference
    /// field — the referenced object's handle. The value is just another object
    /// handle, so the read chains. Object 520 doubles as the reference target.
    /// </summary>
    public int ReadField(int obj, int field)
    {
        var located = Locate(obj, field);
        // On failure Locate has already set LastError to -1 or -2, and the read yields 0.
        if (located is not (var pool, var b, var type)) return 0;
        // An inline value reads as its own address.
        if (type >= 128)
        {
            LastError = 0;
            // The result packs the kind into the top byte and the pool position below it. Kind 2
            // at position 0x1234 gives 0x02001234.
            return InlineAddress(Entry(obj).Kind, b);
        }
        var value = ReadValue(pool.AsSpan(b), type);
        // Define_Field_Ref: a declared object reference reads back as the target
        // object's handle, through the gReferenceObject table — never the value
        // itself (DarkSunStyle.md).
        if (ObjectLayout.IsReference(type))
        {
            // The type byte doubles as the target's kind, and the value is its record index. Each
            // reference read overwrites handle 520, so only the most recent one is live.
            SetEntry(ReferenceHandle, (ObjectKind)type, (short)value);
            value = ReferenceHandle;
        }
        LastError = 0;
        return value;
    }

    // GetInlineTextField's kind<<24 | position, from Scene.cs.

    /// <summary>Packs a pool position the way EncodeInlineAddress does.</summary>
    public static int InlineAddress(ObjectKind kind, int position) =>
        ((byte)kind << AddressKindShift) | position;

    /// <summary>
    /// A string-pool reference's text: the bytes at its position up to and not
    /// including the zero terminator, or to the pool's end when there is none.
    /// </summary>
    public byte[] InlineText(int address)
    {
        // An address carries its kind in bits 24..31 and its pool position in bits 0..23. Only
        // kinds 1 to 5 name a pool.
        var kind = (ObjectKind)(byte)(address >> AddressKindShift);
        var pool = (byte)kind is >= 1 and <= 5 ? Pool(kind) : null;
        var at = address & AddressPositionMask;
        if (pool is null || at >= pool.Length)
            throw new ScriptFatalException(
                $"Inline text address 0x{address:X} lies outside its pool.");
        var span = pool.AsSpan(at);
        var end = span.IndexOf((byte)0);
        // Without a terminator, the text runs to the end of the pool.
        return (end < 0 ? span : span[..end]).ToArray();
    }

    /// <summary>An inline field's address as a mutable view over its pool bytes.</summary>
    /// <remarks>An address outside its kind's pool faults.</remarks>
    public Memory<byte> InlineMemory(int address)
    {
        var kind = (ObjectKind)(byte)(address >> AddressKindShift);
        var pool = (byte)kind is >= 1 and <= 5 ? Pool(kind) : null;
        var at = address & AddressPositionMask;
        if (pool is null || at >= pool.Length)
            throw new ScriptFatalException(
                $"Inline field address 0x{address:X} lies outside its pool.");
        return pool.AsMemory(at);
    }

    /// <summary>
    /// A record field by offset rather than by field: the DTM tile at
    /// GetTileData + tileOffset.
    /// </summary>
    /// <remarks>
    /// Two-byte words only: the type table's byte width is no guide here. LastField
    /// records the field byte the read reached.
    /// </remarks>
    public int ReadWordAt(int obj, int offset)
    {
        // NoObject is checked before Entry because 9999 may lie past the catalog, where Entry
        // throws.
        if (obj == NoObject || obj is < 0 || Entry(obj).Kind == ObjectKind.None)
        {
            LastError = -2;
            return 0;
        }
        var (kind, index) = Entry(obj);
        var pool = Pool(kind) ?? throw new ScriptUnsupportedException(
            $"The {kind} pool is not loaded.");
        // The bound is the pool, not the record, so an offset past the stride reads into later
        // records. With stride 100, index 3 and offset 10, the word is read at bytes 310..311.
        var at = index * Layout.Stride(kind) + offset;
        // A word past the pool reads the adjacent structure in the original.
        if (index < 0 || offset < 0 || at + 2 > pool.Length)
            throw new ScriptFatalException(
                $"Object {obj} ({kind} {index}) offset {offset} lies outside its pool.");
        AccessObserver?.Invoke(kind, index, offset);
        LastField = (kind, index, offset);
        return BinaryPrimitives.ReadInt16LittleEndian(pool.AsSpan(at));
    }

    /// <summary>A record field of any width, by object kind and record index.</summary>
    public int RecordValue(ObjectKind kind, int index, int field)
    {
        var at = RecordAt(kind, index, field, out var type);
        return ReadValue(Pool(kind)!.AsSpan(at), type);
    }

    /// <summary>
    /// Reads a field's value with the width its type byte names: 1, 2 or 4 bytes.
    /// </summary>
    private static int ReadValue(ReadOnlySpan<byte> at, byte type) =>
        ObjectLayout.Width(type) switch
        {
            2 => BinaryPrimitives.ReadInt16LittleEndian(at),
            4 => BinaryPrimitives.ReadInt32LittleEndian(at),
            _ => (sbyte)at[0],
        };

    private static void WriteValue(Span<byte> at, byte type, int value)
    {
        switch (ObjectLayout.Width(type))
        {
            case 2: BinaryPrimitives.WriteInt16LittleEndian(at, (short)value); break;
            case 4: BinaryPrimitives.WriteInt32LittleEndian(at, value); break;
            // Widths 1 and anything unexpected store one byte, so the value is truncated to its
            // low 8 bits. ReadValue sign-extends it back.
            default: at[0] = (byte)value; break;
        }
    }

    /// <summary>The write counterpart of RecordValue, with the same width rule.</summary>
    public void SetRecordValue(ObjectKind kind, int index, int field, int value)
    {
        var at = RecordAt(kind, index, field, out var type);
        WriteValue(Pool(kind)!.AsSpan(at), type, value);
    }

    /// <summary>A field's pool offset and stored type, for an object-less access (TSG_AND).</summary>
    private int RecordAt(ObjectKind kind, int index, int field, out byte type)
    {
        type = Layout.Type(field);
        var offset = Layout.Offset(kind, field);
        var pool = Pool(kind) ?? throw new ScriptUnsupportedException(
            $"The {kind} pool is not loaded.");
        var at = index * Layout.Stride(kind) + offset;
        // A field past its object's stride walks into the next record in the
        // original; past the pool it is not mapped.
        if (offset < 0 || index < 0 || at + ObjectLayout.Width(type) > pool.Length)
            throw new ScriptFatalException(
                $"Record {index} of {kind} has no field {field} inside its pool.");
        return at;
    }

    /// <summary>
    /// The stored type of a game field; a field outside the table's 99 entries
    /// is unsupported.
    /// </summary>
    public byte FieldType(int field) =>
        field is >= 0 and < 99 ? Layout.Type(field) :
            throw new ScriptUnsupportedException($"Object field {field} has no type in the table.");

    /// <inheritdoc />
    public int Search(ObjectSearchQuery query) => new ObjectSearch(this).Run(query);

    /// <summary>
    /// Writes one field. An inline field (type 128 and up) takes a copy of its
    /// width from the inline field the value addresses.
    /// </summary>
    public void WriteField(int obj, int field, int value)
    {
        var located = Locate(obj, field);
        if (located is not (var pool, var b, var type)) return;
        if (type >= 128)
        {
            var width = ObjectLayout.Width(type);
            // The value must be an inline address: positive, with a kind byte of 1 to 5. Values of
            // 0 or below, or with any other top byte, are refused before any pool is touched.
            var kind = (ObjectKind)(byte)(value >> AddressKindShift);
            if (value <= 0 || (byte)kind is < 1 or > 5)
                throw new ScriptUnsupportedException(
                    $"Object field {field} is inline text; the value {value} is not the " +
                    "address of another inline field.");
            // InlineMemory faults first if the position lies outside its pool. Only after that is
            // the copy's width checked against the bytes left from there.
            var from = InlineMemory(value).Span;
            if (width > from.Length)
                throw new ScriptFatalException(
                    $"Inline field copy of {width} bytes runs past the source pool.");
            from[..width].CopyTo(pool.AsSpan(b, width));
            LastError = 0;
            return;
        }

        WriteValue(pool.AsSpan(b), type, value);
        LastError = 0;
    }

    /// <summary>
    /// GET_OBJECT_NAME: a combatant's name, the bytes of its record's name field
    /// up to the first zero; empty for anything that is not a loaded combatant.
    /// </summary>
    public byte[] NameString(int obj)
    {
        // The unsigned compare also turns negative handles away. A handle outside the catalog, a
        // non-combatant or an unloaded pool each give an empty name.
        if ((uint)obj >= (uint)Count || Entry(obj).Kind != ObjectKind.Combatant ||
            Pool(ObjectKind.Combatant) is not { } pool)
            return [];
        // The name field is 16 bytes at offset 40 of the record. A name without a zero byte
        // returns all 16 bytes.
        var name = pool.AsSpan(Entry(obj).Index * Layout.Stride(ObjectKind.Combatant) +
            CombatNameOffset, CombatNameLength);
        var end = name.IndexOf((byte)0);
        return (end < 0 ? name : name[..end]).ToArray();
    }

    private const int CombatNameOffset = 40;
    private const int CombatNameLength = 16;

    private const int CatalogEntrySize = 3;

    private const int AddressKindShift = 24;
    private const int AddressPositionMask = 0xFFFFFF;
    private readonly byte[] _catalog;
    private readonly byte[][] _pools;

    /// <summary>
    /// Player party membership and slot order.
    /// </summary>
    public PartyRoster Party { get; } = new();

    /// <summary>SetObjectField's FreeItem per-object member: the loader head in the original, 9999 (no slot).</summary>
    public int FreeItemRecord { get; set; } = 9999;

    private int Handle(int handle)
    {
        // Casting to uint folds negative handles into the same range test, so -1 faults like Count
        // does.
        if ((uint)handle >= (uint)Count)
            throw new ScriptFatalException($"Object handle {handle} lies outside the catalog.");
        return handle;
    }

    /// <summary>
    /// Resolves (object, field) to its owning pool, position and stored type,
    /// setting status -2 on a missing object and -1 on an unset field.
    /// </summary>
    private (byte[] Pool, int Position, byte Type)? Locate(int obj, int field)
    {
        // The checks run in this order so that 9999 and negative objects report -2 without
        // touching the catalog.
        if (obj == NoObject || obj is < 0 || Entry(obj).Kind == ObjectKind.None)
        {
            LastError = -2;
            return null;
        }
        var (kind, index) = Entry(obj);
        var type = Layout.Type(field);
        // LastType is set even when the field turns out to be unset for this kind.
        LastType = type;
        var offset = Layout.Offset(kind, field);
        // A field the kind's table leaves unset has no offset.
        if (offset == -1) { LastError = -1; return null; }
        // The whole record, not just the field, must fit in the pool. With stride 64 and index 2,
        // the pool needs at least 192 bytes, and the field's offset plus its width must stay
        // within 64.
        var stride = Layout.Stride(kind);
        var pool = Pool(kind) ?? throw new ScriptUnsupportedException(
            $"The {kind} pool is not loaded.");
        // The record must lie inside the pool and the field inside its record.
        if (index < 0 || (index + 1) * stride > pool.Length || offset + ObjectLayout.Width(type) > stride)
            throw new ScriptFatalException(
                $"Object {obj} ({kind} {index}) field {field} lies outside its pool.");
        AccessObserver?.Invoke(kind, index, offset);
        LastField = (kind, index, offset);
        return (pool, (index * stride) + offset, type);
    }
}
