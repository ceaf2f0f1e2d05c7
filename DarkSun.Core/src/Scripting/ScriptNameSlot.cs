namespace DarkSun.Core.Scripting;

/// <summary>
/// Which script name slots hold an index or a handle rather than text.
/// </summary>
public static class ScriptNameSlot
{
    /// <summary>
    /// The first name slot.
    /// </summary>
    public const int First = 32;

    /// <summary>
    /// The last name slot, as the opcode name carries it.
    /// </summary>
    public const int Last = 46;

    /// <summary>
    /// The selected object's slot.
    /// </summary>
    public const int SelectedObject = 37;

    /// <summary>
    /// The party member's slot.
    /// </summary>
    public const int PartyMember = 40;

    /// <summary>
    /// The first slot whose stored form is the long name pair, not the text.
    /// </summary>
    public const int FirstLong = 41;

    /// <summary>
    /// The money slot.
    /// </summary>
    public const int Money = 42;

    /// <summary>
    /// The last slot a long-form read returns the pair at.
    /// </summary>
    public const int LastLong = Money;

    /// <summary>
    /// 44: the engine's other-object slot.
    /// </summary>
    public const int OtherObject = 44;

    /// <summary>
    /// Whether a slot's stored form is the long pair.
    /// </summary>
    public static bool IsLong(int slot) => slot is >= FirstLong and <= LastLong;

    /// <summary>
    /// Whether a slot's stored form is an object index rather than text.
    /// </summary>
    public static bool HoldsObject(int slot)
        => slot is (>= SelectedObject and <= PartyMember) or 43 or OtherObject;
}
