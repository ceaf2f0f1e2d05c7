using System.Buffers.Binary;
using DarkSun.Core.Objects;
using DarkSun.Core.Text;
using DarkSun.Core.World;
using DarkSun.Core.World.Inventory;
using DarkSun.Core.World.PartyScreens;
using DarkSun.Core.World.Regions;

namespace DarkSun.Presentation;

/// <summary>
/// The name plate. <c>Ovwrite.cs</c> <c>&lt;00098&gt;</c> (#98), drawn to both page chains when the close-in
/// view opens (<c>Render.cs</c> <c>&lt;00144&gt;</c>): <c>DrawSP(nameplate, 5016, 215, 4, 0, 0, 0, 0,
/// PartsData(2, 0), both)</c>, then name / hit points / condition / moves.
/// </summary>
public sealed class NamePlate
{
    /// <summary>
    /// Both page copies rely on this art id being present; when the image is missing, Draw returns
    /// before touching any page.
    /// </summary>
    public const int BitmapId = 5016;

    /// Its on-screen rectangle — the plate image's own size (<c>imginfo</c> <c>&lt;00098&gt;</c>).
    private const short Left = 215, Top = 4, Right = 315, Bottom = 38;

    private const int
        NameY = 6,
        HitPointsY = 12,
        ConditionY = 18,
        MovesY = 24;

    /// The condition line when nothing is in effect — CharCode 3456.
    private const int NoCondition = 3456;

    /// The hit-point line, as read (3442, printed with <c>%d</c>, hp read although unused).
    private const int UnknownHitPoints = 3442;

    /// The hit-point format (3450) and the moves format (3461).
    private const int
        HitPointsFormat = 3450,
        MovesFormat = 3461;

    /// The character's table is its first record, as everywhere (Look.cs).
    private const int CharacterBaseHitPointsAt = 8;

    /// The combat presentation record's RFU status — set while a condition is in effect
    /// (<c>ObjectBase.cs</c> <c>&lt;00016&gt;</c>), which is what <c>ApplyCondCode</c> tests (<c>PlayGame.cs</c>
    /// <c>&lt;00349&gt;</c>).
    private const byte StatusWithCondition = 1;

    private readonly EffectScreen _effects;
    private readonly GraphicsSurfaces _surfaces;
    private readonly SurfaceCanvases _canvases;
    private readonly GuiArt _art;
    private readonly InterfacePanels _panels;
    /// <summary>
    /// This is called on every Draw, so the plate follows the current subject at each repaint.
    /// </summary>
    private readonly Func<int> _activeActor;

    /// <paramref name="activeActor"/> is the close-in view's subject — the actor under the cursor
    /// (<c>Click.cs</c> <c>&lt;00899&gt;</c> caches it in <c>gBlackNiteActorNum</c>); when nothing is under the
    /// cursor it is <see cref="IPartyFigure.PartyActor"/>, the <c>Render.cs</c> default.
    /// <paramref name="effects"/> supplies the world, so the plate reads the objects and the effect table the way
    /// <c>BNReadFromObjects</c> does.
    /// </summary>
    public NamePlate(EffectScreen effects, GraphicsSurfaces surfaces, SurfaceCanvases canvases, GuiArt art, InterfacePanels panels, Func<int> activeActor)
    {
        _effects = effects ?? throw new ArgumentNullException(nameof(effects));
        _surfaces = surfaces ?? throw new ArgumentNullException(nameof(surfaces));
        _canvases = canvases ?? throw new ArgumentNullException(nameof(canvases));
        _art = art ?? throw new ArgumentNullException(nameof(art));
        _panels = panels ?? throw new ArgumentNullException(nameof(panels));
        _activeActor = activeActor ?? throw new ArgumentNullException(nameof(activeActor));
    }

    /// The window the plate's text is measured and drawn against — single-threaded per instance.
    public IWindowCanvas? Window { get; set; }

    /// <param name="surface">The page in view, where it is drawn first.</param>
    /// <param name="both">1 (Render.cs's, "we'll remove this when it's 1") copies the blit to the other page too.</param>
    public void Draw(short surface, short both)
    {
        var window = Window;
        if (window is null)
            return;

        var plate = _art.Image("BMP ", BitmapId, 0);
        if (plate is null) return;

        // The text is PartsData(2, 0): interface strings 3442..3461.
        var parts = _effects.World.InterfaceData
                    ?? throw new InvalidOperationException("The interface data is not loaded (LoadExecutableTables).");

        // The flag is set once the plate art and interface data are found. It stays set even when
        // the subject turns out not to be a character and no text is drawn.
        _panels.PlateDrawn = 1;
        _canvases.DrawChecked(surface, x: Left, y: Top, plate, mirrored: false);
        // Every line is centred on this width, so the text follows the plate art's size rather
        // than Right − Left.
        var plateWidth = plate.Width;

        // The subject's name — its object-table record (Look.cs's syllables are read off the same record).
        var subject = _activeActor();
        var objects = _effects.World.Objects;
        var character = ActorFootprint.Character(objects, subject);
        // From here on, a non-character return leaves the bare plate on the page in view, and
        // nothing is copied to the other page.
        if (character is not { } characterIndex)
            return;       // a creature or set dressing — the close-in view only opens on a character (Click.cs <00957>)
        // The second item is the subject's slot in the combat presentation pool. Each record sits
        // at slot × stride, and the moves count is read by the same slot.
        var characterSlot = objects.Entry(subject).Item2;
        var store = objects.Pool(ObjectKind.Combatant);
        var tableStore = objects.Pool(ObjectKind.Character);
        var combat = store.AsSpan(characterSlot * objects.Layout.Stride(ObjectKind.Combatant));
        var table = tableStore.AsSpan(characterIndex * objects.Layout.Stride(ObjectKind.Character));

        Line(window, plateWidth, Name(combat), NameY);

        // "hit points/cur" — an NPC does not print its own (BNReadFromObjects reads .../cur and the value is
        // never used), so its number is the unknown-hit-points line.
        var hp = (short)subject > 4
            ? parts.Text(UnknownHitPoints)
            : PrintfFormatter.Format(parts.Text(HitPointsFormat),
                BinaryPrimitives.ReadInt16LittleEndian(combat),    // hp/cur — offset 0 of the combat record
                BinaryPrimitives.ReadInt16LittleEndian(table[CharacterBaseHitPointsAt..]));
        // Subjects above 4 get the fixed line. Others print the current value (combat bytes 0–1)
        // and the base value (table bytes 8–9). For example, 1E 00 and 28 00 give 30 and 40.
        Line(window, plateWidth, hp, HitPointsY);

        // Only a status byte of exactly 1 at offset 28 looks up a condition. Any other value shows
        // the no-condition line, and a missing kind table throws only in the status-1 case.
        var condition = combat[28] == StatusWithCondition
            ? ConditionList.First(_effects.World.Effects?.Table, _effects.KindFlags
                                  ?? throw new InvalidOperationException(
                                      "The effect kind table is not set (EffectScreen.KindFlags)."), (short)subject)
            : 0;
        // A lookup result of 0 also falls back to the no-condition text. A kind with no name draws
        // an empty line.
        Line(window, plateWidth, condition == 0 ? parts.Text(NoCondition) : _effects.KindEntry(condition).Name ?? string.Empty, ConditionY);

        // The move count, in tenths (CombatState.Moves divides by ten, as Render's sentence does).
        Line(window, plateWidth,
            PrintfFormatter.Format(parts.Text(MovesFormat), (short)(_effects.World.CombatState.Moves(characterSlot) / 10)), MovesY);

        // The other page is 1 − surface, so only pages 0 and 1 can be paired. For example, surface
        // 0 copies to 1.
        if (both != 1 || surface is not (0 or 1)) return;
        var from = Sub(surface);
        // A failed sub-surface comes back as −1. Without a source there is nothing to copy;
        // without a target, only the source is released.
        if (from == -1) return;
        var other = Sub((short)(1 - surface));
        if (other != -1)
        {
            _canvases.Copy(from, other);
            _surfaces.Release(other);
        }
        _surfaces.Release(from);
    }

    /// <summary>
    /// This is a sub-surface over just the plate rectangle, 215,4 to 315,38, so the copy leaves the
    /// rest of the page alone.
    /// </summary>
    private short Sub(short page) => (short)_surfaces.CreateSub((ushort)page, Left, Top, Right, Bottom);

    /// Each of the plate's lines is drawn centred on the plate (Render.cs <c>&lt;00153&gt;</c> /
    /// Look.cs) — <c>x = (imginfo(Nameplate).right − (rc.right − rc.left)) / 2 + 215</c>.
    private static void Line(IWindowCanvas window, int width, string text, int y)
        => window.DrawText(text, (width - window.TextWidth(text)) / 2 + Left, y, window.TextColor, window.ShadeColor);

    /// The name field in the combat record — a C string.
    private static string Name(ReadOnlySpan<byte> combat)
    {
        // The name is 18 bytes from offset 40. With no NUL, all 18 bytes are taken, one Latin-1
        // character per byte.
        var field = combat.Slice(40, 18);
        var end = field.IndexOf((byte)0);
        return System.Text.Encoding.Latin1.GetString(end < 0 ? field : field[..end]);
    }
}
