namespace DarkSun.Core.World;

/// <summary>G_STATUS_TABLE: the per-actor status bytes the Out command returns (Sim_GetStatus).
/// The table is 51 bytes; index 0 and everything past the end read as Unknown.</summary>
public sealed class NpcStatuses
{
    public const int Size = 51;
    public const int Unknown = 8;

    private readonly byte[] _statuses;

    /// <summary>
    /// The default table starts as all zeros.
    /// </summary>
    public NpcStatuses() : this(new byte[Size]) { }

    /// <summary>Takes ownership of the caller's array; the caller observes writes through it.</summary>
    public NpcStatuses(byte[] statuses)
    {
        ArgumentNullException.ThrowIfNull(statuses);
        if (statuses.Length != Size)
        {
            throw new ArgumentException($"The status table has {Size} bytes.", nameof(statuses));
        }
        _statuses = statuses;
    }

    public ReadOnlySpan<byte> Bytes => _statuses;      // dseg_472E

    public void Fill(byte status)                      // sub_3BE46
    {
        // Fill also writes index 0, unlike Set.
        Array.Fill(_statuses, status);
    }

    public void Set(int id, byte status)               // sub_3BEA5
    {
        // Set ignores index 0 and any index outside the table.
        if (id >= 1 && id < Size)
        {
            _statuses[id] = status;
        }
    }

    /// <summary>Direct index including position 0; positions outside the table are ignored.</summary>
    public void SetAt(int position, byte status)       // G_STATUS_TABLE[position] = status
    {
        if ((uint)position < Size)
        {
            _statuses[position] = status;
        }
    }

    public int Get(int id)                             // sub_3BEC0
    {
        unchecked
        {
            // The id is cut to 16 bits and then made positive; for example, 0x10003 reads entry 3,
            // and -5 reads entry 5.
            id = (short)id;                            // .text:BEC9: an int16 register
            id = id < 0 ? -id : id;                    // .text:BED6: abs
            // The byte is returned signed, so stored values of 128 and above come back negative.
            return id is >= 1 and < Size ? (sbyte)_statuses[id] : Unknown;
        }
    }
}
