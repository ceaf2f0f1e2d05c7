/*
 * Keeps one indexed pixel canvas per root surface and does surface-relative copies, fills and
 * draws on it. A surface's pixels sit in its root's canvas, offset by its own Left/Top minus the
 * root's, so sub-surfaces share their root's storage. Canvases passed to Attach are used as they
 * are. Others are created on demand and replaced with a new canvas, losing their contents,
 * whenever the root's bounds change size.
 */
using System;
using System.Collections.Generic;
using DarkSun.Content.Graphics;

namespace DarkSun.Presentation;

public sealed class SurfaceCanvases:ISurfaceCopy
{
    GraphicsSurfaces surfaces;
    readonly Dictionary<ushort,IndexedCanvas>_roots;readonly HashSet<ushort>_attached;
    public SurfaceCanvases(GraphicsSurfaces surfaces){this.surfaces=surfaces;_roots=new();_attached=new();}
    public void Attach(ushort root,IndexedCanvas canvas)
    {ArgumentNullException.ThrowIfNull(canvas);_roots[root]=canvas;_attached.Add(root);}
    public IndexedCanvas Canvas(ushort handle)
    {
        ushort root=surfaces.Root(handle);
        if(_attached.Contains(root))return _roots[root];
        var (width,height)=Size(root);IndexedCanvas canvas;
        if(!_roots.TryGetValue(root,out canvas)||canvas.Width!=width||canvas.Height!=height)_roots[root]=canvas=new(width,height);
        return canvas;
    }
    /// <summary>
    /// Copy goes ahead only when both rectangles lie wholly inside a 320 by 200 screen. CopyPixels
    /// skips that check and clips row by row instead.
    /// </summary>
    public void Copy(short source,short destination){if(source>=0&&destination>=0&&BoundsValid(source)&&BoundsValid(destination))CopyPixels(source,destination);}
    public void CopyPixels(short source,short destination)
    {
        if(source<0||destination<0)return;
        ushort src=(ushort)source,destroot=(ushort)destination;
        var (sourceWidth,sourceHeight)=Size(src);var (destinationWidth,destinationHeight)=Size(destroot);
        var sourceCanvas=Canvas(src);var destinationCanvas=Canvas(destroot);
        ushort sourceRoot=surfaces.Root(src),destinationRoot=surfaces.Root(destroot);
        int sourceX=surfaces.Left(src)-surfaces.Left(sourceRoot),sourceY=surfaces.Top(src)-surfaces.Top(sourceRoot);
        int destinationX=surfaces.Left(destroot)-surfaces.Left(destinationRoot),destinationY=surfaces.Top(destroot)-surfaces.Top(destinationRoot);
        int width=Math.Min(sourceWidth,destinationWidth),height=Math.Min(sourceHeight,destinationHeight);
        // When the source starts above the destination, rows are copied bottom-up, so overlapping
        // rows of one canvas are read before they are overwritten.
        bool fromBottom=surfaces.Top(src)<surfaces.Top(destroot);
        for(int row=0;row<height;row++)
        {
            int relative=fromBottom?height-1-row:row;int sy=sourceY+relative,destinationRow=destinationY+relative;
            if((uint)sy>=(uint)sourceCanvas.Height||(uint)destinationRow>=(uint)destinationCanvas.Height)continue;
            // Columns are clipped so that both source and destination offsets fall inside their
            // canvases. The copy covers the smaller of the two widths and heights.
            int minimum=Math.Max(0,Math.Max(-sourceX,-destinationX));
            int maximum=Math.Min(width,Math.Min(sourceCanvas.Width-sourceX,destinationCanvas.Width-destinationX));
            if(maximum<=minimum)continue;
            int sourceOffset=sy*sourceCanvas.Width+sourceX+minimum,destinationOffset=destinationRow*destinationCanvas.Width+destinationX+minimum;int span=maximum-minimum;
            sourceCanvas.Pixels.AsSpan(sourceOffset,span).CopyTo(destinationCanvas.Pixels.AsSpan(destinationOffset));
            // Covered flags are copied along with the pixels.
            sourceCanvas.Covered.AsSpan(sourceOffset,span).CopyTo(destinationCanvas.Covered.AsSpan(destinationOffset));
        }
    }
    public void Fill(short surface,byte colour)
    {if(surface<0)return;ushort handle=(ushort)surface,root=surfaces.Root(handle);var canvas=Canvas(handle);var(width,height)=Size(handle);canvas.Fill(surfaces.Left(handle)-surfaces.Left(root),surfaces.Top(handle)-surfaces.Top(root),width,height,colour);}
    /// <summary>
    /// x and y are shifted by the root's Left/Top, not the surface's own.
    /// </summary>
    public void DrawChecked(short surface,int x,int y,IndexedImage image,bool mirrored=false)
    {if(surface<0||image==null||image.Height<=0)return;ushort root=surfaces.Root((ushort)surface);Canvas((ushort)surface).Draw(image,x-surfaces.Left(root),y-surfaces.Top(root),mirrored);}
    bool BoundsValid(short handle)
    {short left=surfaces.Left((ushort)handle),right=surfaces.Right((ushort)handle),top=surfaces.Top((ushort)handle),bottom=surfaces.Bottom((ushort)handle);return left>=0&&left<320&&right>=0&&right<320&&left<=right&&top>=0&&top<200&&bottom>=0&&bottom<200&&top<=bottom;}
    (int Width,int Height)Size(ushort handle)=>(Math.Max(0,surfaces.Right(handle)-surfaces.Left(handle)+1),Math.Max(0,surfaces.Bottom(handle)-surfaces.Top(handle)+1));
}
