namespace DarkSun.Core.Objects;

using System.Buffers.Binary;
using DarkSun.Core.Scripting;

/// The three object pools and the §8.3 newspooled-object search.
///
/// The search serves four callers: the object creator, `Newspooledobben`, `RecptFind` and
/// the loader's copy step (spec §8.3). Slots zero to four are the party column and never
/// belong to the pool, so the search starts at slot five. Reclamation runs only when no
/// slot is free.
public sealed class RecordPools(ObjectStore store)
{
    private const int ItemSize = 21;
    private const int CombatSize = 58;
    private const int CharacterSize = 71;
    private const int FirstFreeSlot = 5;
    private const int CombatSlots = 42;
    private const int CharacterSlots = 17;
    private const short Unset = 9999;
    private const int None = -1;
    private const int ItemLink = 4;
    private const int ItemOwner = 8;
    private const int ItemSecond = 12;
    private const int ItemPriority = 16;
    private const int CombatCharacter = 4;
    private const int CombatExternalId = 6;
    private const int CombatAfterStatus = 8;
    private const int CombatPriority = 32;
    private const int CombatFlags = 33;
    private const byte NonPartyFlag = 32;
    private const int CombatQuantity = 28;
    private const int CombatFacing = 56;
    private const int CharacterBaseHitPoints = 8;
    private const int CharacterTemplate = 16;
    private const int ItemSlotByte = 17;

    private int _difficulty = 1;

    public int ItemFreeHead
    {
        get => store.FreeItemRecord;
        set => store.FreeItemRecord = value;
    }

    public int CombatSlot { get; set; }

    public int ReclaimBudget { get; set; }

    public int Difficulty
    {
        // A wired source wins. The stored value defaults to level 1, which is the unscaled 100
        // percent.
        get => DifficultySource?.Invoke() ?? _difficulty;
        set => _difficulty = value;
    }

    /// Difficulty is game-state bb+424 and the loader reads it live, so once the game is
    /// wired the hit-point scale follows the save's value. The store word is only the
    /// fallback for callers without one, and it is still set so that store-level tests
    /// keep working.
    public Func<int>? DifficultySource { get; set; }

    public IReclaimer Reclaimer { get; set; } = NoReclaimer.Instance;

    /// The item head after the script's RecptSub, which was the first one to run.
    public void RebuildItemList()
    {
        // 9999 ends the chain. With no free record the head stays 9999 and PopItem reports an
        // empty list.
        ItemFreeHead = Unset;
        // Unlike ClearItemSecondWords, a missing item pool throws here instead of counting as zero
        // records.
        var records = (store.Pool(ObjectKind.Item) ?? throw new ScriptUnsupportedException("The Item pool is not loaded.")).Length / ItemSize;
        // Walking downwards and pushing each free record leaves the lowest free index at the head,
        // so PopItem hands out ascending slots.
        for (var index = records - 1; index >= 0; index--)
        {
            var record = Record(ObjectKind.Item, index, ItemSize);
            // A zero word 0 is the free mark that ReleaseItem writes.
            if (BinaryPrimitives.ReadInt16LittleEndian(record) != 0)
                continue;
            BinaryPrimitives.WriteInt16LittleEndian(record[ItemLink..], (short)ItemFreeHead);
            ItemFreeHead = index;
        }
    }

    /// The second half of RecptSub: every item slot's second link is zeroed. RebuildItemList
    /// had to leave it alone when the free list could not be built.
    public void ClearItemSecondWords()
    {
        var records = (store.Pool(ObjectKind.Item)?.Length ?? 0) / ItemSize;
        for (var index = 0; index < records; index++)
            BinaryPrimitives.WriteInt16LittleEndian(Record(ObjectKind.Item, index, ItemSize)[ItemSecond..], 0);
    }

    public int PopItem()
    {
        var index = ItemFreeHead;
        if (index == Unset)
            return Unset;
        var record = Record(ObjectKind.Item, index, ItemSize);
        ItemFreeHead = BinaryPrimitives.ReadInt16LittleEndian(record[ItemLink..]);
        // The taken record's link becomes 9999 so it no longer points into the free chain.
        BinaryPrimitives.WriteInt16LittleEndian(record[ItemLink..], Unset);
        return index;
    }

    public void ReleaseItem(int index)
    {
        var record = Record(ObjectKind.Item, index, ItemSize);
        BinaryPrimitives.WriteInt16LittleEndian(record[ItemLink..], (short)ItemFreeHead);
        BinaryPrimitives.WriteInt16LittleEndian(record, 0);
        ItemFreeHead = index;
    }

    public short ItemNext(int index) => BinaryPrimitives.ReadInt16LittleEndian(Record(ObjectKind.Item, index, ItemSize)[ItemLink..]);

    public void SetItemNext(int index, short next) => BinaryPrimitives.WriteInt16LittleEndian(Record(ObjectKind.Item, index, ItemSize)[ItemLink..], next);

    /// Item byte 17, WearItem's cursed slot flags.
    public byte ItemSlot(int index) => Record(ObjectKind.Item, index, ItemSize)[ItemSlotByte];

    public void SetItemSlot(int index, byte slot) => Record(ObjectKind.Item, index, ItemSize)[ItemSlotByte] = slot;

    /// The character behind a combat slot, or null when the slot has none.
    public int? CharacterOf(int combatSlot)
    {
        var character = BinaryPrimitives.ReadUInt16LittleEndian(Record(ObjectKind.Combatant, combatSlot, CombatSize)[4..]);
        // Read unsigned, so 9999 and any negative word, such as -1 read as 65535, count as no
        // character.
        return character >= Unset ? null : character;
    }

    public void StartHitPoints(int combatSlot, int character)
    {
        BinaryPrimitives.WriteInt16LittleEndian(Record(ObjectKind.Combatant, combatSlot, CombatSize),
            BinaryPrimitives.ReadInt16LittleEndian(Record(ObjectKind.Character, character, CharacterSize)[CharacterBaseHitPoints..]));
    }

    public short Facing(int combatSlot) => BinaryPrimitives.ReadInt16LittleEndian(Record(ObjectKind.Combatant, combatSlot, CombatSize)[CombatFacing..]);

    /// DeletePartyObj's free: a released combat slot's alive flag is cleared, which is how
    /// the far list learns that nothing is there.
    public void ReleaseCombat(int slot)
    {
        var record = Record(ObjectKind.Combatant, slot, CombatSize);
        // Word 6 is the word TakeCombatSlot tests for zero and ReleaseCharacter tests for
        // liveness.
        BinaryPrimitives.WriteInt16LittleEndian(record[6..], 0);
    }

    /// The free the save path does at offset 16 after the script's own ones. It is skipped
    /// while a live combat slot still refers to the character (spec §8.4).
    public void ReleaseCharacter(int index)
    {
        // The scan includes party slots 0 to 4, so a live party combatant also keeps its
        // character.
        for (var slot = 0; slot < CombatSlots; slot++)
        {
            var other = Record(ObjectKind.Combatant, slot, CombatSize);
            if (BinaryPrimitives.ReadInt16LittleEndian(other[6..]) == 0)
                continue;
            if (BinaryPrimitives.ReadInt16LittleEndian(other[CombatCharacter..]) == index)
                return;
        }
        // Zero at offset 16 is the empty mark TakeCharacterSlot looks for.
        BinaryPrimitives.WriteInt16LittleEndian(Record(ObjectKind.Character, index, CharacterSize)[16..], 0);
    }

    /// The newspooled-object search. `priority` ratchets from zero upwards as reclamation
    /// frees more, which is how the create routine's own doubling loop shows up in one
    /// routine here. `source` lets the character path reserve the shape it will copy into.
    public int Select(int requestedSlot, int priority, int kind, ReadOnlySpan<byte> source)
    {
        var high = 0;
        var spare = -1;
        int result;
        do
        {
            result = kind switch
            {
                1 => TakeItem(),
                2 => TakeCombatSlot(requestedSlot),
                4 => TakeCharacterSlot(requestedSlot, source, ref spare),
                _ => int.MinValue,
            };
            // int.MinValue marks a kind with no pool search, so it returns at once without
            // reclaiming. None only means the pool is full.
            if (result == int.MinValue)
                return None;
            // Reclaim at the current level only while another attempt is left. Priority 2 tries,
            // drops at level 0, tries, drops at level 1 and tries once more. Priority zero or
            // below makes one attempt and reclaims nothing.
            if (result == None && high < priority)
                Reclaimer.DropObjects(high, kind);
            high++;
        }
        while (result == None && high <= priority);
        return result;
    }

    /// Places a resource's record copy and patches its header. Returns false when nothing
    /// could be made space for, in which case the handle is cleared exactly as the script
    /// clears it (spec §8.4).
    public bool Copy(ReadOnlySpan<byte> source, RdffHeader header, int handle, int requestedSlot)
    {
        var (kind, _) = store.Entry(handle);
        // A negative budget means none is set yet. It is then read as a signed byte from the
        // source's priority field and kept for later copies until a caller changes it.
        if (ReclaimBudget < 0)
            ReclaimBudget = kind switch
            {
                ObjectKind.Item => (sbyte)Source(source, ItemSize)[16],
                ObjectKind.Combatant => (sbyte)Source(source, CombatSize)[32],
                _ => 0,
            };
        // Select matches this cast against 1, 2 and 4 for item, combat and character.
        var slot = Select(requestedSlot, ReclaimBudget, (byte)kind, source);
        if (slot == None)
        {
            // On failure the header keeps its old index.
            store.ClearKind(handle);
            return false;
        }
        switch (kind)
        {
            case ObjectKind.Combatant:
                CopyCombat(source, slot);
                break;
            case ObjectKind.Item:
                CopyItem(source, slot);
                break;
            case ObjectKind.Character:
                CopyCharacter(source, slot);
                break;
        }
        header.Index = (short)slot;
        store.SetIndex(handle, slot);
        return true;
    }

    private int TakeItem()
    {
        var taken = PopItem();
        if (taken == Unset)
            return None;
        var record = Record(ObjectKind.Item, taken, ItemSize);
        // A popped item starts with no owner and no link.
        BinaryPrimitives.WriteInt16LittleEndian(record[8..], Unset);
        BinaryPrimitives.WriteInt16LittleEndian(record[4..], Unset);
        return taken;
    }

    private int TakeCombatSlot(int requestedSlot)
    {
        var slot = None;
        // A requested slot up to four is used as given, occupied or not. Only larger values search
        // slots 5 to 41 for a zero word 6.
        if ((short)requestedSlot <= 4)
            slot = (short)requestedSlot;
        else
            for (var candidate = FirstFreeSlot; candidate < CombatSlots && slot == None; candidate++)
                if (BinaryPrimitives.ReadInt16LittleEndian(Record(ObjectKind.Combatant, candidate, CombatSize)[6..]) == 0)
                    slot = candidate;
        if (slot != None)
        {
            // ReserveOjb unsets weapon, effect 1 and effect 2. Unlike the battle controller
            // it leaves 14 and 16 alone, which the cross-file setup had just zeroed; the
            // restore routine later depends on those residues (spec §8.3, §11).
            var record = Record(ObjectKind.Combatant, slot, CombatSize);
            foreach (var offset in new[] { 8, 10, 12 })
                BinaryPrimitives.WriteInt16LittleEndian(record[offset..], Unset);
        }
        return slot;
    }

    private int TakeCharacterSlot(int requestedSlot, ReadOnlySpan<byte> source, ref int spare)
    {
        // Slot zero is the party column, whose character index there is the player object.
        if ((short)requestedSlot <= 4)
            return (short)requestedSlot;
        // A zero descriptor equals the empty mark, so it takes the first empty slot as an exact
        // match.
        var descriptor = BinaryPrimitives.ReadInt16LittleEndian(Source(source, CharacterSize)[16..]);
        var slot = None;
        for (var candidate = FirstFreeSlot; candidate < CharacterSlots && slot == None; candidate++)
        {
            var index = BinaryPrimitives.ReadInt16LittleEndian(Record(ObjectKind.Character, candidate, CharacterSize)[16..]);
            if (index == descriptor)
                slot = candidate;
            else if (index == 0 && spare == None)
                spare = candidate;
        }
        if (slot != None)
            return slot;
        // RecptFind remembers the first empty shape but only uses it once the scan has
        // finished, so an exact match anywhere still wins over an earlier empty one.
        return spare;
    }

    private void CopyCombat(ReadOnlySpan<byte> source, int slot)
    {
        // Only a copy updates CombatSlot. Select alone leaves it unchanged.
        CombatSlot = slot;
        var record = Record(ObjectKind.Combatant, slot, CombatSize);
        Source(source, CombatSize).CopyTo(record);
        // These words are set after the copy because CopyTo brings in the resource's own values.
        BinaryPrimitives.WriteInt16LittleEndian(record[4..], Unset);
        foreach (var offset in new[] { 10, 8, 12 })
            BinaryPrimitives.WriteInt16LittleEndian(record[offset..], Unset);
        // A slot above four is an enemy, and the paths that set that flag are the ones that
        // read it: NewFarObject, the hostility scan and the actor sorter.
        if (slot > 4)
            record[33] |= 0x20;
        // Unlike TakeCombatSlot, the copy path also unsets 14 and 16.
        BinaryPrimitives.WriteInt16LittleEndian(record[14..], Unset);
        BinaryPrimitives.WriteInt16LittleEndian(record[16..], Unset);
        if (record[28] == 0)
            record[28] = 1;
    }

    private void CopyItem(ReadOnlySpan<byte> source, int slot)
    {
        var record = Record(ObjectKind.Item, slot, ItemSize);
        Source(source, ItemSize).CopyTo(record);
        BinaryPrimitives.WriteInt16LittleEndian(record[4..], Unset);
        BinaryPrimitives.WriteInt16LittleEndian(record[8..], Unset);
        // A resource-born item occupies no editor slot, which is what its slot word is for.
        BinaryPrimitives.WriteInt16LittleEndian(record[12..], 0);
    }

    private void CopyCharacter(ReadOnlySpan<byte> source, int slot)
    {
        var record = Record(ObjectKind.Character, slot, CharacterSize);
        Source(source, CharacterSize).CopyTo(record);
        // The party slots keep the resource's own hit points.
        if (slot <= 4)
            return;
        // The scale is live (spec §9.7): the save's difficulty global when wired, the
        // store word otherwise. Levels 1..4 give 100..250 percent of the template value.
        var hitPoints = BinaryPrimitives.ReadInt16LittleEndian(record[8..]);
        var scale = (short)((Difficulty - 1) * 50 + 100);
        // The product is kept in 16 bits, so base hit points above 131 wrap at level 4, and above
        // 327 even at level 1. Example: 40 at level 3 gives 40 * 200 / 100 = 80.
        var product = (short)(hitPoints * scale);
        BinaryPrimitives.WriteInt16LittleEndian(record[8..], (short)(product / 100));
    }

    private static ReadOnlySpan<byte> Source(ReadOnlySpan<byte> source, int size) =>
        source.Length < size ? throw new ScriptFatalException($"A resource record of {source.Length} bytes is shorter than its pool record of {size}.") : source[..size];

    private Span<byte> Record(ObjectKind kind, int index, int size)
    {
        var pool = store.Pool(kind) ?? throw new ScriptUnsupportedException($"The {kind} pool is not loaded.");
        var offset = index * size;
        // A missing pool is reported as unsupported, but an index outside the pool as fatal.
        if (index < 0 || offset + size > pool.Length)
            throw new ScriptFatalException($"{kind} record {index} lies outside its pool.");
        return pool.AsSpan(offset, size);
    }
}
