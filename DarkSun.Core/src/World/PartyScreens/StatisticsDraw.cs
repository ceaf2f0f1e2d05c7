using DarkSun.Core.Frontend;
using DarkSun.Core.World.Inventory;

namespace DarkSun.Core.World.PartyScreens;

/// <summary>
/// The parts the statistics window draws through: the party panel, the class and weapon lines,
/// the levels, damage and experience lines, the scratch record's loader and bytes, the selected
/// mode button and the picture drawer.
/// </summary>
public sealed record StatisticsDrawParts(
    PartyPanel Panel,
    StatisticsLines Lines,
    SheetClasses Classes,
    DamageLine Damage,
    Inventory.ExperienceLine Experience,
    Action<int, int> LoadScratch,
    Func<byte[]> Scratch,
    Func<int> ModeButton,
    Action<int, int, int, int> DrawPicture);

/// <summary>
/// The statistics window's drawing: the party panels, the selected actor's name and mode
/// buttons pressed and, for an active character, the sheet — ability scores, gender and race,
/// alignment, class, levels, experience, hit and psionic points, armour class, damage and the
/// weapon rows; then the name line and the picture.
/// </summary>
public sealed class StatisticsDraw
{
    // The name line's text
    public const int InactiveText = 13176;
    /// <summary>
    /// Drawn with centring 1 at 320, 11 after the name line on every draw.
    /// </summary>
    public const int Picture = 20079;
    public const int Centring = 1;
    public const int PictureX = 320;
    public const int PictureY = 11;
    private const int ScoreFormat = 13146;
    private const int HitPointsLabel = 13155;
    private const int PsionicLabel = 13165;
    // The first mode button; the selected one is pressed.
    private const int ModeRow = 11309;
    private const int Abilities = 6;
    private const int RowHeight = 7;
    private const int SheetX = 149;
    private const int AbilityY = 40;
    private const int ScoreX = 173;
    // The sheet rows
    private const int RaceY = 86;
    private const int AlignmentY = 93;
    private const int ClassY = 106;
    private const int LevelsY = 113;
    private const int ExperienceY = 120;
    private const int HitPointsY = 127;
    private const int PsionicY = 134;
    private const int ArmourY = 141;
    private const int PointsCentre = 189;
    private const int DamageX = 199;

    private readonly GameWorld _world;
    private readonly StatisticsDrawParts _parts;

    public StatisticsDraw(GameWorld world, StatisticsDrawParts parts)
    {
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _parts = parts ?? throw new ArgumentNullException(nameof(parts));
    }

    private PartsData Data => _world.InterfaceData ?? throw new InvalidOperationException("The interface data is not loaded (LoadExecutableTables).");

    public int Draw(IWindowCanvas window)
    {
        ArgumentNullException.ThrowIfNull(window);
        _parts.Panel.DrawMembers(window);
        var selected = _world.Inventory.State.SelectedActor;
        // Both the selected actor's button and the selected mode button are set to state 4,
        // pressed.
        window.Controls.SetState(11300 + selected, 4);
        window.Controls.SetState(ModeRow + _parts.ModeButton(), 4);
        var records = _world.CombatRecords;
        // A zero word at offset 16 of the character record marks an inactive character: no sheet
        // is drawn and the weapon hover rows are cleared, so nothing stale answers a hover.
        var active = Combat.CombatRecords.Word(records.Character(selected), 16) != 0;
        if (active) Sheet(window, records, selected);
        else _world.StatisticsHover.Reset();
        _parts.Panel.DrawName(window, InactiveText);
        _parts.DrawPicture(Picture, Centring, PictureX, PictureY);
        window.Refresh();
        return 0;
    }

    private void Sheet(IWindowCanvas window, Combat.CombatRecords records, int selected)
    {
        var character = records.Character(selected);
        var combatant = records.Combatant(selected);
        var names = new SheetNames(Data);
        var numbers = new SheetNumbers(Data);
        names.AbilityLabels(window, SheetX, AbilityY);
        for (var index = 0; index < Abilities; index++)
            window.FormatText(ScoreX, index * RowHeight + AbilityY, Data.Text(ScoreFormat), 0, 255, 254, window.TextColor, 20, window.ShadeColor, (int)(sbyte)combatant[34 + index]);
        names.GenderAndRace(window, character, SheetX, RaceY);
        names.Alignment(window, character, SheetX, AlignmentY);
        _parts.Lines.DrawClassLine(window, character, SheetX, ClassY);
        _parts.Classes.Levels(window, character, SheetX, LevelsY);
        // The scratch record must be loaded before Scratch is read for the experience line.
        _parts.LoadScratch(selected, selected);
        _parts.Experience.Draw(window, _parts.Scratch(), SheetX, ExperienceY);
        Label(window, HitPointsLabel, HitPointsY);
        numbers.HitPoints(window, character, combatant, PointsCentre, HitPointsY, 255);
        Label(window, PsionicLabel, PsionicY);
        numbers.PsionicPoints(window, character, combatant, PointsCentre, PsionicY, 255);
        // The selected actor is passed as both arguments.
        numbers.ArmourClass(window, _world.Rules.ArmorClass(selected, selected, false), SheetX, ArmourY);
        _parts.Damage.Draw(window, DamageX, ArmourY);
        // The weapon rows draw into the window held by StatisticsLines, not the one passed here.
        _parts.Lines.DrawWeaponLines();
    }

    private void Label(IWindowCanvas window, int format, int y)
        => window.FormatText(SheetX, y, Data.Text(format), 0, 255, 254, window.TextColor, 20, window.ShadeColor);
}
