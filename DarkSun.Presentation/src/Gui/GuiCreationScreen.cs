/*
 * Connects the engine's character-creation rules to the GUI stack: it opens the main creation
 * window and the optional sphere and element side windows, passes their messages back to the
 * rules, and draws the character sheet from the rules' scratch arrays. WindowOpening must run
 * first; it clears any earlier window, paints the background and portrait ring, then MakeSurfaces
 * pairs each redrawable page area with a backup surface copied from it. Later redraws
 * (PicturesChanged, WriteName, DrawPart) copy a backup back over its area before painting the new
 * content. Drawing goes through Page so the cursor is erased around it, and CloseWindows releases
 * every surface and window and clears the dispatcher handlers.
 */
namespace DarkSun.Presentation.Gui;

using System.Linq;
using DarkSun.Core.Frontend;
using DarkSun.Core.World;
using DarkSun.Core.World.Inventory;
using DarkSun.Presentation.Gui.Inventory;

/// <summary>The 3011 creation window, its 3012/3013 side-tables and surfaces.</summary>
public sealed class GuiCreationScreen : ICreationScreen
{
    /// <summary>The fixed 3011 template id.</summary>
    public const int MainWindow = 3011;
    /// <summary>The fixed 3012 (sphere) template id.</summary>
    public const int SphereWindow = 3012;
    /// <summary>The fixed 3013 (element) template id.</summary>
    public const int ElementWindow = 3013;
    /// <summary>The left column 3012 and 3013 share.</summary>
    public const int SideLeft = 210;
    /// <summary>The top 3012 and 3013 share.</summary>
    public const int SideTop = 88;

    /// <summary>
    /// Control ids: 2038–2041 plus the opener 2046 belong to the sphere window, 2042–2045 plus 2047
    /// to the element window; ControlState and SubCallback test these ranges.
    /// </summary>
    private const int FirstSphere = 2038;
    private const int SphereDim = 2041;
    private const int ElementOpener = 2046;
    private const int FirstElement = 2042;
    private const int LastElement = 2045;
    private const int ElementClose = 2047;
    private const int BackgroundPiece = 1;
    /// <summary>
    /// Added to the race picture number read from the combat scratch, so a stored picture of 2
    /// draws piece 20.
    /// </summary>
    private const int RacePieceBase = 18;
    private const int ClassMarker = 20047;
    /// <summary>
    /// Die bitmaps count up from this id; DrawDie clamps the die to 0–10, giving ids 20048 to
    /// 20058.
    /// </summary>
    private const int FirstDie = 20048;
    private const int DieX = 139;
    private const int DieY = 66;
    private const int ClassMarkX = 218;
    private const int RaceX = 50;
    private const int RaceY = 60;
    private const int PortraitX = 145;
    private const int PortraitY = 22;
    /// <summary>
    /// Start of ten rectangles of 8 bytes each, four 16-bit words apiece, read through Rectangle;
    /// rectangle 2, word 1 is at 3938 + 16 + 2 = 3956.
    /// </summary>
    private const int RectangleTable = 3938;
    private const int Rectangles = 10;
    private const int NameFormat = 3706;
    private const int NameText = 3715;
    private const int NameX = 4;
    private const int NameY = 125;
    private const int ElementFormat = 3601;
    private const int ElementTitle = 3610;
    private const int SphereFormat = 4306;
    private const int SphereTitle = 4315;
    private const int TitleX = 14;
    private const int TitleY = 6;
    private const int SheetTransparent = 0xff;
    /// <summary>
    /// Sheet text rows start this many pixels above a rectangle's top word; the hit- and
    /// psionic-point numbers are also moved PointsOffset to the right.
    /// </summary>
    private const int RowOffset = 2;
    private const int PointsOffset = 21;

    /// <summary>The five portrait-ring pieces and where each is drawn.</summary>
    private static readonly int[] PanelIds = [20083, 20084, 20085, 20086, 20087];
    /// <summary>
    /// Matched to PanelIds by index, so both arrays must keep the same length and order.
    /// </summary>
    private static readonly (int X, int Y)[] PanelAt =
    [
        (135, 19),
        (0, 0),
        (129, 70),
        (208, 0),
        (210, 88),
    ];

    private readonly GuiStack _stack;
    private readonly GameWorld _world;
    private readonly PartsData _data;
    private readonly SheetNames _names;
    private readonly SheetNumbers _numbers;
    private readonly SheetClasses _classes;
    private readonly ExperienceLine _experience;
    private readonly DamageLine _damage;
    /// <summary>
    /// For each sheet rectangle, _subs[i] is a sub-surface over the inventory page and _backups[i]
    /// a separate surface holding that area as it was when MakeSurfaces ran.
    /// </summary>
    private readonly ushort[] _subs = new ushort[Rectangles];
    private readonly ushort[] _backups = new ushort[Rectangles];
    /// <summary>
    /// Pairs for the portrait panel, the race strip and the name field: index 0 is the page
    /// sub-surface, index 1 its backup; a zero entry means none was made.
    /// </summary>
    private readonly ushort[] _panel = new ushort[2];
    private readonly ushort[] _strip = new ushort[2];
    private readonly ushort[] _field = new ushort[2];
    /// <summary>
    /// _surfaces is true from MakeSurfaces until CloseWindows releases them; _shown lets Present
    /// select the cursor image only on its first call after WindowOpening.
    /// </summary>
    private bool _surfaces;
    private bool _shown;

    /// <summary>Builds the creation screen over the GUI stack, the world and the shared sheet tables.</summary>
    public GuiCreationScreen(GuiStack stack, GameWorld world, PartsData data, CreationTables tables)
    {
        _stack = stack ?? throw new System.ArgumentNullException(nameof(stack));
        _world = world ?? throw new System.ArgumentNullException(nameof(world));
        _data = data ?? throw new System.ArgumentNullException(nameof(data));
        System.ArgumentNullException.ThrowIfNull(tables);
        _names = new SheetNames(data);
        _numbers = new SheetNumbers(data);
        _classes = new SheetClasses(data);
        _experience = new ExperienceLine(tables);
        _damage = new DamageLine(world);
    }

    /// <summary>The engine's creation-screen name store and sheet drawer.</summary>
    public CharacterCreation? Creation { get; set; }

    /// <summary>The open 3011 window.</summary>
    public GuiOpenWindow? Window { get; private set; }

    /// <summary>The open 3012 window, or <c>null</c> when it is not up.</summary>
    public GuiOpenWindow? Sphere { get; private set; }

    /// <summary>The open 3013 window, or <c>null</c> when it is not up.</summary>
    public GuiOpenWindow? Element { get; private set; }

    /// <summary>A batch of page drawing, off the screen while the display is live.</summary>
    private void Page(System.Action draw)
    {
        // The finally redraws the cursor even when draw throws, so a failed draw does not leave
        // the cursor erased.
        _stack.Cursor.EraseIfPagesAgree();
        try
        {
            draw();
        }
        finally
        {
            _stack.Cursor.DrawIfPagesAgree();
        }
    }

    /// <summary>Opens a window with its cursor held down.</summary>
    private GuiOpenWindow? OpenQuiet(int template, int x, int y, System.Func<GuiMessage, int> callback)
    {
        GuiCursor<GuiBitmap> cursor = _stack.Cursor;
        cursor.EraseIfPagesAgree();
        // Holds cursor drawing off while the window is built; the finally lowers the counter again
        // even if OpenWindow throws, then selects the cursor image.
        cursor.DrawLocked++;
        try
        {
            return _stack.OpenWindow(template, x, y, callback);
        }
        finally
        {
            cursor.DrawLocked--;
            _stack.CursorImages.Select(6001, 1);
        }
    }

    /// <summary>
    /// Throws rather than returning null, so sheet drawing needs Creation set first; the message
    /// callbacks check Creation themselves and answer 0 without it.
    /// </summary>
    private CharacterCreation Rules => Creation
        ?? throw new System.InvalidOperationException("The creation rules are not set.");

    private IWindowCanvas Canvas => _stack.Inventory.Canvas(Window
        ?? throw new System.InvalidOperationException("The creation window is not open."));

    /// <summary>
    /// The selected actor, passed as both actor arguments of the armour-class query in DrawPart.
    /// </summary>
    private int Slot => _world.Inventory.State.SelectedActor;

    /// <summary>The rules have settled; there is no state to fold in.</summary>
    public void Changed()
    {
    }

    /// <summary>A creation control is dimmed or re-enabled.</summary>
    public void ControlState(int control, int state)
    {
        // Pattern 'and' binds before 'or', so 2038–2041 or 2046 go to Sphere, 2042–2045 or 2047 to
        // Element, and everything else to the main window; 2043, for example, targets the element
        // window.
        GuiOpenWindow? window = control is >= FirstSphere and <= SphereDim or ElementOpener
            ? Sphere
            : control is >= FirstElement and <= LastElement or ElementClose
                ? Element
                : Window;
        // No redraw when the owning window is closed or SetState returns nonzero.
        if (window == null || window.Controls.SetState(control, state) != 0)
        {
            return;
        }
        _stack.RedrawShownButton(window, control);
    }

    /// <summary>Opens the window over the background and draws the portrait-ring pieces.</summary>
    public void WindowOpening(int slot, bool isNew)
    {
        // Releases surfaces and windows left from an earlier opening before the background is
        // repainted.
        CloseWindows();
        _shown = false;
        _stack.Colors.Set(5, 52);
        Page(() => _stack.Inventory.Pieces.Draw(BackgroundPiece, 0, 0, 0));
        Window = OpenQuiet(MainWindow, 0, 0, MainCallback)
            ?? throw new System.InvalidOperationException("The creation window could not be opened.");
        // Keys and every unrouted message go to the main callback once the window is open.
        _stack.KeyTarget.Window = Window;
        _stack.Dispatcher.SetGlobalHandler(MainCallback);
        for (int i = 0; i < PanelIds.Length; i++)
        {
            int id = PanelIds[i];
            (int x, int y) = PanelAt[i];
            Page(() => _stack.Inventory.DrawPicture(id, 0, x, y));
        }
        // Made last so each backup holds the background plus ring pieces; later restores return an
        // area to exactly that state.
        MakeSurfaces();
    }

    /// <summary>A die piece, from 20048 on.</summary>
    public void DrawDie(int die)
    {
        // A die of 3 loads bitmap 20051; anything above 10 loads 20058 and anything below 0 loads
        // 20048.
        GuiBitmap? bitmap = _stack.Resources.LoadGuiBitmap("BMP ", (uint)(FirstDie + System.Math.Clamp(die, 0, Rectangles)));
        if (bitmap != null)
        {
            Page(() => _stack.Drawing.DrawBitmap(_stack.Inventory.Page, DieX, DieY, 0, bitmap, 0));
        }
    }

    /// <summary>Draws the race picture, the portrait and the name label.</summary>
    public void OpeningPictures()
    {
        DrawPictures();
        InterfaceColours colours = _stack.Inventory.Colours;
        Page(() => Canvas.FormatText(NameX, NameY, _data.Text(NameFormat),
            0, SheetTransparent, 254, 52, 20, colours.Shade, _data.Text(NameText)));
    }

    /// <summary>Restores the picture areas and redraws them.</summary>
    public void PicturesChanged()
    {
        Page(() =>
        {
            // Copies each backup over its page sub-surface, wiping the old race picture and
            // portrait before DrawPictures paints the new ones.
            _stack.Canvases.Copy((short)_panel[1], (short)_panel[0]);
            _stack.Canvases.Copy((short)_strip[1], (short)_strip[0]);
        });
        DrawPictures();
    }

    private void DrawPictures()
    {
        byte[] combat = Rules.ScratchCombat;
        // Little-endian 16-bit picture number from bytes 24 and 25 of the combat scratch; bytes 2
        // and 0 give 2.
        int picture = combat[24] | combat[25] << 8;
        Page(() =>
        {
            _stack.Inventory.Pieces.DrawCentred(picture + RacePieceBase, RaceX, RaceY, 0);
            new PortraitBox(_stack.Inventory.Pieces).Draw(combat, PortraitX, PortraitY);
        });
    }

    /// <summary>Replaces the name field, restoring the blanked field first.</summary>
    public void WriteName(string name)
    {
        GuiOpenWindow window = Window ?? throw new System.InvalidOperationException("The creation window is not open.");
        // The field backup exists only when MakeSurfaces found the EBOX control; without it the
        // text is replaced with no restore.
        if (_surfaces && _field[1] != 0)
        {
            Page(() => _stack.Canvases.Copy((short)_field[1], (short)_field[0]));
        }
        // The name is stored one Latin-1 byte per character.
        _stack.Manager.SetEditText(window, NameControl, System.Text.Encoding.Latin1.GetBytes(name));
    }

    /// <summary>The name field, or <c>null</c> when the window is not open.</summary>
    public string? ReadName()
    {
        GuiOpenWindow? window = Window;
        if (window == null)
        {
            return null;
        }
        // One byte more than the 15 requested; a negative result from GetEditText means failure
        // and gives null.
        byte[] buffer = new byte[16];
        return _stack.Manager.GetEditText(window, NameControl, buffer, 15) < 0 ? null : TextOf(buffer);
    }

    private static string TextOf(byte[] buffer)
    {
        // Text ends at the first zero byte, or at the buffer's end when there is none.
        int at = System.Array.IndexOf(buffer, (byte)0);
        return System.Text.Encoding.Latin1.GetString(buffer, 0, at < 0 ? buffer.Length : at);
    }

    private const int NameControl = 4003;

    /// <summary>Draws the two label columns, the sphere and element arrows and the advantage bullets.</summary>
    public void SheetFrame() => Page(DrawSheetFrame);

    private void DrawSheetFrame()
    {
        IWindowCanvas canvas = Canvas;
        // Rectangle 0 anchors the ability column: labels sit 23 pixels left and 2 up of it,
        // bullets 30 pixels left.
        int labelX = Rectangle(0, 0);
        int strength = Rectangle(0, 1);
        _names.AbilityLabels(canvas, labelX - 23, strength - 2);
        CreationSheet.Bullets((short)(labelX - 30), (short)strength, 1, (short)canvas.ShadeColor,
            (short left, short top, short right, short bottom, short colour) =>
                canvas.FillRectangle(left, top, right, bottom, colour));
        int top = Rectangle(2, 0);
        int sphereLeft = Rectangle(2, 1);
        int elementTop = Rectangle(6, 0);
        int elementLeft = Rectangle(6, 1);
        // Sphere and element markers go 7 pixels above the tops of rectangles 2 and 6.
        SheetMarkers.Draw(canvas, top - 7, sphereLeft, elementTop - 7, elementLeft, 1);
    }

    /// <summary>The class-group marker the engine redraws on class 2042.</summary>
    public void DrawClassMark(int cls, int y)
    {
        GuiBitmap? bitmap = _stack.Resources.LoadGuiBitmap("BMP ", ClassMarker);
        if (bitmap != null)
        {
            Page(() => _stack.Drawing.DrawBitmap(_stack.Inventory.Page, ClassMarkX, y, 0, bitmap, 1));
        }
    }

    /// <summary>Redraws one side column from the rules' just-copied character.</summary>
    public void SheetPart(CreationSheetPart part)
    {
        if (Window != null)
        {
            Page(() => DrawPart(part));
        }
    }

    private void DrawPart(CreationSheetPart part)
    {
        IWindowCanvas canvas = Canvas;
        // Sheet values come from the rules' Scratch and ScratchCombat arrays, which reflect
        // whatever character the rules last copied there.
        byte[] scratch = Rules.Scratch;
        byte[] combat = Rules.ScratchCombat;
        switch (part)
        {
            case CreationSheetPart.Abilities:
                // Abilities passes its restore as a callback so AbilityRows decides when the
                // backup goes back; every other part restores first and then draws.
                _numbers.AbilityRows(canvas, combat, () => Restore(0), Rectangle(0, 0), Rectangle(0, 1));
                break;
            case CreationSheetPart.GenderAndRace:
                Restore(1);
                // A rectangle top of 40 starts the row at 38, RowOffset pixels higher.
                _names.GenderAndRace(canvas, scratch, Rectangle(1, 0), Rectangle(1, 1) - RowOffset);
                break;
            case CreationSheetPart.Alignment:
                Restore(2);
                _names.Alignment(canvas, scratch, Rectangle(2, 0), Rectangle(2, 1) - RowOffset);
                break;
            case CreationSheetPart.Classes:
                Restore(3);
                _classes.Names(canvas, scratch, Rectangle(3, 0), Rectangle(3, 1) - RowOffset);
                break;
            case CreationSheetPart.Levels:
                Restore(4);
                _classes.Levels(canvas, scratch, Rectangle(4, 0), Rectangle(4, 1) - RowOffset);
                break;
            case CreationSheetPart.Experience:
                Restore(5);
                _experience.Draw(canvas, scratch, Rectangle(5, 0), Rectangle(5, 1) - RowOffset);
                break;
            case CreationSheetPart.HitPoints:
                Restore(6);
                // Points start PointsOffset (21) pixels right of the rectangle's left word.
                _numbers.HitPoints(canvas, scratch, combat, Rectangle(6, 0) + PointsOffset,
                    Rectangle(6, 1) - RowOffset, SheetTransparent);
                break;
            case CreationSheetPart.PsionicPoints:
                Restore(7);
                _numbers.PsionicPoints(canvas, scratch, combat, Rectangle(7, 0) + PointsOffset,
                    Rectangle(7, 1) - RowOffset, SheetTransparent);
                break;
            case CreationSheetPart.ArmourClass:
                Restore(8);
                _numbers.ArmourClass(canvas, _world.Rules.ArmorClass(Slot, Slot, false), Rectangle(8, 0),
                    Rectangle(8, 1) - RowOffset);
                break;
            case CreationSheetPart.Damage:
                Restore(9);
                _damage.Draw(canvas, Rectangle(9, 0), Rectangle(9, 1) - RowOffset);
                break;
        }
    }

    /// <summary>The 3012/3013 window of the given kind goes up over a clean one, or comes down.</summary>
    public void SubWindow(CreationSubWindow which, bool open)
    {
        // An open window of this kind is always closed first, so reopening gives a fresh window.
        GuiOpenWindow? current = which == CreationSubWindow.Element ? Element : Sphere;
        if (current != null)
        {
            _stack.Manager.CloseWindow(current, null);
            if (which == CreationSubWindow.Element)
            {
                Element = null;
            }
            else
            {
                Sphere = null;
            }
        }
        // Closing only: the kind's window is already down.
        if (!open)
        {
            return;
        }
        bool sphere = which != CreationSubWindow.Element;
        GuiOpenWindow window = OpenQuiet(sphere ? SphereWindow : ElementWindow, SideLeft, SideTop,
            sphere ? SphereCallback : ElementCallback)
            ?? throw new System.InvalidOperationException("The creation sub-window could not be opened.");
        InterfaceColours colours = _stack.Inventory.Colours;
        // The title is drawn before the window is stored in Sphere or Element, so the property
        // stays null until the window is fully set up.
        Page(() => _stack.Inventory.Canvas(window).FormatText(
            TitleX, TitleY, _data.Text(sphere ? SphereFormat : ElementFormat),
            0, SheetTransparent, 254, 254, 20, RaceY, _data.Text(sphere ? SphereTitle : ElementTitle)));
        // Remaps font colours 254 and 20 after the title draw, to 52 and the interface shade.
        _stack.Text.RemapFontColor(254, 52);
        _stack.Text.RemapFontColor(20, colours.Shade);
        _stack.CursorImages.Select(6001, 1);
        if (sphere)
        {
            Sphere = window;
        }
        else
        {
            Element = window;
        }
    }

    /// <summary>Puts the displayed surfaces forward once every page is final.</summary>
    public void Present()
    {
        // Presents on every call; only the first call after an opening also reselects the cursor
        // image.
        _stack.Display.Present();
        if (!_shown)
        {
            _shown = true;
            _stack.CursorImages.Select(6001, 1);
        }
    }

    /// <summary>Closes the window and its sub-table surfaces.</summary>
    public void WindowClosing() => CloseWindows();

    /// <summary>
    /// Forwards each main-window message to the rules as a word array; without Creation it answers
    /// 0.
    /// </summary>
    private int MainCallback(GuiMessage message) => Creation?.Callback(message.ToArray()) ?? 0;

    private int SphereCallback(GuiMessage message) => SubCallback(message, true);

    private int ElementCallback(GuiMessage message) => SubCallback(message, false);

    private int SubCallback(GuiMessage message, bool sphere)
    {
        if (Creation == null)
        {
            return 0;
        }
        // Control presses with ids 2038–2047 from either side window go to Press and are answered
        // with 0; other messages go to that window's own rules callback.
        if (message.Event == GuiEvent.Control && message.ControlId is >= FirstSphere and <= ElementClose)
        {
            Creation.Press(message.ControlId);
            return 0;
        }
        ushort[] data = message.ToArray();
        return sphere ? Creation.SphereCallback(data) : Creation.ElementCallback(data);
    }

    /// <summary>One table rectangle; words are <c>{Top, Right, Bottom, Left}</c>.</summary>
    private int Rectangle(int index, int word) => _data.Word(RectangleTable + index * 8 + word * 2);

    /// <summary>Puts one backup back before it is read or repainted.</summary>
    private void Restore(int index) => _stack.Canvases.Copy((short)_backups[index], (short)_subs[index]);

    private void MakeSurfaces()
    {
        ushort page = (ushort)_stack.Inventory.Page;
        _surfaces = true;
        // Makes a sub-surface over the page rectangle and a separate surface with the same bounds,
        // then copies the page area into the second as its backup.
        System.Func<int, int, int, int, (ushort Sub, ushort Canvas)> pair = (left, top, right, bottom) =>
        {
            ushort sub = _stack.Surfaces.CreateSub(page, (short)left, (short)top, (short)right, (short)bottom);
            ushort area = _stack.Surfaces.Create((short)left, (short)top, (short)right, (short)bottom);
            _stack.Canvases.Copy((short)sub, (short)area);
            return (sub, area);
        };
        (_panel[0], _panel[1]) = pair(135, 19, 176, 52);
        (_strip[0], _strip[1]) = pair(0, 0, 90, 112);
        // Right and bottom are inclusive, so a field at left 10 and width 100 spans 10 to 109.
        GuiControlRecord? field = Window?.Controls.Find("EBOX", NameControl);
        if (field != null)
        {
            (_field[0], _field[1]) = pair(field.Left, field.Top, field.Left + field.Width - 1,
                field.Top + field.Height - 1);
        }
        // Rectangle words 0 to 3 are passed as left, top, right and bottom.
        for (int i = 0; i < Rectangles; i++)
        {
            (_subs[i], _backups[i]) = pair(Rectangle(i, 0), Rectangle(i, 1), Rectangle(i, 2), Rectangle(i, 3));
        }
    }

    /// <summary>Releases the generated surfaces and closes whichever creation windows are open.</summary>
    private void CloseWindows()
    {
        // With nothing open and no surfaces it returns without touching the input mode or the
        // dispatcher.
        if (Window == null && Sphere == null && Element == null && !_surfaces)
        {
            return;
        }
        _stack.SetInputMode(0);
        if (_surfaces)
        {
            // Zero entries, such as the field pair when no EBOX control was found, are skipped.
            foreach (ushort surface in _panel.Concat(_strip).Concat(_field).Concat(_subs).Concat(_backups))
            {
                if (surface != 0)
                {
                    _stack.Surfaces.Release((short)surface);
                }
            }
            _surfaces = false;
        }
        // Side windows close before the main one.
        foreach (GuiOpenWindow? window in new[] { Sphere, Element, Window })
        {
            if (window != null)
            {
                _stack.Manager.CloseWindow(window, null);
            }
        }
        Sphere = null;
        Element = null;
        Window = null;
        // Clears the global handler WindowOpening set, plus the scene and idle callbacks.
        _stack.Dispatcher.SetGlobalHandler(null);
        _stack.Dispatcher.SetSceneCallback(null);
        _stack.Dispatcher.SetIdleCallback(null);
    }
}
