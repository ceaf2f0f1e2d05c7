namespace DarkSun.Core.Characters;

/// <summary>
/// The live data representation of a Dark Sun character, tableized from the game's character structure
/// (enumerations replace the game's bit codes and byte strings).
/// </summary>
public sealed record Character {

  /// <summary>The accumulated experience (savegame +24).</summary>
  public uint Experience { get; init; }

  /// <summary>The highest experience reached (savegame +28).</summary>
  public uint HighestExperience { get; init; }

  /// <summary>The base hit point total (savegame +36).</summary>
  public ushort BaseHitPoints { get; init; }

  /// <summary>The highest base hit points reached (savegame +38).</summary>
  public ushort HighestHitPoints { get; init; }

  /// <summary>The base psionic point total (savegame +40).</summary>
  public ushort BasePsionicPoints { get; init; }

  /// <summary>The photo-menu order number; zero for a generated or non-menu character.</summary>
  public ushort Id { get; init; }

  /// <summary>The legal class bit flags.</summary>
  public ushort LegalClasses { get; init; }

  /// <summary>The race.</summary>
  public Race Race { get; init; }

  /// <summary>The gender.</summary>
  public Gender Gender { get; init; }

  /// <summary>The alignment order number (lawful-good through chaotic-evil).</summary>
  public byte Alignment { get; init; }

  /// <summary>The six ability scores.</summary>
  public Abilities Abilities { get; init; }

  /// <summary>The class/level array (savegame +98); classes occupy the leading slots.</summary>
  public IReadOnlyList<ClassLevel> Classes { get; init; } = [];

  /// <summary>The base armor class (savegame +134); signed, two's-complement.</summary>
  public sbyte BaseArmorClass { get; init; }

  /// <summary>The base movement rate, uncapped (savegame +135).</summary>
  public byte BaseMovement { get; init; }

  /// <summary>The magic resistance percentage (savegame +136).</summary>
  public byte MagicResistance { get; init; }

  /// <summary>The blow count (savegame +105).</summary>
  public byte Blows { get; init; }

  /// <summary>The attack definitions (savegame +140).</summary>
  public IReadOnlyList<Attack> Attacks { get; init; } = [];

  /// <summary>The saving throw targets (savegame +180).</summary>
  public IReadOnlyList<byte> SavingThrows { get; init; } = [];

  /// <summary>The allegiance order number (allied through evil).</summary>
  public byte Allegiance { get; init; }

  /// <summary>The size order number (tiny through gargantuan).</summary>
  public byte Size { get; init; }

  /// <summary>The spell group order number (cleric through psionicist).</summary>
  public byte SpellGroup { get; init; }

  /// <summary>The psionic group order number.</summary>
  public byte PsionicGroup { get; init; }

  /// <summary>The sound effect pair slot, stored 1-based (savegame +194); zero means the table default.</summary>
  public ushort SoundEffect { get; init; }

  /// <summary>The attacking sound slot within the pair, stored 1-based (savegame +196); zero means slot 1.</summary>
  public ushort AttackSound { get; init; }
}
