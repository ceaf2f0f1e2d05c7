namespace DarkSun.Core.Items;

/// A stack record of the considered inventory macro (spec §13.1), chained through patched
/// link words (spec §13.2). Links and references are pool record indices and stay 9999
/// while the record is loose.
public sealed record ItemStack
{
    /// <summary>
    /// The same 9999 the record pools write as their unset link, so loose links and missing
    /// definitions share one marker.
    /// </summary>
    public const short NoDefinition = 9999;

    public short Id { get; init; }

    public ushort Quantity { get; init; }

    public short Next { get; init; }

    public ushort Value { get; init; }

    public short Pack { get; init; }

    public short ItemIndex { get; init; }

    public ushort Charges { get; init; }

    public byte Special { get; init; }

    public byte Slot { get; init; }

    public byte NameIndex { get; init; }

    public sbyte Bonus { get; init; }
}
