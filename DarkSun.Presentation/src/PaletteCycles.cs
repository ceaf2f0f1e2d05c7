using DarkSun.Content.Graphics;
using DarkSun.Core.World.Regions;

namespace DarkSun.Presentation;

/// <summary>
/// The palette cycler — PlayGame.cs <c>&lt;00193-0196&gt;</c>. Sixteen slots; a running slot rotates its
/// <see cref="PaletteCycleSlot.Count"/> entries by one place, once every <see cref="PaletteCycleSlot.Reload"/>
/// timer events, reading the first in and writing each in its place (<c>&lt;0196&gt;</c>). The timer event
/// itself is the engine's job; <see cref="Tick"/> is what one event does.
/// </summary>
public sealed class PaletteCycles : IColourCycleService
{
    public const int SlotCount = 16;

    /// The low bit of <see cref="PaletteCycleSlot.Flags"/> — <c>CYCLE_RUNNING_BIT</c> <c>&lt;0121&gt;</c>.
    public const ushort Running = 1 << 0;

    /// The next bit — <c>CYCLE_DEFINED_BIT</c>, so a "disable" never revives an undefined slot.
    public const ushort Defined = 1 << 1;

    private readonly PaletteCycleSlot[] _slots = new PaletteCycleSlot[SlotCount];

    /// The slot itself — <c>aryCycleListDefs[slot - 1]</c>, 0-based here. Mutate through this, as the
    /// effect screen's own cycle code does (<c>AnimateEffectStep</c> <c>&lt;00177&gt;</c>).
    public ref PaletteCycleSlot this[int slot] => ref _slots[(byte)slot];

    /// Let a defined slot rotate — <c>CYCLE_ENABLE</c>.
    public void Enable(int slot)
    {
        ref var entry = ref this[slot];

        if ((entry.Flags & Defined) != 0)
            entry.Flags |= Running;
    }

    /// Hold a defined slot — <c>CYCLE_DISABLE</c>. What keeps the slimy door closed until it opens
    /// (ObjGamePlay.cs <c>&lt;01171&gt;</c>).
    public void Disable(int slot)
    {
        ref var entry = ref this[slot];

        if ((entry.Flags & Defined) != 0)
            entry.Flags &= unchecked((ushort)~Running);
    }

    /// <summary>
    /// <c>cycle_ramp</c> — <c>&lt;00193/00483&gt;</c> — the firelight ramp the slimy door flickers in
    /// (ObjGamePlay.cs <c>&lt;01162/01252&gt;</c> start slot 1 over values 5..11, every 8th event).
    /// </summary>
    public void Start(int slot, byte first, byte count, ushort rate)
    {
        ref var entry = ref this[slot];

        // rate 0 still works: the first decrement wraps Counter to 65535, so the first rotation
        // comes after 65,536 events.
        entry.Flags = 0;
        entry.First = first;
        entry.Count = count;
        entry.Counter = rate;
        entry.Reload = rate;
        entry.Flags = Running | Defined;
    }

    /// <summary>
    /// This also clears Defined, so Enable cannot revive the slot; StopAll, by contrast, keeps it.
    /// </summary>
    public void Stop(int slot) => this[slot].Flags = 0;

    /// When set, a rotation waits for the vertical retrace before writing the new colours — DOS
    /// nicety — <c>SysWaitRetrace()</c> <c>&lt;0196&gt;</c>, the Ctrl-V toggle (PlayGame.cs <c>&lt;0442&gt;</c>,
    /// PortraitPressKey <c>&lt;00227&gt;</c>).
    /// </summary>
    public bool WaitForRetrace { get; set; }

    /// <summary>
    /// One timer event — <c>&lt;0196&gt;</c>. Each running slot counts down; at zero it reloads and its
    /// run of entries rotates one place: entry 0 is read out, entries 1..n-1 each take the previous
    /// value, and the saved value fills entry n-1 (wrap-around — a 1-entry cycle writes its value back
    /// unchanged).
    /// </summary>
    public void Tick(IFadePalette dac)
    {
        ArgumentNullException.ThrowIfNull(dac);

        for (var s = 0; s < SlotCount; s++)
        {
            ref var slot = ref _slots[s];

            if ((slot.Flags & Running) == 0 || (slot.Flags & Defined) == 0)
                continue;

            // The counter is decremented before the test, so rate 8 rotates on every 8th event.
            if (--slot.Counter != 0)
                continue;

            if (WaitForRetrace)
                dac.WaitRetrace();

            slot.Counter = slot.Reload;

            var count = slot.Count;
            // An empty run still reloads the counter, but it writes no colours.
            if (count == 0)
                continue;

            var colours = new (byte Red, byte Green, byte Blue)[count];
            for (var i = 0; i < count; i++)
                colours[(i + count - 1) % count] = dac.Read(slot.First + i & 255); // entry 0 rotates round to count-1

            for (var i = 0; i < count; i++)
                dac.Write(slot.First + i & 255, colours[i].Red, colours[i].Green, colours[i].Blue);
        }
    }

    /// <summary>
    /// Every slot off, without touching whether they were defined — <c>cycle_end_all</c> <c>&lt;00194/00473&gt;</c>.
    /// <see cref="Defined"/> flags survive for the next room.
    /// </summary>
    public void StopAll()
    {
        // Defined survives, so Enable restarts these slots without a new Start.
        for (var s = 0; s < SlotCount; s++)
            _slots[s].Flags &= unchecked((ushort)~Running);
    }
}
