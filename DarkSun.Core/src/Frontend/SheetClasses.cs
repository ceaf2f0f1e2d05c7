using DarkSun.Core.World.Inventory;

namespace DarkSun.Core.Frontend;

/// <summary>
/// The Stats window in classes mode (CHAR_NPC.C's <c>draw_stats_window(47)</c>): each of the character's classes, at most three,
/// in a class's colour, with its level - colours and names from <see cref="ClassLine"/>.
/// </summary>
public sealed class SheetClasses(PartsData data)
{
    private readonly PartsData _data = data ?? throw new ArgumentNullException(nameof(data));
    /// <summary>
    /// The names line and the levels draw from the same interface data.
    /// </summary>
    private readonly ClassLine _line = new(data);

    // STATS_WIN.C:67-125 (53.23 CC-G): one through three classes, each class's name in its own colour.
    private const int NameTable = 3794;
    private const int NameCount = 20;
    private const int OneClass = 3665;
    private const int TwoClasses = 3649;
    private const int ThreeClasses = 3626;
    private const int FirstClass = 33;
    private const int FirstLevel = 36;

    public bool Coloured { get; set; }

    /// <summary>A line of the class names.</summary>
    public void Names(IWindowCanvas window, ReadOnlySpan<byte> character, int x, int y) => _line.Draw(window, character, x, y, _data.Texts(NameTable, NameCount), Coloured);

    /// <summary>The classes' levels, one to three of them.</summary>
    public void Levels(IWindowCanvas window, ReadOnlySpan<byte> character, int x, int y)
    {
        ArgumentNullException.ThrowIfNull(window);
        // A character without a first class prints nothing (STATS_WIN.C:69-70).
        sbyte first = (sbyte)character[FirstClass];
        // Class ids are signed bytes at 33..35. A zero ends the list, so ids 3, 0, 5 print only
        // one class.
        if (first == 0)
        {
            return;
        }
        int text = window.TextColor;
        // With colouring off, every class uses the window's text colour.
        int Colour(int id) => Coloured ? ClassColours.Of(id, text) : text;
        int firstColour = Colour(first);
        sbyte second = (sbyte)character[FirstClass + 1];
        if (second == 0)
        {
            window.FormatText(x, y, _data.Text(OneClass), [0, 255, 254, firstColour, NameCount, window.ShadeColor, Level(character, 0)]);
            return;
        }
        int secondColour = Colour(second);
        sbyte third = (sbyte)character[FirstClass + 2];
        if (third == 0)
        {
            // The separators between levels are drawn in the plain text colour; only the levels
            // take their class's colour.
            window.FormatText(x, y, _data.Text(TwoClasses), [0, 255, 254, firstColour, NameCount, window.ShadeColor, Level(character, 0), 254, text, 254, secondColour, Level(character, 1)]);
            return;
        }
        window.FormatText(x, y, _data.Text(ThreeClasses), [0, 255, 254, firstColour, NameCount, window.ShadeColor, Level(character, 0), 254, text, 254, secondColour, Level(character, 1), 254, text, 254, Colour(third), Level(character, 2)]);
    }

    /// <summary>
    /// Levels are signed bytes at 36..38, matching the class ids at 33..35.
    /// </summary>
    private static int Level(ReadOnlySpan<byte> character, int index) => (sbyte)character[FirstLevel + index];
}
