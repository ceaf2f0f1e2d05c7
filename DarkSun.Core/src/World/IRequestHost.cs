namespace DarkSun.Core.World;

/// The engines the service dispatcher reaches: the overlay buffer the
/// picture screen borrowed, the cursor, the sprite loader, and the scripting
/// services that place and animate the world's objects.
public interface IRequestHost
{
    /// Whether a cursor override is set, and the resource it shows.
    bool CursorOverrideActive();

    /// <summary>
    /// Read only after CursorOverrideActive answers true, as InputControl does.
    /// </summary>
    int CursorOverrideResource();

    void ReleaseOverlayBuffer();

    /// Shows a cursor resource.
    void SetCursor(int resource, bool service);

    /// Loads an animation resource; the answer is its slot, negated.
    short LoadAnimation(int resource);

    /// The handler selector of an entry in a slot's animation page
    /// (86FF:0000, 18-byte entries).
    ushort AnimationSelector(int slot, int entry);

    /// The template an item actor carries as its active one (4230:1CDB).
    int ResolveItemTemplate(int actor);

    /// Creates a view over the object model from a template: the compound
    /// constructors of the view containers (4230:1EC5, 4230:200F,
    /// 36A3:B13A, 6867:0005, 6867:03A8).
    int CreateView(int template, int x, int y);

    /// The redraw request of an engine (36A3:B6FE, 36A3:B71E, 3668:0617).
    void RedrawView();

    /// The animate request of an engine (36A3:B95B, 36A3:B9F5, 3668:0766,
    /// 3668:0877): steps the drawn object's own animation.
    void AnimateView(int actor);

    /// The release request of an engine (36A3:C10E, 36A3:C1BB, 3668:0B20).
    void ReleaseView();

    int CreateReplacement(int template, int x, int y, int z, int visibleClass, int flags);
}

/// <summary>
/// No override is ever active, so spell mode always falls back to the ordinary mode. View and
/// replacement creation answer -1, and nothing is made.
/// </summary>
public sealed class NullRequestHost : IRequestHost
{
    public static NullRequestHost Instance { get; } = new();
    public bool CursorOverrideActive() => false;
    public int CursorOverrideResource() => 0;
    public void ReleaseOverlayBuffer()
    {
    }
    public void SetCursor(int resource, bool service)
    {
    }
    /// <summary>
    /// Follows the negated-slot rule with the slot equal to the resource: resource 12 answers -12.
    /// </summary>
    public short LoadAnimation(int resource) => (short)-resource;
    public ushort AnimationSelector(int slot, int entry) => 0;
    /// <summary>
    /// 65535 is the 16-bit all-ones value, and callers get it in place of a template.
    /// </summary>
    public int ResolveItemTemplate(int actor) => 65535;
    public int CreateView(int template, int x, int y) => -1;
    public void RedrawView()
    {
    }
    public void AnimateView(int actor)
    {
    }
    public void ReleaseView()
    {
    }
    public int CreateReplacement(int template, int x, int y, int z, int visibleClass, int flags) => -1;
}
