namespace DarkSun.Core.World;

/// <summary>
/// Every path that writes the effect table one record at a time: applying an effect,
/// removing it by type or by serial number, and moving an actor's effects onto a new
/// handle. The record-block writers live in <see cref="EffectTable"/>; this shapes
/// the record each one composes and states the order each one checks in.
/// </summary>
public sealed class ActorEffects : IEffectReferences
{
    /// <summary>
    /// An effect with neither sign has no finite countdown. The engine's own sentinel.
    /// </summary>
    private const int NoDuration = -9999;

    /// <summary>The timed script-invocation event.</summary>
    private const byte ExpiryEvent = 7;

    private const int TableCapacity = 192;

    public ActorEffects(EffectTable table, IEffectServices? services)
    {
        Table = table;
        Services = services;
    }

    public EffectTable Table { get; }

    /// <summary>Null while the world cannot expire, re-derive combat, visualise or recurse.</summary>
    public IEffectServices? Services { get; set; }

    public ActorConditions Conditions(short actor) => ActorConditions.Of(Table, actor);

    /// <summary>
    /// Command 67 (<c>ApplyEffect</c>): checks free space and acceptance, then inserts
    /// the record. A negative kind removes the type instead, zero is a no-op.
    /// </summary>
    public void ApplyChecked(short actor, short source, short parameter, sbyte kind, int duration, byte auxiliary)
    {
        // Kind 0 does nothing. A negative kind removes type -kind, so -5 removes type 5.
        if (kind == 0) return;
        if (kind < 0) RemoveKind(actor, (byte)-kind);
        else if (Table.Count != TableCapacity && Services!.Accepts(actor, source, kind))
            Insert(actor, source, parameter, kind, duration, auxiliary);
    }

    public void RemoveKind(short actor, EffectKind kind) => RemoveKind(actor, (byte)kind);

    /// <summary>
    /// Adds the effect to the actor's records: a negative kind removes instead, and a
    /// full table takes nothing. A negative duration becomes the record's countdown;
    /// otherwise an expiry is scheduled for the new serial number.
    /// </summary>
    public void Insert(short actor, short source, short parameter, sbyte kind, int duration, byte auxiliary)
    {
        if (kind < 0) RemoveKind(actor, (byte)-kind);
        else if (Table.Count != TableCapacity)
        {
            // The new record opens at the actor's lower bound, at the front of its block.
            int owner = Table.LowerBound(actor);

            byte serial = Table.FirstUnusedSerial(actor);
            Table.Open(owner);
            Table.Write(owner, actor, source, parameter, (byte)kind, serial, 0, auxiliary);

            // A negative duration d stores countdown (byte)-d and schedules nothing, so -30 stores
            // 30. Zero or more schedules an expiry at Due(duration).
            if (duration < 0 || duration == NoDuration) Table.SetCountdown(owner, (byte)-duration);
            else Services!.ScheduleExpiry(Due(duration), actor, serial);
        }
    }

    /// <summary>
    /// Removes the actor's record with the given serial number.
    /// </summary>
    public bool RemoveSerial(short actor, byte serial)
    {
        // A miss can land outside the actor's block. It returns false without touching Services.
        int owner = Table.FindSerial(actor, serial);
        if (Table.Owner(owner) != actor || owner >= Table.Count) return false;
        // BeforeRemove sees the record still in the table. The serial is read before RemoveAt
        // shifts the slot.
        Services!.BeforeRemove(actor, unchecked((sbyte)Table.Kind(owner)));
        byte removedSerial = Table.Serial(owner);
        Table.RemoveAt(owner);
        Services.CancelExpiry(actor, removedSerial);
        Services.Recalculate(actor);
        return true;
    }

    /// <summary>
    /// Command 66 (<c>RemoveEffect</c>); loops past the removal so a duplicate is
    /// gone too.
    /// </summary>
    public void RemoveKind(short actor, byte kind)
    {
        bool removed = false;
        bool again;
        do
        {
            again = false;
            int owner = Table.FindKind(actor, kind);

            // After a removal the index stays put, because RemoveAt shifts the next record into
            // this slot.
            while (Table.Owner(owner) == actor && owner < Table.Count)
            {
                if (Table.Kind(owner) == kind)
                {
                    Services!.BeforeRemove(actor, kind);
                    byte serial = Table.Serial(owner);
                    Table.RemoveAt(owner);
                    Services.CancelExpiry(actor, serial);
                    // again forces a fresh FindKind pass, so a record of the same kind that the
                    // scan did not reach is also removed.
                    removed = again = true;
                }
                else owner++;
            }
        }
        while (again);

        // Recalculate runs once per call, and only when something was removed.
        if (removed) Services!.Recalculate(actor);
    }

    /// <summary>
    /// Moves every effect of <paramref name="oldHandle"/> onto <paramref name="newHandle"/>,
    /// one record at a time: removed from the old owner's block, then inserted into the
    /// new owner's.
    /// </summary>
    public void Rewrite(short oldHandle, short newHandle)
    {
        Span<byte> record = stackalloc byte[10];
        int oldIndex;

        // LowerBound is recomputed every pass because each removal and insertion shifts indices.
        while ((oldIndex = Table.LowerBound(oldHandle)) < Table.Count && Table.Owner(oldIndex) == oldHandle)
        {
            // The record is copied before RemoveAt overwrites the slot.
            Table.Record(oldIndex).CopyTo(record);
            Table.RemoveAt(oldIndex);
            int index = Table.LowerBound(newHandle);
            Table.Open(index);
            Table.Store(index, record);
            // The stored bytes still name the old owner until SetOwner rewrites it.
            Table.SetOwner(index, newHandle);
        }

        // Timed events are re-owned once, after every record has moved.
        Services!.RewriteTimedOwners(oldHandle, newHandle);
    }

    /// <summary>
    /// The clock tick an effect of <paramref name="duration"/> expires at, with
    /// truncated division of the clock.
    /// </summary>
    private int Due(int duration)
    {
        sbyte divisor = Services!.ClockDivisor;

        // A zero divisor and int.MinValue / -1 both fault the division.
        if (divisor == 0 || (divisor == -1 && Services.Clock == int.MinValue))
            throw new Scripting.ScriptFatalException("The clock division faults.");

        // For example, clock 1000, divisor 4 and duration 30 give tick 280.
        return Services.Clock / divisor + duration;
    }
}
