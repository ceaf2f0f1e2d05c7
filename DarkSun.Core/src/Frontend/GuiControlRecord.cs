using System.Runtime.CompilerServices;

namespace DarkSun.Core.Frontend;

/// <summary>
/// Immutable representation of a GUI control record.
/// </summary>
/// <remarks>
/// This type is used by the GUI frontend layer.
/// </remarks>
public sealed record GuiControlRecord(
    string Tag,
    int Id,
    int Left,
    int Top,
    int Width,
    int Height,
    ushort Flags = 0,
    ushort Status = 0,
    uint UserData = 0,
    object? Callback = null,
    ushort DrawFlags = 0,
    string Caption = "",
    byte Hotkey = 0,
    uint BitmapId = 0,
    object? Bitmap = null,
    uint SecondBitmapId = 0,
    object? SecondBitmap = null,
    GuiRectangle Inner = default,
    int HoverId = 0,
    bool HasHandlerPair = false,
    string Label = "",
    uint IconId = 0,
    object? Icon = null,
    int IconX = 0,
    int IconY = 0,
    int LabelX = 0,
    int LabelY = 0,
    int DragOffsetX = 0,
    int DragOffsetY = 0,
    GuiDragCallback? DragCallback = null,
    GuiRectangle? StoredRectangle = null,
    ushort? RecordId = null)
{
    /// <summary>
    /// Rectangle occupied by the control.
    /// </summary>
    /// <remarks>
    /// The stored rectangle takes precedence when present. Otherwise the rectangle is
    /// derived from <see cref="Left"/>, <see cref="Top"/>, <see cref="Width"/>, and
    /// <see cref="Height"/>.
    /// </remarks>
    public GuiRectangle Rectangle => StoredRectangle ?? new GuiRectangle(Left, Top, Left + Width - 1, Top + Height - 1);

    /// <summary>
    /// Returns true if the point lies within the control.
    /// </summary>
    /// <param name="x">X coordinate.</param>
    /// <param name="y">Y coordinate.</param>
    public bool Contains(int x, int y)
    {
        // Hit testing always uses Left, Top, Width and Height, even when StoredRectangle is set.
        // The right and bottom edges are exclusive here, matching the inclusive Left + Width - 1
        // edge of Rectangle: Left 10 and Width 5 accept x from 10 to 14. A zero or negative Width
        // or Height contains no point.
        return x >= Left && x < Left + Width && y >= Top && y < Top + Height;
    }
}
