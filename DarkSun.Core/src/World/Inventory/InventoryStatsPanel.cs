using DarkSun.Core.Frontend;
using DarkSun.Core.Text;
using DarkSun.Core.World.Combat;

namespace DarkSun.Core.World.Inventory;

/// <summary>The stats panel behind the inventory (routine 9).</summary>
public sealed class InventoryStatsPanel
{
    private const int PanelPicture = 2; // the parchment sheet behind the stats
    private const int PanelPictureX = 233;
    private const int PanelPictureY = 4;
    private const int LabelsX = 236;
    private const int LabelsY = 53;
    private const int ScoreX = 260; // the ability scores beside their labels

    private const int RowHeight = 7;
    private const int Abilities = 6; // Stren through Wis
    private const int PsionicLabelY = 99;
    private const int PsionicCentreX = 281;
    private const int ArmourY = 113; // the armour class below the psionic block
    private const int AttacksY = 120;

    private const int ScoreFormat = 6723; // the plain score rows
    private const int PsionicLabelFormat = 6732; // the first line of the psionic block

    // Two controls set while the statistics block is shown.
    public const int FirstHiddenControl = 13303;
    public const int SecondHiddenControl = 13304;

    public const int PanelTextColor = 47;

    private readonly PieceBitmaps _pieces;

    /// <summary>Draws the stats panel for <paramref name="world"/>.</summary>
    public InventoryStatsPanel(GameWorld world, PieceBitmaps pieces)
    {
        _pieces = pieces ?? throw new ArgumentNullException(nameof(pieces));
        World = world ?? throw new ArgumentNullException(nameof(world));
    }

    /// <summary>The world.</summary>
    public GameWorld World { get; }

    private PartsData Data => World.InterfaceData
        ?? throw new InvalidOperationException("The interface data is not loaded (LoadExecutableTables).");

    /// <summary>Routine 9.</summary>
    public void Draw(IWindowCanvas window)
    {
        ArgumentNullException.ThrowIfNull(window);

        // The controls and the sheet come before the empty-slot check, so an empty slot still gets
        // a blank sheet.
        window.Controls.SetState(FirstHiddenControl, 1);
        window.Controls.SetState(SecondHiddenControl, 1);
        _pieces.Draw(PanelPicture, PanelPictureX, PanelPictureY);

        short actor = World.Inventory.State.SelectedActor;
        CombatRecords records = World.CombatRecords;
        Span<byte> character = records.Character(actor);
        if (CombatRecords.Word(character, 16) == 0)
        {
            return;
        }

        window.SetTextColor(PanelTextColor);

        // The ability labels.
        new SheetNames(Data).AbilityLabels(window, LabelsX, LabelsY);

        Span<byte> combatant = records.Combatant(actor);
        // Scores are signed bytes 34 ... 39 of the combatant record. Row n sits at y = 53 + 7n, so
        // the sixth is at 88.
        for (int row = 0; row < Abilities; row++)
        {
            // The ability scores, beside their labels (lines 1 ... 6).
            window.FormatText(
                ScoreX,
                (short)(row * RowHeight + LabelsY),
                Data.Text(ScoreFormat),
                0,
                255,
                254,
                window.TextColor,
                20,
                window.ShadeColor,
                (int)(sbyte)combatant[34 + row]);
        }

        // The psionic block (line 7, then 8 and 9).
        window.FormatText(
            LabelsX,
            PsionicLabelY,
            Data.Text(PsionicLabelFormat),
            0,
            255,
            254,
            window.TextColor,
            20,
            window.ShadeColor);

        SheetNumbers numbers = new(Data);
        numbers.PsionicPoints(window, character, combatant, PsionicCentreX, PsionicLabelY, 255);
        numbers.ArmourClass(
            window,
            World.Rules.ArmorClass(actor, actor, flank: false),
            LabelsX,
            ArmourY);
        World.AttackLines.Draw(window, actor, LabelsX, AttacksY, window.TextColor, window.ShadeColor);
    }
}
