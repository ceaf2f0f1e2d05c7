/*
 * Collects the constants and interfaces the frontend GUI is written against: keyboard words,
 * button states, colour slots, event, pointer and result codes, layout numbers and
 * character-creation enums. Drawing and input are split over narrow interfaces for surfaces,
 * cursor, glyphs, text, fills, widgets, resources and message sources. IGuiCursorSurfaces joins
 * three of them (surface operations, bitmap painting and XOR drawing) and adds per-frame bitmap
 * size queries. The title, game-over, save-menu and string-dialog hosts appear only as interfaces,
 * and nothing here holds state or runs code.
 */
namespace DarkSun.Core.Frontend;

/// <summary>
/// Each value is a BIOS keyboard word, with the scan code in the high byte and the character code
/// in the low byte. The low byte is zero for keys with no character, such as Up (0x4800) or F1
/// (0x3B00). Upper and lower letters share the scan code and differ only in the low byte, as UpperQ
/// 0x1051 and LowerQ 0x1071 show, so telling case apart needs the whole word compared.
/// </summary>
public static class BiosKey
{
    public const int
        Escape = 0x011B, Enter = 0x1C0D, Space = 0x3920, Up = 0x4800,
        Down = 0x5000, Left = 0x4B00, Right = 0x4D00, Home = 0x4700,
        End = 0x4F00, PageUp = 0x4900, PageDown = 0x5100, Delete = 0x5300,
        Backspace = 0x0E08, AltX = 0x2D00, ControlC = 0x2E03, Tab = 0x0F09,
        EqualsSign = 0x0D3D, Question = 0x353F, F1 = 0x3B00, F2 = 0x3C00,
        F3 = 0x3D00, F4 = 0x3E00, F5 = 0x3F00, F6 = 0x4000,
        One = 0x0231, Two = 0x0332, Three = 0x0433, Four = 0x0534,
        UpperQ = 0x1051, LowerQ = 0x1071, UpperW = 0x1157, LowerW = 0x1177,
        UpperT = 0x1454, LowerT = 0x1474, UpperA = 0x1E41, LowerA = 0x1E61,
        UpperS = 0x1F53, LowerS = 0x1F73, UpperG = 0x2247, LowerG = 0x2267,
        UpperH = 0x2348, LowerH = 0x2368, UpperM = 0x324D, LowerM = 0x326D;
}

/// <summary>
/// The six states form three opposite pairs, numbered 0 to 5.
/// </summary>
public static class GuiButtonState
{
    public const int Enable = 0, Disable = 1, Check = 2, Uncheck = 3, Press = 4, Release = 5;
}

public static class GuiColor
{
    /// <summary>
    /// Transparent and Font take the top two byte values, 255 and 254, while FontShade is an
    /// ordinary slot, 20.
    /// </summary>
    public const int Transparent = 255, Font = 254, FontShade = 20;

    /// <summary>The two GuiColors slots whose XOR draws the rubber band (as GuiOutline does).</summary>
    public const int Dark = 1, Bright = 8;
}

/// <summary>The pointer's repeat word while dragging: a rubber-band line or frame.</summary>
public static class GuiClickRepeat { public const int Line = 1, Frame = 2; }

public static class GuiCursorResource { public const int Default = 6001; }

public static class GuiEvent
{
    public const int Close = 1, Control = 2, Idle = 3, Four = 4, Five = 5, Key = 6;
}

/// <summary>What a window callback returns: 0 keeps the window running, -1 closes it; a message
/// the window does not handle is passed on with -1 as well.</summary>
public static class WindowResult
{
    public const int Continue = 0, Closed = -1, NotHandled = -1;
}

/// <summary>
/// The position goes in as x and y, and the result comes back through outX and outY; because those
/// are ref, the caller must assign them before the call.
/// </summary>
public delegate int GuiDragCallback(int x, int y, ref int outX, ref int outY);

public interface ICursorImages<TBitmap> where TBitmap : class
{
    long? Size(bool icon, int resource);
    TBitmap? Read(bool icon, int resource);
}

public interface IGameOverHost
{
    GuiControls? OpenWindow();
    IGuiMessageSource? Messages { get; }
    void CloseWindow(); void Present();
}

public interface IGuiBitmapPainter<in TBitmap>
{
    void DrawBitmap(int surface, int x, int y, int flags, TBitmap bitmap, uint frame);
}

public interface IGuiControlPainter
{
    bool Initialize(GuiControlRecord control); bool Draw(GuiControlRecord control, int mode);
}

public interface IGuiCursor
{
    void Draw(); void Erase(); void DrawIfPagesAgree(); void EraseIfPagesAgree();
}

public interface IGuiCursorHandlers
{
    void Draw(GuiControlRecord control, int page, int x, int y);
    bool Erase(GuiControlRecord control);
}

public interface IGuiCursorSurfaces<in TBitmap> : IGuiSurfaceOps, IGuiBitmapPainter<TBitmap>, IGuiXorSurface
{
    int BitmapWidth(TBitmap bitmap, uint frame);
    int BitmapHeight(TBitmap bitmap, uint frame);
}

public interface IGuiDisplay { void Present(); }

public interface IGuiDrawContext
{
    short DrawSurface { get; set; }
    int LoadClip(GuiRegion list); int StoreClip(GuiRegion list);
    void SetOrigin(int x, int y); (short X, short Y) GetOrigin();
    int Save(SavedDrawContext window); int Restore(SavedDrawContext window);
}

public interface IGuiFillPainter { void FillRect(int surface, int x1, int y1, int x2, int y2, int color); }
/// <summary>
/// GlyphWidth here takes an sbyte, so only codes from -128 to 127 fit: a byte 200 cast to sbyte
/// arrives as -56. IGuiGlyphPainter.GlyphWidth takes an int instead.
/// </summary>
public interface IGuiFontMetrics { int FontHeight { get; } int GlyphWidth(sbyte character); }

public interface IGuiGlyphPainter
{
    void SelectUiFont(); void SetTextPosition(int x, int y);
    int GlyphWidth(int character); void DrawGlyph(int character);
    void DrawFormatted(string format, object value);
    void RemapFontColor(int source, int destination);
    void MarkDirty(int left, int top, int right, int bottom);
}

public interface IGuiMenuMetrics : IGuiFontMetrics
{
    int TextWidth(ReadOnlySpan<byte> text); int MaxGlyphWidth();
    int BitmapWidth(object bitmap, uint frame); int BitmapHeight(object bitmap, uint frame);
}

public interface IGuiMessageSource { GuiMessage Next(); }

/// <summary>
/// Each value is a single bit, so several actions can be combined and tested with a mask; for
/// example, Press | Release is 0x0060.
/// </summary>
public static class GuiPointerAction
{
    public const int Enter = 0x0002, Leave = 0x0004, Release = 0x0020,
        Press = 0x0040, RightRelease = 0x0080, RightPress = 0x0100;
}

/// <summary>
/// The message comes back through an out parameter, so it is always assigned whenever the call
/// returns normally, whatever the int result.
/// </summary>
public delegate int GuiPollMessage(GuiOpenWindow filter, out GuiMessage message);

public interface IGuiMouseCursor : IGuiCursor
{
    short Page { get; } short PageFlipping { get; } short ShownPage { get; }
    short WorkPage { get; } short RedrawPending { get; set; }
    short X { get; set; } short Y { get; set; }
    short MouseX { get;set; } short MouseY { get; set; }
    void RepaintPageFlipped();
}

public interface IGuiResources
{
    object? LoadBitmap(string tag, uint id); GuiMenu LoadMenu(uint id); int Prepare(object? bitmap);
}

public interface IGuiSurfaceOps
{
    short CreateSubSurface(int parent, int left, int top, int right, int bottom);
    short CreateSurface(int left, int top, int right, int bottom);
    void DeleteSurface(int handle); void CopyPixels(int source, int destination);
}

public interface IGuiTextPainter
{
    void SelectUiFont(); int TextWidth(ReadOnlySpan<byte> text);
    void DrawText(int x, int y, int inkIndex, short ink, ReadOnlySpan<byte> text);
}

public interface IGuiWidgetPainter
{
    void Line(int x0, int y0, int x1, int y1, int color);
    void FillRect(int x0, int y0, int x1, int y1, int color);
    void FrameRect(int x0, int y0, int x1, int y1, int color);
    void Point(int x, int y, int color);
    int DrawBitmap(int x, int y, int mode, object? bitmap, int frame);
    int FrameCount(object? bitmap); int CaptionFontHeight { get; }
}

public interface IGuiWindowResources { object? Read(string tag, uint id); }

public interface IGuiXorSurface
{
    void XorPixel(int surface, int x, int y, int value);
    void XorLine(int surface, int x1, int y1, int x2, int y2, int value);
}

/// <summary>
/// The music and effects sliders share X 75 and sit 19 rows apart (26 and 45). The difficulty
/// slider keeps that spacing at Y 64 but sits at X 65, and its name row, 66, lies two rows below
/// it.
/// </summary>
static class OptionsLayout
{
    public const int
        MusicSliderX = 75, MusicSliderY = 26,
        EffectsSliderX = 75, EffectsSliderY = 45,
        DifficultySliderX = 65, DifficultySliderY = 64,
        DifficultyMaximum = 3, DifficultyNameCentre = 106,
        DifficultyNameY = 66, DifficultyNameForeground = 47,
        DifficultyNameBackground = 17, DifficultyNames = 9009;
}

public enum SaveMenuMessage { Saving, Saved, SaveFailed, Loading }

public interface ISaveMenuScreen
{
    void Opened(bool load); void Closed(); void ControlState(int control, int state);
    void SlotText(int slot, string caption); void SetEditText(string text);
    string GetEditText(); void FocusEdit(); void Refresh();
}

public interface ISavedCharacterFile
{
    void Open(); void Close(); short? ReadId(int resource);
    bool Load(int slot, int resource); bool Select(); void DeleteChunk(int resource);
    void WriteId(int resource, short value);
}

public static class ScreenButton
{
    public const int Statistics = 10300, Inventory = 11304, Spells = 11305, Exit = 10308;
}

public interface IStringDialogWindow
{
    void SetInputMode(int mode); bool HasForwardHandler { get; }
    void Forward(GuiMessage message); void RedrawEdit(int control);
    void RedrawWindow(); void Refresh(int force);
}

public interface ITitleHost
{
    GuiControls? OpenWindow(bool fresh); void CloseWindow(bool toWorld);
    void Present(); void Refresh();
}

public interface IWindowTemplates { GuiOpenWindow Read(int id); }

/// <summary>
/// There is one value per class, from Cleric 1 to Thief 8, with no numbered variants. The numbers
/// do not match CharacterClass: Fighter is 3 here but 9 there, so a plain cast between the two
/// enums changes the meaning.
/// </summary>
public enum CreationClass : sbyte
{ None, Cleric, Druid, Fighter, Gladiator, Preserver, Psionicist, Ranger, Thief }

public enum CreationSheetPart
{ GenderAndRace, Alignment, Classes, Levels, Experience, Abilities,
    HitPoints, PsionicPoints, ArmourClass, Damage }

public enum CreationSubWindow { Sphere, Element }

/// <summary>
/// Values repeat: BaseHitPoints, LastRace and HandLinks are all 8, and Alignment and
/// CombatArmorClass are both 26, so a value alone does not identify a field. HalfGiantRace and
/// LastRace equal Race.HalfGiant (5) and Race.ThriKreen (8). Constitution, Intelligence and Wisdom
/// (36–38) fall between Abilities (27) and BaseArmorClass (39).
/// </summary>
public static class CreationRecordLayout
{
    public const int Experience = 0, BaseHitPoints = 8, MaximumHitPoints = 10,
        BasePsionicPoints = 12, LastRace = 8, HalfGiantRace = 5, Gender = 25,
        Alignment = 26, Abilities = 27, BaseArmorClass = 39, BaseMovement = 40,
        HighestLevels = 63, Picture = 24, CombatArmorClass = 26, HandLinks = 8,
        Constitution = 36, Intelligence = 37, Wisdom = 38;
}
