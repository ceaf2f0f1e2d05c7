namespace DarkSun.Core.World.Inventory;

/// <summary>
/// Formats the selected character's portrait status line. For most status codes
/// this is the status name for that code. For code 1 it is the name of the first
/// applicable effect, or the healthy name when there is none. The result is capped
/// at 80 characters and centred in its 50-pixel field.
/// </summary>
public sealed class StatusText
{
    private const int StatusNames = 4572;

    private const int HealthyEntry = 1;

    private const int Limit = 80;

    private const byte StatusWithConditions = 1;

    private readonly GameWorld _world;

    /// <summary>Initialises the formatter over a game.</summary>
    /// <param name="world">The game.</param>
    public StatusText(GameWorld world)
    {
        _world = world ?? throw new ArgumentNullException(nameof(world));
    }

    private PartsData Data => _world.InterfaceData
        ?? throw new InvalidOperationException(
            "The interface data is not loaded (LoadExecutableTables).");

    /// <summary>Formats a character's status text, capped at the original buffer size.</summary>
    /// <remarks>Reference: <c>FUN_3E61_21A1</c>.</remarks>
    public string Text(int member)
    {
        ReadOnlySpan<byte> record = _world.CombatRecords.Combatant(member);
        // Byte 28 of the combatant record holds the status code, read as signed.
        sbyte code = (sbyte)record[28];
        string name;
        if (code != StatusWithConditions)
        {
            // Name entries are four bytes apart: code 3 reads the word at 4584, which Text then
            // resolves.
            name = Data.Text(Data.Word(StatusNames + code * 4));
        }
        else
        {
            // An entry of 0 means no applicable effect, so the healthy name is shown instead.
            int entry = ConditionList.First(_world.Effects?.Table, Flags, (short)member);
            name = entry != 0
                ? _world.EffectScreen.KindEntry(entry).Name ?? string.Empty
                : Data.Text(Data.Word(StatusNames + HealthyEntry * 4));
        }

        // Names longer than 80 characters are cut.
        return BoundedText.Append(string.Empty, name, Limit);
    }

    /// <summary>Draws the text centred in its field at the given line.</summary>
    /// <param name="member">The character.</param>
    /// <param name="left">The left coordinate of the 50-pixel field.</param>
    /// <param name="y">The top of the line.</param>
    /// <remarks>
    /// Reference: <c>FUN_3E61_2090</c>. The position is clamped to at least 1 so an
    /// over-wide status never reaches the window edge.
    /// </remarks>
    public void Draw(int member, int left, int y)
    {
        IWindowCanvas window = _world.HudText.Window
            ?? throw new InvalidOperationException(
                "The main window is not set (DS:11A4 is null).");
        string text = Text(member);
        // Example: a 30-pixel text in the 50-pixel field starts at left + 10. Wider text starts
        // left of the field until the clamp below.
        int x = left + (FieldWidth - window.TextWidth(text)) / 2;
        if (x < 1)
        {
            x = 1;
        }

        window.DrawText(text, x, y, window.TextColor, window.ShadeColor);
    }

    private EffectKindFlags Flags =>
        _world.EffectScreen.KindFlags
            ?? throw new InvalidOperationException(
                "The effect kind table is not set (EffectScreen.KindFlags).");

    /// <summary>The 50-pixel field the text is centred in.</summary>
    public const int FieldWidth = 50;
}
