namespace DarkSun.Core.World.Time;

using System;

/// <summary>
/// The trimmed time spine: the clock reads, the expiry schedule and
/// the queue dispatch.
/// </summary>
public sealed class GameTime
{
    public GameTime(GameWorld world)
    {
        World = world ?? throw new ArgumentNullException(nameof(world));
        // The queue is built over this instance, so World and the host must be usable once
        // construction ends.
        Queue = new TimedEventQueue(this);
    }

    public GameWorld World { get; }
    public TimedEventQueue Queue { get; }

    /// <summary>Queue-0's raw permanent-property time. The Clock
    /// dispatcher adds the animation half as a separate queue-1 entry and
    /// has no synchronising merge (imperial.asm:18679-18691,46121-46137).</summary>
    public int Clock => RawClock(0);

    // Queue divisor variable (ds:7A24) and timer templates (imperial.asm
    // :30165,31053); the port slice scopes to the divisor-1/4 queue
    // separation, one selector state per queue.
    private readonly sbyte[] _divisors = [1, 4];

    /// <summary>Queue-0's divisor-1 realization window, shared by the
    /// queue 0 and Clock queued-effect handlers. Its owner is the
    /// display arena (sub_552D6 creates twelve 68-byte records;
    /// imperial.asm:13100; free index filter realize.cs:396).</summary>
    public QueuedEffectPool Pool { get; set; } = new(null, 0);
    /// <summary>
    /// The default host throws on every effect event, so dispatching those needs a real host.
    /// </summary>
    public ITimeHost Host { get; set; } = NullTimeHost.Instance;
    /// <summary>
    /// Queue 0's divisor, 1.
    /// </summary>
    public sbyte Divisor => _divisors[0];
    /// <summary>
    /// Only queues 0 and 1 exist; any other index throws.
    /// </summary>
    public sbyte DivisorOf(int queue) => _divisors[queue];

    /// <summary>A queue's raw counter: queue 0 is the decoded
    /// presentation word, queue 1 the renderer clock byte-throughput field
    /// (gff.h:283,466).</summary>
    public int RawClock(int queue) => queue == 0
        ? World.Registers.Time
        : unchecked((int)World.Engine.Animations.Clock);

    /// <summary>Dispatch compares the candidate through its own divisor
    /// before comparing with the stored due count (imperial.asm
    /// :18679-18697). A minimum-divisor -128 source is the faulting 0x80
    /// idiv instruction, not a stored due mechanic (real 386 idiv faults
    /// on AL=0x80 once EAX holds the -32768/-128 quotient).</summary>
    public int DividedClock(int queue)
    {
        // With divisors 1 and 4 the guard always passes. Division truncates toward zero: raw 10 on
        // queue 1 gives 2, and -5 gives -1.
        sbyte divisor = _divisors[queue];
        int raw = RawClock(queue);
        // A zero divisor, or int.MinValue over -1, raises ScriptFatalException instead of
        // dividing.
        if (divisor != 0 && (divisor != -1 || raw != int.MinValue))
            return raw / divisor;
        throw new Scripting.ScriptFatalException("The clock division faults.");
    }

    /// <summary>No stack pointer on descend: the one application always
    /// supplies one of the two registered selectors (manual check +
    /// time.cs:3677-3687).</summary>
    public void ScheduleExpiry(int due, short owner, byte serial) =>
        Queue.Insert(0, due, (sbyte)TimedEventQueue.KindRemoveSerial, Payload(owner, serial));

    /// <summary>
    /// sub_46506 (0x46506): remove every active timer with the owner's
    /// 16-bit prefix and the supplied keyed component.
    /// </summary>
    public void CancelExpiry(short owner, byte serial) =>
        Queue.Cancel(owner, TimedEventQueue.KindRemoveSerial, Payload(owner, serial), hasPayload: true, flag: 0);

    /// <summary>
    /// sub_48719 (0x48719): retargets every timer whose first key equals
    /// the old actor number, preserving the remaining 24 payload bits.
    /// </summary>
    public void RewriteOwners(short oldHandle, short newHandle) =>
        Queue.RewriteOwners(oldHandle, newHandle);

    /// <summary>
    /// Adds the given minutes to the queue-0 game clock.
    /// </summary>
    public void Advance(int minutes) => World.Registers.Time += minutes;

    /// <summary>sub_56018's decoded queue-0 add: 60 game-minutes per
    /// hour. The original's word*60 is 16-bit and truncates to the word
    /// for small inputs; the added value is a full 32-bit dword
    /// (imperial.asm:19212-19216).</summary>
    public void PassHours(int hours) => Advance(unchecked((short)((short)hours * 60)));

    /// <summary>Compatibility for the imagery composition roots.</summary>
    public void Dispatch() => Queue.DispatchAll();

    /// <summary>Slot state only; the cascade heads are cleared at resume
    /// (sub_46DFF, imperial.asm:21162-21173).</summary>
    public void Load(ReadOnlySpan<byte> queue0, ReadOnlySpan<byte> queue1,
                     short count0, short count1, byte[]? pool)
    {
        // Queue 0 loads before queue 1. The pool bytes are then cloned, so later changes to the
        // caller's array don't reach it.
        Queue.Load(0, queue0, count0);
        Queue.Load(1, queue1, count1);
        // queue.cs:47: the restore installs whatever image was saved.
        Pool = pool is null ? new(null, 0) : new((byte[])pool.Clone(), 0);
    }

    /// <summary>payload = { owner word, serial byte }.</summary>
    private static byte[] Payload(short owner, byte serial) =>
        [(byte)owner, (byte)(owner >> 8), serial];
}
