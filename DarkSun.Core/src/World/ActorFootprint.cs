using System.Buffers.Binary;
using DarkSun.Core.Objects;
using DarkSun.Core.Scripting;

namespace DarkSun.Core.World;

/// <summary>
/// The footprint on the 16 px grid, drawn from the template record's
/// <c>sprite_size</c>: width in the low three bits, height in the high five.
/// </summary>
public static class ActorFootprint
{
    // CREO_CLASS_CHARACTER = 0, NUMBER_OF_MULTI_ACTS = 42.
    private const int CombatantLimit = 42;
    private const int CharacterLimit = 17;   // OBJ_CLASS_SKULL = 17

    // record + 61 is sprite_size.
    private const int SizeOffset = 61;

    /// <summary>The template's raw <c>sprite_size</c> byte; null when the slot is not a character.</summary>
    public static byte? SizeByte(ObjectStore objects, int actor)
    {
        ArgumentNullException.ThrowIfNull(objects);
        return Character(objects, actor) is int character
            ? objects.Pool(ObjectKind.Character)![character * objects.Layout.Stride(ObjectKind.Character) + SizeOffset]
            : null;
    }

    public static int Size(ObjectStore objects, int actor) => SizeByte(objects, actor) is { } size ? unchecked((sbyte)size) : 0;

    public static (int XLimit, int YLimit) Of(ObjectStore objects, int actor)
    {
        int size = Size(objects, actor);

        // Sign-extended. For example, 26 gives width 2 and height 3. A byte of 128 or more is
        // negative and gives a negative height, so the loops cover no rows.
        return (size & 7, size / 8);
    }

    /// <summary>
    /// Combatant slot -> shared character index, the word at record+4 of the
    /// combatant record, when it lies in the 17-entry character band; else null.
    /// </summary>
    public static int? Character(ObjectStore objects, int actor)
    {
        // Out-of-range handles give null instead of throwing.
        if ((uint)actor >= (uint)objects.Count) return null;
        (ObjectKind kind, int slot) = objects.Entry(actor);

        // Only combatant slots below 42 map to a character.
        if (kind != ObjectKind.Combatant || (ushort)slot >= CombatantLimit) return null;

        var pool = objects.Pool(ObjectKind.Combatant)
                   ?? throw new ScriptUnsupportedException("The Combatant pool is not loaded.");
        ushort character = BinaryPrimitives.ReadUInt16LittleEndian(
            pool.AsSpan(slot * objects.Layout.Stride(ObjectKind.Combatant) + 4));

        // Indices of 17 or more give null.
        return character < CharacterLimit ? character : null;
    }

    /// <summary>
    /// Whether <paramref name="actor"/> is an object of the combatant kind.
    /// </summary>
    public static bool IsCombatant(ObjectStore objects, int actor) =>
        (uint)actor < (uint)objects.Count && objects.Entry(actor).Kind == ObjectKind.Combatant;
}
