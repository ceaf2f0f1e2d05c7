namespace DarkSun.Core.Cinematics;

/// <summary>
/// The full state of an in-progress screen transition: the current destination rectangle plus
/// type-dependent origin coordinates, sizes, and circle/ellipse boxes.
/// </summary>
public sealed class TransitionState {

    /// <summary>Destination rectangle currently being drawn.</summary>
    public ScreenRect Current { get; set; }

    /// <summary>Previous frame's destination rectangle; used to detect which frames to draw.</summary>
    public ScreenRect Previous { get; set; }

    /// <summary>
    /// Bit-reverse and Bit-eject origin Y (<c>2</c>/<c>3</c> bit modes); overlaid on
    /// OpeningCircleSize in FUN_1000_1236.
    /// </summary>
    public short OctantY { get; set; }

    /// <summary>
    /// Bit-reverse and Bit-eject origin X (<c>2</c>/<c>3</c> bit modes); overlaid on
    /// ClosingCircleSize in FUN_1000_1236.
    /// </summary>
    public short OctantX { get; set; }

    /// <summary>Bloom, Miracle, and Ice origin Y (<c>4</c>/<c>5</c> bit modes); offset 42 in FUN_1000_1236.</summary>
    public short ExtentY { get; set; }

    /// <summary>Bloom, Miracle, and Ice origin X (<c>4</c>/<c>5</c> bit modes); offset 40 in FUN_1000_1236.</summary>
    public short ExtentX { get; set; }

    /// <summary>Script-chosen size (Bloom, Miracle, Ice); offset 34 in FUN_1000_1236.</summary>
    public short Size { get; set; }

    /// <summary>Circular opening growth box size for the open-circular type.</summary>
    public short OpeningCircleSize { get; set; }

    /// <summary>Circular opening rectangle for the open-circular type.</summary>
    public ScreenRect OpeningCircleBox { get; set; }

    /// <summary>Circular closing growth box size for the close-circular type.</summary>
    public short ClosingCircleSize { get; set; }

    /// <summary>Circular closing rectangle for the close-circular type.</summary>
    public ScreenRect ClosingCircleBox { get; set; }

    /// <summary>Elliptical opening half-axes length for the open-elliptical type.</summary>
    public short OpeningEllipseExtent { get; set; }

    /// <summary>Elliptical opening box for the open-elliptical type.</summary>
    public ScreenRect OpeningEllipseBox { get; set; }

    /// <summary>Elliptical closing half-axes length for the close-elliptical type.</summary>
    public short ClosingEllipseExtent { get; set; }

    /// <summary>Elliptical closing box for the close-elliptical type.</summary>
    public ScreenRect ClosingEllipseBox { get; set; }
}
