
namespace DarkSun.Core.World.Powers;

/// <summary>
/// Everything needed to draw an effect visual, with the memory resolution
/// already done.
/// </summary>
/// <remarks>
/// The kernel cannot draw a visual itself — the drawing path is the
/// presentation layer's — so it hands over the finished arguments through
/// <see cref="IPowerPresentation.EffectDrawn"/>.
/// </remarks>
public sealed record EffectVisualDrawing(
    int Descriptor,
    int Selector,
    int Style,
    short X,
    short Y,
    IReadOnlyList<(short X, short Y)> Points,
    int Frames,
    int Damage,
    int Gate,
    int Level,
    int Allegiance);
