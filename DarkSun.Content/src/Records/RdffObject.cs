namespace DarkSun.Content.Records;

/// <summary>An RDFF object chunk whose typed payloads are meaningful and whose metadata is preserved.</summary>
public sealed record RdffObject(
    int Id,
    CombatantRecord? Combatant,
    CharacterRecord? Character,
    IReadOnlyList<ItemRecord> Items,
    IReadOnlyList<RdffRecord> Layout)
{
    /// <summary>The payload that marks a typed record's slot: an empty payload of its own, so a record
    /// that was already empty in the chunk is not taken for a slot.</summary>
    private static readonly byte[] Slot = new byte[0];

    /// <summary>Extract the known payload blocks while keeping their exact chain metadata.</summary>
    public static RdffObject Read(int id, ReadOnlySpan<byte> chunk)
    {
        CombatantRecord? combatant = null;
        CharacterRecord? character = null;
        var items = new List<ItemRecord>();
        var layout = new List<RdffRecord>();
        foreach (var record in RdffChain.Parse(chunk))
        {
            // Only the first combatant with a 58-byte payload and the first character with a
            // 71-byte payload become typed. Later ones stay raw in the layout.
            if (record.Action != RdffRecord.EndAction && record.Type == RdffRecord.CombatantType && combatant is null && record.Payload.Length == 58)
            {
                combatant = CombatantRecord.Read(record.Payload);
                // The slot payload marks the record for ToChunk to refill.
                layout.Add(record with { Payload = Slot });
            }
            else if (record.Action != RdffRecord.EndAction && record.Type == RdffRecord.CharacterType && character is null && record.Payload.Length == 71)
            {
                character = CharacterRecord.Read(record.Payload);
                layout.Add(record with { Payload = Slot });
            }
            else if (record.Action != RdffRecord.EndAction && record.Type == RdffRecord.ItemType && record.Payload.Length == ItemRecord.Size)
            {
                items.Add(ItemRecord.Read(record.Payload));
                layout.Add(record with { Payload = Slot });
            }
            else layout.Add(record);
        }
        return new(id, combatant, character, items, layout);
    }

    /// <summary>Serialize the supplied typed data into its existing chain layout.</summary>
    public byte[] ToChunk()
    {
        // Items fill item slots in list order, one per slot.
        var items = Items.GetEnumerator();
        var pc = Combatant;
        var pcc = Character;
        var records = new List<RdffRecord>(Layout.Count);
        foreach (var record in Layout)
        {
            // End records and records that are not slots pass through untouched.
            if (record.Action == RdffRecord.EndAction || record.Payload != Slot) { records.Add(record); continue; }
            // Clearing pc means only the first combatant slot gets the record.
            if (record.Type == RdffRecord.CombatantType && pc is not null) { records.Add(record with { Payload = pc.ToBytes() }); pc = null; }
            else if (record.Type == RdffRecord.CharacterType && pcc is not null) { records.Add(record with { Payload = pcc.ToBytes() }); pcc = null; }
            else if (record.Type == RdffRecord.ItemType && items.MoveNext()) records.Add(record with { Payload = items.Current.ToBytes() });
            else records.Add(record);
        }
        // Extra items throw. With fewer items, the remaining item slots stay empty.
        if (items.MoveNext()) throw new InvalidOperationException("More items than item blocks.");
        return RdffChain.Encode(records);
    }
}
