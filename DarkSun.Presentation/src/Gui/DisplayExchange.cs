using DarkSun.Core.Frontend;

namespace DarkSun.Presentation.Gui;

/// <summary>Brings what was drawn on the work page to the shown page and hands the screen to the
/// host's page flip. While <see cref="Enabled"/> is 0 the display is being built and nothing is
/// shown; a single-page stack draws on the shown page already, so only the flip remains.</summary>
public sealed class DisplayExchange<T> : IGuiDisplay where T : class
{
    private readonly GuiCursor<T> _cursor;
    private readonly SurfacePageCopy _pages;
    private readonly Action _flip;

    public DisplayExchange(DrawContext context, GuiCursor<T> cursor, GuiEboxHighlight highlight, SurfacePageCopy pages, Action flip)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(highlight);
        _cursor = cursor ?? throw new ArgumentNullException(nameof(cursor));
        _pages = pages ?? throw new ArgumentNullException(nameof(pages));
        _flip = flip ?? throw new ArgumentNullException(nameof(flip));
    }

    /// <summary>Non-zero once the screens have built the display (callers set 1).</summary>
    public short Enabled { get; set; }

    public void Present()
    {
        if (Enabled == 0)
        {
            return;
        }

        if (_cursor.ShownPage != _cursor.WorkPage)
        {
            // The cursor comes off the shown page before the work page is copied over it, and is
            // drawn again on the new picture, so its saved background stays the page's own.
            _cursor.Erase();
            _pages.Copy(_cursor.WorkPage, _cursor.ShownPage);
            _cursor.Draw();
        }

        _cursor.RedrawPending = 0;
        _flip();
    }
}
