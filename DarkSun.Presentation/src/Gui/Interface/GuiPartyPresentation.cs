/*
 * Implements the party-screen drawing and window-closing port for the GUI host. Drawing goes to
 * the stack's inventory kit pieces and resources, and icons come from the stack's GUI resources.
 * Each close resolves its window through the world's command bar or a GuiInterfaceWindows getter,
 * and only a non-null window reaches the stack's window manager.
 */
using DarkSun.Core.Frontend;
using DarkSun.Core.World;
using DarkSun.Core.World.Inventory;
using DarkSun.Core.World.PartyScreens;
using DarkSun.Presentation.Gui.Inventory;

namespace DarkSun.Presentation.Gui.Interface;

/// <summary>
/// The GUI host's <see cref="IPartyPresentation"/> port: the windowed party screens draw through the shared inventory kit and
/// close their windows through the stack manager.
/// </summary>
public sealed class GuiPartyPresentation : IPartyPresentation
{
    /// <summary>
    /// The piece number DrawSlotFrame draws from; its frame argument picks the frame within this
    /// set.
    /// </summary>
    private const int FrameSet = 8;
    private readonly GuiStack _stack;
    private readonly GameWorld _world;
    private readonly GuiInterfaceWindows _windows;

    public GuiPartyPresentation(
        GuiStack stack,
        GameWorld world,
        GuiInterfaceWindows windows)
    {
        _stack = stack ?? throw new ArgumentNullException(nameof(stack));
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _windows = windows ?? throw new ArgumentNullException(nameof(windows));
    }

    /// <summary>
    /// Read through the stack on every access rather than stored at construction.
    /// </summary>
    private GuiInventoryKit Kit => _stack.Inventory;

    public void DrawInterfaceBitmap(int number, int x, int y, int mode)
    {
        Kit.Pieces.Draw(number, x, y, mode);
    }

    public void DrawSlotFrame(int x, int y, int frame)
    {
        Kit.Pieces.Draw(FrameSet, x, y, frame);
    }

    public void DrawIcon(int icon, int x, int y)
    {
        // Loads the icon again on every draw and draws its frame 0; a missing icon resource draws
        // nothing.
        LoadIcon(icon)?.Draw(x, y, 0);
    }

    public void DrawBitmap(object? bitmap, int x, int y, int frame, bool present)
    {
        // Anything that is not a piece bitmap, null included, is skipped without presenting.
        if (bitmap is not IPieceBitmap piece)
        {
            return;
        }

        piece.Draw(x, y, frame);
        if (present)
        {
            _stack.Display.Present();
        }
    }

    public IPieceBitmap? LoadIcon(int icon)
    {
        GuiBitmap? bitmap = _stack.Resources.LoadGuiBitmap("ICON", (uint)icon);
        return bitmap == null ? null : new GuiPieceBitmap(Kit, bitmap, bitmap.FrameCount);
    }

    public IPieceBitmap? LoadBitmap(int id)
    {
        return Kit.Resources.ReadBitmap(id, false);
    }

    public bool DrawBitmapClipped(IPieceBitmap bitmap, int x, int y, int clipLeft, int clipTop, int clipRight, int clipBottom)
    {
        // Always draws frame 0 and reports true whatever the clip rectangle is.
        bitmap.DrawClipped(x, y, 0, clipLeft, clipTop, clipRight, clipBottom);
        return true;
    }

    public void CloseCommandBar()
    {
        Close(_world.CommandBar.GuiWindow);
    }

    public void CloseClassWindow()
    {
        // A null getter, or a getter returning null, leaves nothing to close.
        Close(_windows.Class?.Invoke());
    }

    public void ClosePickerWindow()
    {
        Close(_windows.Picker?.Invoke());
    }

    public void CloseSpellWindow()
    {
        Close(_windows.Spell?.Invoke());
        // The hook runs after the close step even when no spell window was open.
        _windows.SpellClosed?.Invoke();
    }

    public void CloseEffectWindow()
    {
        Close(_windows.Effect?.Invoke());
        _windows.EffectClosed?.Invoke();
    }

    public void Delay(int ticks)
    {
        _stack.Delay(ticks);
    }

    private void Close(GuiOpenWindow? window)
    {
        if (window != null)
        {
            _stack.Manager.CloseWindow(window);
        }
    }
}
