namespace DarkSun.Core.Audio;

/// <summary>
/// A runtime effect slot linked from its player's table.
/// </summary>
public sealed class EffectSlot {
    /// <summary>Channel value of a slot that holds no hardware channel.</summary>
    public const short NoChannel = 17;

    /// <summary>Next slot in the player's playing order.</summary>
    public short Link { get; set; }

    /// <summary>Hardware channel; NoChannel before play.</summary>
    public short Channel { get; set; } = NoChannel;
}

/// <summary>
/// The effect slots owned by one player.
/// </summary>
public sealed class EffectSlotTable {
    /// <summary>Number of slots per player.</summary>
    public const int Capacity = 9;
    /// <summary>
    /// Every slot is created up front, so the indexer never returns null. Ordinals 0 to 8 are valid
    /// and others throw.
    /// </summary>
    private readonly EffectSlot[] _slots = new EffectSlot[Capacity];

    /// <summary>Creates an effect-slot table.</summary>
    public EffectSlotTable() {
        for (int i = 0; i < Capacity; i++) {
            _slots[i] = new EffectSlot();
        }
    }

    /// <summary>Gets a slot by ordinal.</summary>
    public EffectSlot this[int index] => _slots[index];
}
