namespace DarkSun.Core.Characters;

/// <summary>The 48 encounter combatants that follow the four party combatants (x19EE:34F0).</summary>
public sealed record Combatant
{
    /// <summary>
    /// Defaults to an empty string, never null unless set so.
    /// </summary>
    public string Name { get; init; } = "";
    public short HitPoints { get; init; }
    public short PsionicPoints { get; init; }
    /// <summary>Active party slot for player units; NPC index elsewhere (+6).</summary>
    public short CharacterIndex { get; init; }
    /// <summary>Pool id (+8); NPC units reuse this field as the enemy-sight-icon resource (+0x91AD).</summary>
    public short Id { get; init; }
    public short ReadyItem { get; init; }
    public short Weapon { get; init; }
    public short Pack { get; init; }
    public byte SpecialAttack { get; init; }
    public byte SpecialDefense { get; init; }
    public short Icon { get; init; }
    /// <summary>
    /// Signed, so armor class and Thac0 can go below zero.
    /// </summary>
    public sbyte ArmorClass { get; init; }
    public byte Movement { get; init; }
    public byte Status { get; init; }
    public byte Allegiance { get; init; }
    public sbyte Thac0 { get; init; }
    public byte Priority { get; init; }
    /// <summary>0x80 for non-humanoids in InitShared's writer; x19EE:376A tests 0x8080.</summary>
    public byte Flags { get; init; }
    /// <summary>
    /// Init-only; a copy made with 'with' leaves the source unchanged.
    /// </summary>
    public Abilities Abilities { get; init; }
}
