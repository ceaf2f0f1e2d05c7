/*
 * Highlights the object under the pointer, or one named by index, by redrawing it on alternate
 * calls, with RemapTable filled with a colour chosen from the object. Update resolves the object,
 * and Pick picks a colour from a combatant's side or an item's template. Redraw then alternates
 * between drawing the object and restoring it, keeping the drawn object in Highlighted and the
 * phase in Shown. Pointer-driven calls redraw only when a tick is pending and the countdown has
 * run out. Moving off every highlightable object restores the last highlighted one and clears the
 * state.
 */
using DarkSun.Core.Objects;

namespace DarkSun.Core.World;

public sealed class HoverHighlight
{
    public const short UnderPointer = 9999;

    public const byte FriendColor = 45;
    public const byte FoeColor = 24;
    public const byte NeutralColor = 254;

    private const short HighlightableTemplate = 1101;
    private const int RecolorTicks = 5;
    private const short NoObject = -1;

    /// The side of the party.
    private const byte PartySide = 1;

    /// The enemy side.
    private const byte OpposingSide = 4;

    private readonly GameWorld _world;
    private readonly AnimationStepping _stepping;
    private readonly Func<int, int, int, int, int> _objectAt;
    private readonly Func<(int X, int Y)> _pointer;
    private readonly IHoverHost _host;

    public HoverHighlight(
        GameWorld world,
        AnimationStepping stepping,
        Func<int, int, int, int, int> objectAt,
        Func<(int X, int Y)> pointer,
        IHoverHost host)
    {
        _world = world;
        _stepping = stepping;
        _objectAt = objectAt;
        _pointer = pointer;
        _host = host;

        // All 256 entries start at zero and Color starts at zero too, so the first pick of any of
        // the three nonzero colours fills the table.
        RemapTable = new byte[256];
    }

    public short Hovered { get; set; }

    /// <summary>
    /// 1 after a redraw that drew Highlighted, 0 after the redraw that restored it.
    /// </summary>
    public short Shown { get; set; }

    public short Highlighted { get; set; }

    public byte Color { get; set; }

    /// <summary>
    /// Reset to RecolorTicks by each redraw and run down by updates while a tick is pending.
    /// </summary>
    public sbyte Countdown { get; set; }

    public byte[] RemapTable { get; }

    public void Update(short index)
    {
        Hovered = index != UnderPointer ? index : Under();

        if (Hovered != NoObject)
        {
            var color = Pick();

            if (color is byte drawn)
            {
                // While a tick is pending the countdown runs down before the
                // object under the pointer is redrawn.
                if (_stepping.TickPending)
                {
                    // Worked through the post-decrement: starting from 5, the calls that see 5, 4,
                    // 3, 2 and 1 return. The sixth sees 0, leaves -1 and redraws, and Redraw sets
                    // 5 again. An explicit index still spends a count but always redraws.
                    if (Countdown-- > 0 && index == UnderPointer)
                    {
                        return;
                    }
                }
                else if (index == UnderPointer)
                {
                    return;
                }

                Redraw(drawn);
                return;
            }
        }

        // The pointer moved off a drawn object, or off every one: put the
        // old colours back before anything else is drawn.
        if (Shown == 1 && Highlighted != NoObject)
        {
            Hovered = Highlighted;
            Refresh(Highlighted);

            Shown = 0;
            Highlighted = Hovered = NoObject;
            return;
        }

        Hovered = NoObject;
    }

    /// The object under the pointer.
    private short Under()
    {
        var (x, y) = _pointer();

        return (short)_objectAt(_world.Engine.View.X, _world.Engine.View.Y, x, y);
    }

    private byte? Pick()
    {
        var kind = _world.Objects.Entry(Hovered).Item1;

        if (kind == ObjectKind.Combatant)
        {
            // Byte 29 of the combatant record is compared with the side constants; any other value
            // is drawn neutral.
            return _world.CombatRecords.CombatantOf(Hovered)[29] switch
            {
                PartySide => FriendColor,
                OpposingSide => FoeColor,
                _ => NeutralColor
            };
        }

        // Among non-combatants, only items with HighlightableTemplate are highlighted; null sends
        // Update to its restore path.
        return kind == ObjectKind.Item && _world.Actors.Template(Hovered) == HighlightableTemplate
            ? FriendColor
            : null;
    }

    private void Redraw(byte color)
    {
        // Each redraw resets the timer.
        Countdown = RecolorTicks;

        if (color != Color)
        {
            Color = color;
            // Refilled only when the colour changes; every one of the 256 entries is set to that
            // one colour.
            Array.Fill(RemapTable, color);
        }

        // A missing bitmap slot is prepared first; the countdown was already reset even if that
        // load fails.
        if (_world.Actors.BitmapSlot(Hovered) == NoObject)
        {
            _world.Bitmaps.Prepare(Hovered, true, 0);
        }

        // A slot that could not be loaded leaves nothing to redraw.
        if (_world.Actors.BitmapSlot(Hovered) < 0)
        {
            return;
        }

        if (Shown == 0)
        {
            Refresh(Hovered);

            Highlighted = Hovered;
            Shown = 1;
        }
        else
        {
            // The second redraw restores the object that was highlighted.
            if (Highlighted != Hovered)
            {
                // A different object hovered while one is shown gets the shown one restored first,
                // so the new one is only highlighted on the following redraw.
                Hovered = Highlighted;
            }

            Refresh(Hovered);

            Shown = 0;
        }
    }

    /// <summary>
    /// The view redraw runs after the rectangle is marked and the panels restored; the panels are
    /// drawn again only when that redraw answers 0.
    /// </summary>
    private void Refresh(short actor)
    {
        _stepping.MarkRectangle(actor, 0);
        _host.RestorePanels();

        if (_host.RedrawView(_world.Engine.View.X, _world.Engine.View.Y) == 0)
        {
            _host.DrawPanels();
        }
    }
}
