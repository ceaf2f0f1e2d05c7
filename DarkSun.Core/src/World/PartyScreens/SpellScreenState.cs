using DarkSun.Core.World.Inventory;

namespace DarkSun.Core.World.PartyScreens;

/// <summary>
/// What the spell screen holds for each party member: the kind of list being shown, the level
/// the two list buttons read as for each kind, and the powers the list currently carries.
/// </summary>
public sealed class SpellScreenState
{
    /// <summary>
    /// There are four party members and therefore four.
    /// </summary>
    public const int Slots = 4;

    /// <summary>
    /// The most entries the shared list holds, 172 in the binary.
    /// </summary>
    public const int Capacity = 172;

    /// <summary>
    /// The kinds a member's list holds, the codes the kind highlight works from as well.
    /// </summary>
    public const byte NoList = 0;

    /// <summary>
    /// Codes 1 to 3 also index the kind names: the Words id is KindNames plus four times the code.
    /// </summary>
    public const byte PriestSpells = 1;

    /// <summary>
    /// Priest and wizard levels are kept apart for each member, so switching kind restores each
    /// kind's last level.
    /// </summary>
    public const byte WizardSpells = 2;

    /// <summary>
    /// A psionic list goes by PowerGroup instead of a level; a group byte of 255 means there is no
    /// discipline to switch to.
    /// </summary>
    public const byte PsionicPowers = 3;

    /// <summary>
    /// How many entries the shared list holds.
    /// </summary>
    public short Count { get; set; }

    /// <summary>
    /// Set wenever a PC has both wizard and priest levels.
    /// </summary>
    public short BothKinds { get; set; }

    /// <summary>
    /// How many entries were last listed.
    /// </summary>
    public short Listed { get; set; }

    /// <summary>
    /// The group, a class icon really.
    /// </summary>
    public short GroupId { get; set; }

    /// <summary>
    /// The class specific icon in numeric format.
    /// </summary>
    public short GroupIconId { get; set; }

    /// <summary>
    /// A icon of a resolved group.
    /// </summary>
    public IPieceBitmap? GroupIcon { get; set; }

    /// <summary>
    /// The kind each member's list has, 0 when none.
    /// </summary>
    public byte[] Kind { get; } = new byte[Slots];

    /// <summary>
    /// The priest level each member's list is shown at.
    /// </summary>
    public byte[] PriestLevel { get; } = new byte[Slots];

    /// <summary>
    /// The wizard level each member's list is shown at.
    /// </summary>
    public byte[] WizardLevel { get; } = new byte[Slots];

    /// <summary>
    /// The power group each member's psionic list is shown at.
    /// </summary>
    public byte[] PowerGroup { get; } = new byte[Slots];

    /// <summary>
    /// The powers the shared list holds.
    /// </summary>
    public short[] Entries { get; } = new short[Capacity];
}
