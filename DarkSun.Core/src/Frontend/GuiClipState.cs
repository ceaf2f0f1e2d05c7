namespace DarkSun.Core.Frontend;

/// <summary>Saves and restores the drawing context's clip region and origin,
/// and switches to a separate menu clip region.</summary>
public sealed class GuiClipState
{
    /// <summary>Creates the clip state for a drawing context. The state is
    /// not nestable: <see cref="Suspend"/> always saves the current region
    /// into the same storage.</summary>
    public GuiClipState(IGuiDrawContext context)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
    }

    private readonly IGuiDrawContext _context;

    /// <summary>The region saved by <see cref="Save"/>.</summary>
    public GuiRegion SavedClip { get; } = new();

    /// <summary>The origin x read by <see cref="Save"/> and written back by
    /// <see cref="Restore"/>.</summary>
    public short SavedOriginX { get; set; }

    /// <summary>The origin y, as <see cref="SavedOriginX"/>.</summary>
    public short SavedOriginY { get; set; }

    /// <summary>The clip region loaded by <see cref="Suspend"/>.</summary>
    public GuiRegion MenuClip { get; } = new();

    /// <summary>The desktop region.</summary>
    public GuiRegion Desktop { get; } = new();

    public void Save()
    {
        var (originX, originY) = _context.GetOrigin();
        SavedOriginX = originX;
        SavedOriginY = originY;
        // There is a single saved slot, so a second Save overwrites the first.
        _context.StoreClip(SavedClip);
    }

    public void Restore()
    {
        // Restore writes back whatever SavedOriginX and SavedOriginY hold, including values set
        // through their setters after Save.
        _context.SetOrigin(SavedOriginX, SavedOriginY);
        _context.LoadClip(SavedClip);
    }

    public void Suspend()
    {
        // Calling Suspend twice before Resume saves the menu clip over the first region, which is
        // then lost.
        Save();
        _context.LoadClip(MenuClip);
    }

    public void Resume() => Restore();
}
