/*
 * Prints the creation sheet's numeric fields through the window's text formatter, using texts
 * taken from the parts data. AbilityRows first calls the caller's background restore, then draws
 * six score rows. HitPoints and PsionicPoints both go through Centred, which pairs a current value
 * from the combat record with a maximum from the character record, formats them as a fraction and
 * centres the result on a column. Every string, ability rows and armour class included, reaches
 * the screen through Draw, which sets the shared format text and the window's text and shade
 * colours.
 */
using DarkSun.Core.Text;
using DarkSun.Core.World.Inventory;

namespace DarkSun.Core.Frontend;

/// <summary>
/// The six ability scores, the hit and psionic point fractions and the armour
/// class printed over a creation sheet.
/// </summary>
public sealed class SheetNumbers
{
    private const int Format = 3601;
    private const int EmptyLabel = 3600;
    private const int Fraction = 3674;
    private const int ArmourFormat = 3680;
    private const int PositionX = 0xF62;
    private const int PositionY = 0xF64;
    private const int Abilities = 6;
    private const int RowHeight = 7;
    private const int RowOffset = -2;
    private const int ScoreOffset = 34;
    private const int MaximumHitPoints = 8;
    private const int MaximumPsionicPoints = 12;

    private readonly PartsData _data;

    public SheetNumbers(PartsData data) => _data = data ?? throw new ArgumentNullException(nameof(data));

    public void AbilityRows(IWindowCanvas window, ReadOnlySpan<byte> combat, Action restoreBackground)
    {
        // The default position is the pair of words stored at PositionX and PositionY in the parts
        // data.
        AbilityRows(window, combat, restoreBackground, _data.Word(PositionX), _data.Word(PositionY));
    }

    public void AbilityRows(IWindowCanvas window, ReadOnlySpan<byte> combat, Action restoreBackground,
        int x, int y)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(restoreBackground);

        // The background is restored before the rows are drawn over it.
        restoreBackground();

        for (int a = 0; a < Abilities; a++)
        {
            // Each row sits RowHeight below the last and two pixels up, so with y = 50 ability 2
            // lands at 50 + 14 - 2 = 62.
            short row = (short)(y + (a * RowHeight) + RowOffset);
            // Scores are the six bytes from offset 34 of the combat record, read as signed values.
            string label = CreationSheet.Labelled(_data.Text(EmptyLabel), (sbyte)combat[ScoreOffset + a]);
            Draw(window, (short)x, row, 255, label);
        }
    }

    /// <summary>
    /// The hit points, "current/maximum", centred on the given column.
    /// </summary>
    public void HitPoints(IWindowCanvas window, ReadOnlySpan<byte> character, ReadOnlySpan<byte> combat,
        int centre, int y, byte transparent)
    {
        Centred(window, 0, combat, MaximumHitPoints, character, centre, y, transparent);
    }

    /// <summary>
    /// The psionic points, "current/maximum", centred on the given column.
    /// </summary>
    public void PsionicPoints(IWindowCanvas window, ReadOnlySpan<byte> character, ReadOnlySpan<byte> combat,
        int centre, int y, byte transparent)
    {
        Centred(window, 2, combat, MaximumPsionicPoints, character, centre, y, transparent);
    }

    private void Centred(IWindowCanvas window, int currentAt, ReadOnlySpan<byte> combat, int maximumAt,
        ReadOnlySpan<byte> character, int centre, int y, byte transparent)
    {
        ArgumentNullException.ThrowIfNull(window);

        string text = PrintfFormatter.Format(_data.Text(Fraction), WordAt(combat, currentAt),
            WordAt(character, maximumAt));
        // Centring example: centre 40 with a text 30 wide starts at 40 - 15 = 25.
        short x = (short)(centre - (window.TextWidth(text) / 2));

        // A text wider than twice its centre would start left of the window, so x is held at 1:
        // centre 10 with width 30 gives -5, then 1.
        if (x < 1)
        {
            x = 1;
        }

        Draw(window, x, y, transparent, text);
    }

    /// <summary>
    /// Little-endian signed word: bytes 0x2C, 0x01 give 300. The span's indexer throws if at + 1 is
    /// past its end.
    /// </summary>
    private static short WordAt(ReadOnlySpan<byte> record, int at)
        => (short)(record[at] | (record[at + 1] << 8));

    /// <summary>
    /// The armour class, drawn at the given position.
    /// </summary>
    public void ArmourClass(IWindowCanvas window, int armourClass, int x, int y)
    {
        ArgumentNullException.ThrowIfNull(window);

        Draw(window, x, y, 255, PrintfFormatter.Format(_data.Text(ArmourFormat),
            (short)armourClass));
    }

    private void Draw(IWindowCanvas window, int x, int y, int transparent, string text)
    {
        window.FormatText(x, y, _data.Text(Format),
            0, transparent, 254, window.TextColor, 20, window.ShadeColor, text);
    }
}
