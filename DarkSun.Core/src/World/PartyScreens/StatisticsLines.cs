/*
 * Draws the statistics screen's class line and fills its three weapon rows, one after the other.
 * The rows work in three passes. First each row's backdrop frame is drawn. Then the selected
 * actor's attacks are walked through WeaponLines.Next. Each found item's picture is drawn into its
 * band's box, and the item and its mode are recorded in StatisticsHover for that band.
 * DrawWeaponLines needs Window set.
 */
using DarkSun.Core.Frontend;
using DarkSun.Core.World.Combat;
using DarkSun.Core.World.Inventory;

namespace DarkSun.Core.World.PartyScreens;

/// <summary>
/// The statistics screen's class line and its three weapon rows: each row's backdrop frame, then
/// the item's picture centred in a sixteen-pixel box, or clipped to it when larger.
/// </summary>
public sealed class StatisticsLines
{
    /// <summary>
    /// Row controls are consecutive from here: band 0, 1 and 2 use 11215, 11216 and 11217.
    /// </summary>
    public const int FirstLineControl = 11215;
    public const int FrameSet = 8;
    public const int WeaponFrame = 2;
    public const int PictureSize = 16;
    private const int ClassNames = 4608;
    private const int ClassCount = 20;
    private const int ItemPicture = 12;
    private const byte OffhandSlot = 10;
    private const int Lines = 3;

    private readonly PieceBitmaps _pieces;

    public StatisticsLines(GameWorld world, PieceBitmaps pieces)
    {
        _pieces = pieces ?? throw new ArgumentNullException(nameof(pieces));
        World = world ?? throw new ArgumentNullException(nameof(world));
    }

    public GameWorld World { get; }
    public IWindowCanvas? Window { get; set; }

    private PartsData Data => World.InterfaceData ?? throw new InvalidOperationException("The interface data is not loaded (LoadExecutableTables).");
    private IWindowCanvas Statistics => Window ?? throw new InvalidOperationException("The statistics window is not open (40DE:0000 is null).");
    private IPartyPresentation Presentation => World.PartyPresentation;

    /// <summary>
    /// The last argument tells ClassLine whether the statistics window is currently set, whichever
    /// window is passed in.
    /// </summary>
    public void DrawClassLine(IWindowCanvas window, ReadOnlySpan<byte> character, int x, int y)
        => new ClassLine(Data).Draw(window, character, x, y, Data.Texts(ClassNames, ClassCount), Window is not null);

    public void DrawWeaponLines()
    {
        var window = Statistics;
        var hovers = World.StatisticsHover;
        var records = World.CombatRecords;
        // Bands that get no picture in this pass keep Empty (-1) in both hover arrays.
        hovers.Reset();
        var rectangle = new GuiRectangle();
        var backdrop = _pieces.Load(FrameSet);
        // If the frame set fails to load, the backdrops are skipped but the pictures are still
        // drawn.
        if (backdrop is not null)
        {
            for (var row = 0; row < Lines; row++)
            {
                ScreenWindow.QueryRectangle(window.Controls, FirstLineControl + row, ref rectangle);
                backdrop.Draw((short)(rectangle.Left + window.Left), (short)(rectangle.Top + window.Top), WeaponFrame);
            }
        }
        var attacks = new AttackList();
        attacks.Collect(World, World.Inventory.State.SelectedActor);
        // Each call resumes from the previous result. A result of -1 leaves the row empty and
        // resets the search start for the next row.
        var index = -1;
        for (var row = 0; row < Lines; row++)
        {
            index = WeaponLines.Next(attacks, records, row, index);
            if (index == -1) continue;
            var item = attacks.Index(index);
            var record = records.Item(item);
            var mode = CombatRecords.Word(record, 18);
            var icon = CombatRecords.Word(record, ItemPicture);
            // A zero picture word is filled from the containers' icon and written back, so later
            // draws reuse it.
            if (icon == 0)
            {
                icon = (short)World.Containers.ItemIcon(item);
                CombatRecords.SetWord(record, ItemPicture, icon);
            }
            var bitmap = icon != 0 ? Presentation.LoadBitmap(icon) : null;
            if (bitmap is null) continue;
            // Row 0 always uses band 0. A later row uses band 2 when record byte 17 is the
            // off-hand slot 10, otherwise band 1.
            var band = row == 0 ? 0 : record[17] == OffhandSlot ? 2 : 1;
            hovers.Items[band] = item;
            hovers.Texts[band] = mode;
            // A nonzero result skips drawing, but the hover entry for the band is already
            // recorded.
            if (ScreenWindow.QueryRectangle(window.Controls, FirstLineControl + band, ref rectangle) != 0) continue;
            var left = (short)(rectangle.Left + window.Left);
            var top = (short)(rectangle.Top + window.Top);
            var width = (short)bitmap.Width(0);
            var height = (short)bitmap.Height(0);
            // A picture wider or taller than 16 is clipped to the box from (left+1, top+1) to
            // (left+16, top+16). A smaller one is centred: width 10 gives left + 3 + 1.
            if (width > PictureSize || height > PictureSize)
            {
                // If the clipped draw fails, the method returns before the window refresh.
                if (!Presentation.DrawBitmapClipped(bitmap, (short)(left + 1), (short)(top + 1), (short)(left + 1), (short)(top + 1),
                    (short)(left + PictureSize), (short)(top + PictureSize)))
                    return;
            }
            else bitmap.Draw((short)(left + (PictureSize - width) / 2 + 1), (short)(top + (PictureSize - height) / 2 + 1), 0);
        }
        window.Refresh();
    }
}
