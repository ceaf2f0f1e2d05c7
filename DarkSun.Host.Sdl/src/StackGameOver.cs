using System.Buffers.Binary;
using DarkSun.Content.Graphics;
using DarkSun.Core.Frontend;
using DarkSun.Presentation;

namespace DarkSun.Host.Sdl;

/// <summary>The death monologue's window on the frame-driven backend.</summary>
/// <remarks>WINDOW 112 opens on windows.WIND 3004 with its single OKAY button, so the
/// display-managed create owns the editor's identities like any other open window. Opening
/// it draws DSINT.DAT's DEATHVSN frame picture at (68,24).</remarks>
internal sealed class StackGameOver : IGameOverHost, IGuiMessageSource
{
    private const int Window = 3004;
    private const int Picture = 10004;
    private const int PictureLeft = 68, PictureTop = 24;
    private const int IdleMilliseconds = 16;
    private readonly GuiSession _session;
    private readonly uint[] _backdrop;
    private readonly Palette _palette;
    private GuiOpenWindow _window;

    /// <param name="backdrop">The field behind the frame picture, indexed in
    /// <paramref name="palette"/> (SVGA.DAT's logo screen, shown when nothing else is to be
    /// seen). Null draws the picture over whatever the stage last presented.</param>
    public StackGameOver(GuiSession session, Palette palette = null, uint[] backdrop = null)
    {
        _session = session;
        _palette = palette;
        _backdrop = backdrop;
    }

    /// <summary>What the player sees now, 320x200 ARGB.</summary>
    public uint[] Capture() => _session.Capture();

    /// <summary>The backdrop at palette precision: no interpolation, no filtering, because
    /// no statement in the chain resamples what it copies.</summary>
    /// <remarks>The first match wins when a colour repeats in the palette without its holes,
    /// matching the reference, which finds rather than requires the unique entry.</remarks>
    internal static (byte[] Pixels, int Unmatched) Index(uint[] words, Palette palette)
    {
        var keys = new Dictionary<uint, byte>();
        for (int I = 0; I < 256; I++)
        {
            var c = palette[I];
            // DAC components are 6-bit and are widened as the canvas widens them, with alpha
            // forced opaque. The lookup below forces each pixel's alpha as well, so the backdrop's
            // alpha byte never decides a match.
            keys.TryAdd(0xFF000000u
                | ((uint)IndexedCanvas.Expand((byte)(c.Red & 0x3F)) << 16)
                | ((uint)IndexedCanvas.Expand((byte)(c.Green & 0x3F)) << 8)
                | IndexedCanvas.Expand((byte)(c.Blue & 0x3F)), (byte)I);
        }
        var bytes = new byte[words.Length];
        int unmatched = 0;
        for (int I = 0; I < words.Length; I++)
            if (keys.TryGetValue(words[I] | 0xFF000000u, out var colour)) bytes[I] = colour;
            else unmatched++;
        return (bytes, unmatched);
    }

    GuiControls IGameOverHost.OpenWindow()
    {
        // Both palette and backdrop must be given. The backdrop must hold at least as many words
        // as the screen has pixels, or the copy throws.
        if (_backdrop != null && _palette != null)
        {
            var displayStack = _session.Stack;
            for (int I = 0; I < 256; I++)
                displayStack.Dac.Write(I, _palette[I].Red, _palette[I].Green, _palette[I].Blue);
            Array.Copy(Index(_backdrop, _palette).Pixels, displayStack.Screen.Pixels,
                displayStack.Screen.Pixels.Length);
        }
        // The window opens before the picture is drawn, so the picture lands over it. A missing
        // picture leaves the window without one.
        _window = _session.Stack.OpenWindow(Window, 0, 0) ??
            throw new InvalidDataException("The game-over window could not be opened.");
        var picture = _session.Stack.Resources.LoadGuiBitmap("BMP ", Picture);
        if (picture != null) _session.Stack.Drawing.DrawBitmap(0, PictureLeft, PictureTop, 0, picture, 0);
        return _window.Controls;
    }

    IGuiMessageSource IGameOverHost.Messages => this;

    private const int ButtonCentreX = 159, ButtonCentreY = 99;

    void IGameOverHost.CloseWindow()
    {
        // Closing twice is harmless because the reference is cleared.
        if (_window != null)
        {
            _session.Stack.Manager.CloseWindow(_window);
            _window = null;
        }
    }

    void IGameOverHost.Present()
    {
        _session.Stack.Display.Present();
        _session.Present();
    }

    public GuiMessage Next()
    {
        if (!_session.Visible)
        {
            // The mediator hands the window off only once the picture has been copied onto
            // the visible screen, and it copies whatever sits there. The exhibit-only path
            // has no screen content at all, so it injects the click through the log
            // grammar: the EditorT's press, then the ReleaseButton the editor acts on.
            var appended = new byte[14];
            // The record is seven little-endian words, and bytes 4-5 stay zero.
            BinaryPrimitives.WriteUInt16LittleEndian(appended, 2);
            BinaryPrimitives.WriteUInt16LittleEndian(appended.AsSpan(2), 14); // Button: window, control, X, Y
            BinaryPrimitives.WriteUInt16LittleEndian(appended.AsSpan(6), ButtonCentreX);
            BinaryPrimitives.WriteUInt16LittleEndian(appended.AsSpan(8), ButtonCentreY);
            BinaryPrimitives.WriteUInt16LittleEndian(appended.AsSpan(10), 1); // ReleaseButton
            BinaryPrimitives.WriteUInt16LittleEndian(appended.AsSpan(12), 1);
            if (_session.Stack.Input.Append(appended) == 0)
            {
                _session.Stack.Poll.Poll(null, out _);
            }
            // The OK press is returned whatever the append or poll produced, so a hidden session
            // never waits.
            return GuiMessage.ControlPressed(2099, ButtonCentreX, ButtonCentreY);
        }
        GuiMessage message = default;
        while (true)
        {
            // A false pump ends the wait with a cancellation instead of polling a closed session.
            if (!_session.Pump())
                throw new OperationCanceledException("The game-over window was closed.");
            _session.Stack.Poll.Poll(null, out message);
            // Presenting on every pass, message or not, keeps the screen current. The delay stops
            // an empty queue from spinning the loop.
            _session.Stack.Display.Present();
            _session.Present();
            if (message.Event != 0) return message;
            SdlNative.SDL_Delay(IdleMilliseconds);
        }
    }
}
