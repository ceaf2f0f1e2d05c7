/*
 * Draws the upper part of the creature window for a combat handle. It draws a hit point slider
 * from the character record's maximum and the combatant's first word, then the name and a class
 * line. Attack lines follow, and any of the four rows they leave are filled with the status name
 * or condition names. Both records come from CombatRecords by handle. Text comes from the
 * interface data, which throws InvalidOperationException if it is not loaded.
 */
using System;
using System.Buffers.Binary;
using System.Text;
using DarkSun.Core.Text;
using DarkSun.Core.World.Combat;

namespace DarkSun.Core.World.Inventory;

/// <summary>The inspected creature's look: the hit point bar, name, class, compact attack
/// lines and status or conditions inside the creature window.</summary>
public sealed class CreatureLook(GameWorld world, SliderBar sliders)
{
    private readonly GameWorld _world = world ?? throw new ArgumentNullException(nameof(world));
    private readonly SliderBar _sliders = sliders ?? throw new ArgumentNullException(nameof(sliders));

    private PartsData Data => _world.InterfaceData
        ?? throw new InvalidOperationException("The interface data is not loaded (LoadExecutableTables).");

    /// <summary>The creature window's upper part: slider bar, name, class, attacks and
    /// status or condition lines.</summary>
    public void Draw(IWindowCanvas window, int handle)
    {
        ArgumentNullException.ThrowIfNull(window);
        CombatRecords records = _world.CombatRecords;
        Span<byte> combat = records.CombatantOf(handle);
        Span<byte> character = records.CharacterOf(handle);
        _sliders.Draw(window, BarX, BarY, CombatRecords.Word(character, CharacterMaximumHitPoints),
            CombatRecords.Word(combat, 0));
        window.DrawText(Name(combat), Left, NameY, Foreground, Shade);
        // Character byte 24 picks between the two format entries. Byte 36 is passed sign-extended,
        // so 255 prints as -1.
        int race = character[24] == 0 ? FirstRaceFormat : OtherRaceFormat;
        window.DrawText(PrintfFormatter.Format(Data.Text(race), new object[] { (short)(sbyte)character[36] }),
            Left, ClassY, Foreground, Shade);

        // The attack lines report the row they reached, and the loop resumes there, so status and
        // conditions use only the rows left of the four.
        short row = (short)_world.AttackLines.Draw(window, handle, Left, AttackY, Foreground, Shade);
        int condition = 0;
        for (; row < Rows; row++)
        {
            // Row 0 gives (0 + 2) * 7 + 16 = 30, the same y as AttackY, and row 3 gives 51.
            int y = ((row + FirstRow) * RowHeight) + NameY;
            // While the status byte is 1 or a condition has been fetched, rows list conditions.
            // Otherwise the status name comes from the word at StatusNames plus four times the
            // status.
            if (combat[StatusOffset] != 1 && condition == 0)
            {
                window.DrawText(Data.Text(Data.Word(StatusNames + (combat[StatusOffset] << 2))),
                    Left, y, Foreground, Shade);
            }
            else
            {
                // The condition index advances on every such row, and a zero entry leaves that row
                // blank.
                int entry = ConditionList.Nth(_world.Effects?.Table, Flags, (short)handle, (short)condition++, false);
                if (entry != 0)
                {                                                                           // draw only an existing kind
                    window.DrawText(_world.EffectScreen.KindEntry(entry).Name ?? string.Empty,
                        Left, y, Foreground, Shade);
                }
            }
        }
    }

    /// <summary>
    /// This is read only when a condition row is reached, and it throws if the kind flags are
    /// unset.
    /// </summary>
    private EffectKindFlags Flags => _world.EffectScreen.KindFlags
        ?? throw new InvalidOperationException("The effect kind table is not set (EffectScreen.KindFlags).");

    /// <summary>
    /// Reads up to 18 bytes at offset 40, cut at the first zero byte. A name with no zero uses all
    /// 18.
    /// </summary>
    private static string Name(ReadOnlySpan<byte> combat)
    {
        ReadOnlySpan<byte> text = combat.Slice(NameOffset, NameLength);
        int end = text.IndexOf((byte)0);
        return Encoding.Latin1.GetString(end < 0 ? text : text[..end]);
    }

    public const int Left = 6;
    public const int NameY = 16;
    public const int ClassY = 23;
    public const int AttackY = 30;
    public const int Rows = 4;
    public const int RowHeight = 7;
    public const int Foreground = 31;
    public const int Shade = 17;
    private const int BarX = 5;
    private const int BarY = 5;
    private const int CharacterMaximumHitPoints = 8;
    private const int FirstRaceFormat = 2174;
    private const int OtherRaceFormat = 2181;
    private const int StatusNames = 4572;
    private const int FirstRow = 2;
    private const byte StatusWithConditions = 1;
    private const int StatusOffset = 28;
    private const int NameOffset = 40;
    private const int NameLength = 18;
}
