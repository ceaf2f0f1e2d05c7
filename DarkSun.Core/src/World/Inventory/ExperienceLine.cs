using System;
using System.Buffers.Binary;
using System.Globalization;
using DarkSun.Core.Frontend;

namespace DarkSun.Core.World.Inventory;

/// <summary>The creature window's experience line: the experience point count, with the
/// distance to the next level of the character's active classes in parentheses, read from
/// the creation records' threshold words.</summary>
public sealed class ExperienceLine(CreationTables tables)
{
    private readonly CreationTables _tables = tables ?? throw new ArgumentNullException(nameof(tables));

    /// <summary>The sheet's 80-byte edit text.</summary>
    public const int Limit = 80;
    public const string Label = "EXP: ";

    private const string Open = " (";
    private const string Close = ")";
    private const string Trail = " ";
    private const int ClassCount = 3;
    private const byte NoLevel = 9;
    private const int ThresholdTable = 636;
    private const int ClassRow = 40;
    private const int ThresholdScale = 100;
    private const int ThresholdSegment = 14576;

    public void Draw(IWindowCanvas window, ReadOnlySpan<byte> character, int x, int y)
    {
        ArgumentNullException.ThrowIfNull(window);
        window.DrawText(this.Text(character), x, y, window.TextColor, window.ShadeColor);
    }

    public string Text(ReadOnlySpan<byte> character)
    {
        // Experience is a 32-bit little-endian count at byte 4.
        string text = CreationSheet.Labelled(Label, BinaryPrimitives.ReadInt32LittleEndian(character[4..]));
        int next = NextLevel(character);
        if (next != 0)
        {
            // Every append is capped at 80 characters, so a long count can lose the parentheses.
            text = BoundedText.Append(text, Open, Limit);
            text = BoundedText.Append(text, next.ToString(CultureInfo.InvariantCulture), Limit);
            text = BoundedText.Append(text, Close, Limit);
        }

        return BoundedText.Append(text, Trail, Limit);
    }

    /// <summary>The smallest nonzero threshold among the active classes, or 0 when there is none.</summary>
    private int NextLevel(ReadOnlySpan<byte> character)
    {
        int best = 0;
        for (int slot = 0; slot < ClassCount; slot++)
        {
            // Levels sit at bytes 33..35 and states at 36..38. A state of 9 marks an unused slot.
            if (character[36 + slot] != NoLevel)
            {
                sbyte level = (sbyte)character[33 + slot];
                if (level != 0)
                {
                    sbyte state = (sbyte)character[36 + slot];
                    // For level 2 and state 1: 2 * 40 + 1 * 2 = 82, plus 636 is 718. The word
                    // there is then multiplied by 100.
                    int offset = unchecked((short)(level * ClassRow + state * 2)) + ThresholdTable;
                    int threshold = _tables.Word(ThresholdSegment, offset) * ThresholdScale;
                    // && binds tighter than ||, so the first active slot's threshold is taken even
                    // when it is zero.
                    if (best == 0 || threshold < best && threshold != 0)
                    {
                        best = threshold;
                    }
                }
            }

            // The check runs after the first slot, so single-classed characters read only slot 0.
            if (character[24] == 1)
            {
                break;                               // a single-classed character has one class
            }
        }

        return best;
    }
}
