using DarkSun.Core.World.Inventory;

namespace DarkSun.Core.Frontend;

/// <summary>
/// The gender, race, alignment and ability labels a creation sheet prints.
/// Each label is looked up in a table of four-byte entries: a text id and a
/// flag that says whether the text is shown.
/// </summary>
public sealed class SheetNames
{
    private const int Format = 3601;
    private const int GenderTable = 3750;
    private const int RaceTable = 3758;
    private const int AbilityTable = 3826;
    private const int AlignmentTable = 3846;

    private const int GenderByte = 25;
    private const int AlignmentByte = 26;

    private const int Abilities = 6;
    private const int RowHeight = 7;
    private const int CharacterWidth = 6;

    private readonly PartsData _data;

    public SheetNames(PartsData data)
        => _data = data ?? throw new ArgumentNullException(nameof(data));

    /// <summary>
    /// Gender and race, the race beside the gender.
    /// </summary>
    public void GenderAndRace(IWindowCanvas window, ReadOnlySpan<byte> character, int x, int y)
    {
        ArgumentNullException.ThrowIfNull(window);

        // The byte is read as signed, so 255 selects entry -1, four bytes before the table.
        var gender = Entry(GenderTable, (sbyte)character[GenderByte]);
        // One character for each letter plus a space, six pixels each: a five-letter gender puts
        // the race 36 pixels to the right. A hidden gender still counts its name here.
        var genderWidth = (short)((gender.Name.Length + 1) * CharacterWidth);

        Draw(window, x, y, gender.Best);
        // The race index is byte 24 of the character record.
        Draw(window, (short)(x + genderWidth), y, Entry(RaceTable, (sbyte)character[24]).Best);
    }

    public void Alignment(IWindowCanvas window, ReadOnlySpan<byte> character, int x, int y)
    {
        ArgumentNullException.ThrowIfNull(window);

        Draw(window, x, y, Entry(AlignmentTable, (sbyte)character[AlignmentByte]).Best);
    }

    public void AbilityLabels(IWindowCanvas window, int x, int y)
    {
        ArgumentNullException.ThrowIfNull(window);

        for (int a = 0; a < Abilities; a++)
        {
            Draw(window, x, (short)(y + (a * RowHeight)),
                Entry(AbilityTable, a).Best);
        }
    }

    /// <summary>
    /// Entries are four bytes apart: index 2 of the gender table reads its text id at 3758 and its
    /// flag at 3760. The sum is cut to 16 bits.
    /// </summary>
    private (string Name, string Best) Entry(int table, int index)
    {
        // Each entry is two words: the text id and the flag that shows it.
        ushort at = (ushort)(table + (short)(index << 2));
        string name = _data.Text(_data.Word(at));
        bool wanted = _data.Word(at + 2) != 0;

        // The name is always returned; only the shown text is emptied when the flag word is zero.
        return (name, wanted ? name : "");
    }

    private void Draw(IWindowCanvas window, int x, int y, string text)
    {
        window.FormatText(x, y, _data.Text(Format),
            0, 255, 254, window.TextColor, 20, window.ShadeColor, text);
    }
}
