/*
 * Fills the item information book with one of two pages: a page of details or a page of the party
 * members who can use the item. Redraw uses the details toggle in the inventory state to pick the
 * page. When the item has no users to list, Redraw switches the toggle to the details page without
 * drawing anything, so the details appear on a later call. DrawPanel lays the item's picture in
 * the top left and then stacks rows below it: name, price, weight, class rows and armour bonus.
 * The price and weight rows go beside the picture when there is one. Template fields are read only
 * when the item's template number is below 9999; otherwise they count as zero. DrawBackground
 * needs Pieces to be set first.
 */
using DarkSun.Core.Frontend;
using DarkSun.Core.Text;
using DarkSun.Core.World.Combat;

namespace DarkSun.Core.World.Inventory;

/// <summary>Draws an item's details and its users (routine 699) into the information book.</summary>
public sealed class ItemDetailsPanel
{
    private const int RowHeight = 7;
    private const int Foreground = 129;
    private const int Background = 150;
    private const int TextX = 13;
    private const int FirstRowY = 12;

    // Template type bits selecting the extra rows.
    private const int ClassBits = 19;
    /// <summary>
    /// This bit is tested in both the template's kind byte and its excess byte, with a different
    /// use in each.
    /// </summary>
    private const int KindTwoHanded = 0x40;
    private const int DetailsMode = 6;
    private const int DefaultMode = 4;
    private const int BackgroundPicture = 11; // the parchment
    private const int UseButton = 15305;
    private const int FrameIcon = 15104; // the frame a small picture is framed with
    private const int FrameState = 3;
    /// <summary>
    /// Pictures narrower and shorter than this are drawn inside a 16 by 16 frame.
    /// </summary>
    private const int SmallPicture = 17; // pictures smaller than this are drawn framed, centred
    private const int TooWide = 85; // beyond this the picture is dropped
    private const int TooTall = 43;
    private const int HeavyWeight = 30;

    // The detail texts.
    private const int CountPrefix = 13404;
    private const int TwoHandedMaterial = 13408;
    private const int Plain = 13417; // the plain name line
    private const int TwoHandedOnly = 13421;
    private const int Enchanted = 13430;
    private const int Price = 13437;
    private const int Heavy = 13441;
    private const int ArmorBonus = 13447;
    private const int UsableBy = 13459;
    private const int NoOne = 13471;

    /// <summary>The first item id drawn with the default icon.</summary>
    public const int FirstPictureId = 30029;

    /// <summary>The last item id drawn with the default icon.</summary>
    public const int LastPictureId = 30999;
    public const int DefaultIcon = 11103;

    private readonly IItemDetailsHost _host;

    /// <summary>Draws details for <paramref name="world"/>.</summary>
    public ItemDetailsPanel(GameWorld world, IItemDetailsHost host)
    {
        World = world ?? throw new ArgumentNullException(nameof(world));
        _host = host ?? throw new ArgumentNullException(nameof(host));
    }

    /// <summary>The world.</summary>
    public GameWorld World { get; }

    /// <summary>The table of pictures.</summary>
    public PieceBitmaps? Pieces { get; set; }

    private CombatRecords Records => World.CombatRecords;
    private InventoryState State => World.Inventory.State;
    private PartsData Data => World.InterfaceData
        ?? throw new InvalidOperationException("The interface data is not loaded (LoadExecutableTables).");

    /// <summary>Routine 699 — the item panel, with nothing held.</summary>
    public int DrawPanel(IWindowCanvas window, int item)
    {
        ArgumentNullException.ThrowIfNull(window);

        // The unchecked cast maps negative items to values above 9999, so they also return 0
        // without drawing.
        if (unchecked((ushort)item) >= 9999)
        {
            return 0;
        }

        window.SetMode(DetailsMode);
        Span<byte> record = Records.Item(item);
        ushort template = (ushort)CombatRecords.Word(record, 10);
        int x = TextX;

        (bool picture, int width, int y) = DrawPicture(window, item, template);

        // The template fields the rows read.
        Span<byte> tmpl = template < 9999 ? Records.Template(template) : [];
        int typeFlags = template < 9999 ? CombatRecords.Word(tmpl, 0) : 0;
        int excess = template < 9999 ? tmpl[15] : 0;
        int kind = template < 9999 ? tmpl[8] : 0;
        int count = CombatRecords.Word(record, 2);
        // An item is stackable only when its count is nonzero, its template is known and bit 2 of
        // the template's excess byte is set; both the count prefix and the total price rely on
        // this.
        bool stackable = count != 0 && template < 9999 && (excess & 2) != 0;

        // The name — or the count, kind and name of a stackable item.
        int nameId = CombatRecords.Word(record, 18);
        if (nameId != 9999)
        {
            y = DrawNameRows(window, record, nameId, template < 9999, count, stackable,
                typeFlags, excess, kind, x, y);
        }

        // The price.
        int cost = CombatRecords.Word(record, 6);
        // A cost of 0 or 9999 shows no price, and a non-stackable item with a cost of 1 shows none
        // either.
        switch (cost)
        {
            case 0:
            case 9999:
                break;
            default:
                if (stackable)
                {
                    // A stackable item shows its total price, cost times count, so a cost of 5
                    // with a count of 3 shows 15.
                    DrawPrice(window, (short)(cost * count), picture, width, x, ref y);
                }
                else if (cost != 1)
                {
                    DrawPrice(window, cost, picture, width, x, ref y);
                }
                break;
        }

        // The heaviness, the detail line and the armour bonus.
        if (template < 9999 && (typeFlags & 1) != 0 && (excess & KindTwoHanded) == 0
            && CombatRecords.Word(tmpl, 4) > HeavyWeight)
        {
            // Beside a picture, the weight row goes on the second row at y = 19 and leaves y
            // unchanged; without a picture it takes the next row.
            window.DrawText(Data.Text(Heavy), picture ? width + 15 : x, picture ? FirstRowY + RowHeight : y, Foreground, Background);
            if (!picture)
            {
                y += RowHeight;
            }
        }

        if (template < 9999 && (typeFlags & ClassBits) != 0)
        {
            // ItemRows.Draw returns the number of rows it drew, and y moves down by seven pixels
            // per row.
            y += World.ItemRows.Draw(window, item, x, y, Foreground, Background, 9999) * RowHeight;
        }

        if (template < 9999 && (excess & 0x80) != 0)
        {
            // The bonus shown is the template's signed byte 18 plus the item's signed byte 20, so
            // 2 and -1 show as 1.
            window.DrawText(
                PrintfFormatter.Format(Data.Text(ArmorBonus), (sbyte)tmpl[18] + (sbyte)record[20]),
                x,
                y,
                Foreground,
                Background);
        }

        window.Refresh();
        window.SetMode(DefaultMode);
        return 1;
    }

    private (bool Picture, int Width, int Y) DrawPicture(IWindowCanvas window, int item, int template)
    {
        IPieceBitmap? picture = _host.ItemPicture(item);
        int width = 0;
        int height = 0;
        if (picture is not null)
        {
            width = picture.Width();
            height = picture.Height();
            // A template whose kind byte has any bit of 0x30 set drops a picture wider than 85 or
            // taller than 43, and the rows then start at the top.
            if (template < 9999 && (Records.Template(template)[8] & 0x30) != 0
                && (width > TooWide || height > TooTall))
            {
                picture = null;
            }
        }

        int y = FirstRowY;
        bool present = false;
        if (picture is not null)
        {
            present = true;
            // A small picture is centred in the frame, so a 10 by 8 picture is drawn at offset (16
            // + 3, 16); the rows start at y = 28, and text beside it starts at x = 18 + 15 = 33.
            if (width < SmallPicture && height < SmallPicture)
            {
                IPieceBitmap? frame = _host.Icon(FrameIcon);
                frame?.Draw(window.Left + FirstRowY, window.Top + 11, FrameState);
                picture.Draw(window.Left + (16 - width) / 2 + TextX, window.Top + (16 - height) / 2 + FirstRowY);
                y = 28;
                width = 18;
            }
            else
            {
                picture.Draw(window.Left + TextX, window.Top + FirstRowY);
                // A large picture pushes the rows below it, and its own width decides where text
                // beside it starts.
                y = height + FirstRowY;
            }
        }

        return (present, width, y);
    }

    private int DrawNameRows(
        IWindowCanvas window,
        ReadOnlySpan<byte> record,
        int nameId,
        bool known,
        int count,
        bool stackable,
        int typeFlags,
        int excess,
        int kind,
        int x,
        int y)
    {
        // The material line starts after the count prefix, so width holds the x position of the
        // next text, not a size.
        int width = x;
        if (known)
        {
            if (stackable)
            {
                string prefix = PrintfFormatter.Format(Data.Text(CountPrefix), count);
                window.DrawText(prefix, x, y, Foreground, Background);
                width += window.TextWidth(prefix);
            }

            bool wide = (typeFlags & ClassBits) != 0 && (excess & KindTwoHanded) != 0;
            // A kind with bit 0x40 set draws a material line only when the item is also wide, and
            // that line is then the two-handed text, not a formatted material.
            if ((kind & KindTwoHanded) == 0 || wide)
            {
                string material = Data.Material(kind & 0xF) ?? string.Empty;
                string name = (kind & KindTwoHanded) != 0 ? Data.Text(TwoHandedOnly)
                    : PrintfFormatter.Format(Data.Text(wide ? TwoHandedMaterial : Plain), material);
                window.DrawText(name, width, y, Foreground, Background);
                y += RowHeight;
            }
        }

        // The name, with the bonus of an enchanted item.
        if (!known || (typeFlags & ClassBits) == 0)
        {
            string itemName = GameText.CString(Records.Name(nameId));
            // A nonzero signed byte 20 selects the enchanted form, which shows the bonus after the
            // name.
            sbyte bonus = (sbyte)record[20];
            window.DrawText(
                bonus != 0
                    ? PrintfFormatter.Format(Data.Text(Enchanted), itemName, bonus)
                    : PrintfFormatter.Format(Data.Text(Plain), itemName),
                x,
                y,
                Foreground,
                Background);
            y += RowHeight;
        }

        return y;
    }

    private void DrawPrice(IWindowCanvas window, int amount, bool beside, int width, int x, ref int y)
    {
        window.DrawText(
            PrintfFormatter.Format(Data.Text(Price), amount),
            beside ? width + 15 : x,
            beside ? FirstRowY : y,
            Foreground,
            Background);
        if (!beside)
        {
            y += RowHeight;
        }
    }

    /// <summary>Routine 686 — who can use the item.</summary>
    public int DrawUsers(IWindowCanvas window, int item)
    {
        ArgumentNullException.ThrowIfNull(window);

        window.Controls.SetState(UseButton, 1);
        int y = 11;
        window.DrawText(Data.Text(UsableBy), TextX, y, Foreground, Background);
        // Each user gets an eight-pixel row under the header at y = 11.
        y += 8;

        int users = 0;
        for (int member = 0; member < 4; member++)
        {
            // A member counts as a user when their roster slot is occupied and the basic filter
            // accepts the item for them.
            if (CombatRecords.Word(Records.Character(member), 16) != 0
                && World.Inventory.BasicFilter(item, message: 0, member) != 0)
            {
                users++;
                // This name has no length cap, unlike the 18 bytes used for the screen's name box.
                window.DrawText(GameText.CString(Records.Combatant(member).Slice(40)), TextX, y, Foreground, Background);
                y += 8;
            }
        }

        if (users == 0)
        {
            window.DrawText(Data.Text(NoOne), TextX, y, Foreground, Background);
        }

        return users;
    }

    /// <summary>Routine 698 — the item details or its users, then the window's mode back.</summary>
    public int Redraw(IWindowCanvas? window)
    {
        if (window is null)
        {
            return 0;
        }

        short item = State.DetailsItem;
        if (State.DetailsToggle != 0)
        {
            DrawPanel(window, item);
            Span<byte> record = Records.Item(item);
            ushort template = (ushort)CombatRecords.Word(record, 10);
            // A stackable template takes the property from record byte 14; otherwise it comes from
            // byte 2.
            byte property = template < 9999 && (Records.Template(template)[15] & 2) != 0
                ? record[14]
                : record[2];

            int id = Math.Abs((int)CombatRecords.Word(record, 0));
            // A nonzero byte 15 picks the icon from the property. Otherwise, ids from 30029 to
            // 30999 (taken as absolute values) get the default icon, and all other ids get no
            // icon.
            int icon = record[15] != 0 ? ScriptedIcon(property)
                : id >= FirstPictureId && id <= LastPictureId ? DefaultIcon : 0;
            if (icon != 0)
            {
                IPieceBitmap? picture = _host.Icon(icon);
                picture?.Draw(window.Left + 76, window.Top + FirstRowY);
            }
        }
        else
        {
            ushort template = (ushort)CombatRecords.Word(Records.Item(item), 10);
            // An unknown template, or a kind byte with any bit of 0x30 set, has no users page, so
            // only the toggle is set and this call draws nothing.
            if (template >= 9999 || (Records.Template(template)[8] & 0x30) != 0)
            {
                State.DetailsToggle = 1;    // no users to list
            }
            else
            {
                DrawUsers(window, item);
            }
        }

        window.SetMode(DefaultMode);
        return 0;
    }

    /// <summary>The icon for a scripted property value.</summary>
    private static int ScriptedIcon(int counter)
    {
        // Counter 1 gives icon 21000, 150 gives 3011 and 260 gives 3111. Counters from 173 to 248
        // get the default icon, and so does 0, because its index wraps to 65535 and its index plus
        // one wraps to 0.
        ushort index = (ushort)(counter - 1);
        if (index < 138)
        {
            return index + 21000;
        }

        if (index < 172)
        {
            return index + 3000 - 138;
        }

        if ((ushort)(index + 1) >= 249)
        {
            return index + 3100 - 249 + 1;
        }

        return DefaultIcon;
    }

    /// <summary>Routine 712 — the parchment object.</summary>
    public int DrawBackground(IWindowCanvas window)
    {
        ArgumentNullException.ThrowIfNull(window);

        (Pieces ?? throw new InvalidOperationException("The table of pictures is not set."))
            .Draw(BackgroundPicture, window.Left, window.Top);
        return 0;
    }
}
