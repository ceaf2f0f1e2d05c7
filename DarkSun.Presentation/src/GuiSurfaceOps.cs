using DarkSun.Core.Frontend;

namespace DarkSun.Presentation;

/// <summary>
/// <c>ImgCreateSurface</c>/<c>ImgDeleteSurface</c> over the
/// <see cref="GraphicsSurfaces"/> table, plus <see cref="CopyPixels"/>
/// over the surface canvases.
/// </summary>
/// <remarks>
/// Over-allocation is deliberate: the engine creates some child surfaces
/// larger than the parent (the combat bar), and DOSBox's ImageOps.h
/// bounds-checks the write. Destinations clip to their canvas inside
/// <see cref="SurfaceCanvases.CopyPixels"/>; an out-of-range source read is
/// the caller's contract, same as ASM.
/// </remarks>
public sealed class GuiSurfaceOps(GraphicsSurfaces surfaces, SurfaceCanvases canvases) : IGuiSurfaceOps
{
    /// <summary>
    /// The original's table entries are shorts, so a handle beyond 32767
    /// comes back negative.
    /// </summary>
    public short CreateSubSurface(int parent, int left, int top, int right, int bottom)
        => (short)surfaces.CreateSub((ushort)parent, (short)left, (short)top, (short)right, (short)bottom);

    /// <summary>
    /// Each coordinate is truncated to short, so a value outside -32768..32767 wraps.
    /// </summary>
    public short CreateSurface(int left, int top, int right, int bottom)
        => (short)surfaces.Create((short)left, (short)top, (short)right, (short)bottom);

    /// <summary>
    /// The cast to ushort turns -1 into handle 65535.
    /// </summary>
    public void DeleteSurface(int handle)
        => surfaces.Delete((ushort)handle);

    /// <summary>
    /// Both handles are cast to short before the canvases see them.
    /// </summary>
    public void CopyPixels(int source, int destination)
        => canvases.CopyPixels((short)source, (short)destination);
}
