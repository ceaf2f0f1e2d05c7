namespace DarkSun.Core.World.Powers;

/// <summary>
/// The presentation work power resolution runs through: its sounds, its
/// animation, and the effect visuals it interleaves.
/// </summary>
public interface IPowerPresentation : ICorePresentation
{
    int Mode { get; }

    void Sound(int sound);

    void BeginAnimation();

    /// <summary>Creates an animation object, returning its handle or -1.</summary>
    int CreateObject(int image, int x, int y, int z);

    void PlayObject(int handle);

    void StartImpact(int handle, int x, int y);

    void EndAnimation();

    void EffectVisual(
        int descriptor, int level, int allegiance,
        int sourceX, int sourceY, int x1, int y1, int x2, int y2);

    void FlagVisual(int descriptor, int x1, int y1, int allegiance);

    void Pump();

    void AfterDamage(int source, int descriptor);

    /// <summary>
    /// The members above have no body, so every presentation implements them. The two below default
    /// to doing nothing.
    /// </summary>
    void Message(int text);

    /// <summary>
    /// An effect visual with its arguments resolved.
    /// </summary>
    /// <remarks>
    /// Default-empty so a presentation that does not draw needs no
    /// plumbing.
    /// </remarks>
    void EffectDrawn(EffectVisualDrawing drawing)
    {
    }

    /// <summary>
    /// One flag visual's resolved arguments.
    /// </summary>
    void FlagDrawn(int descriptor, int image, int x1, int y1, int allegiance)
    {
    }
}
