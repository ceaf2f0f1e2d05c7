/*
 * Copies a 16000-byte planar page between surfaces, pixel by pixel into their canvases. Each byte
 * offset is split into row and column by each surface's pitch, and its four planes become four
 * neighbouring pixels at column*4 + plane. With a pitch of 80, offset 85 is row 1, pixels 20 to
 * 23. Pixels outside either canvas are skipped, and a zero pitch stops the copy.
 */
using System;

namespace DarkSun.Presentation;

public sealed class SurfacePageCopy(GraphicsSurfaces surfaces,SurfaceCanvases canvases)
{
    public const int Bytes=16000;const int Planes=4;
    public void Copy(short source,short destination)
    {
        // The source is selected last, so it stays the active surface afterwards.
        surfaces.Select((ushort)destination);var destinationView=surfaces.Backing;surfaces.Select((ushort)source);var sourceView=surfaces.Backing;
        if(sourceView.Pitch==0||destinationView.Pitch==0)return;
        var sourceCanvas=canvases.Canvas((ushort)source);var destinationCanvas=canvases.Canvas((ushort)destination);
        for(int offset=0;offset<Bytes;offset++)
        {
            int row=Math.DivRem(offset, sourceView.Pitch, out int sourceColumn),destinationRow=Math.DivRem(offset, destinationView.Pitch, out int destinationColumn);
            for(int plane=0;plane<Planes;plane++)
            {
                int x=sourceColumn*Planes+plane,destinationX=destinationColumn*Planes+plane;
                if(x>=sourceCanvas.Width||row>=sourceCanvas.Height||destinationX>=destinationCanvas.Width||destinationRow>=destinationCanvas.Height)continue;
                int sourceIndex=row*sourceCanvas.Width+x,destinationIndex=destinationRow*destinationCanvas.Width+destinationX;
                destinationCanvas.Pixels[destinationIndex]=sourceCanvas.Pixels[sourceIndex];destinationCanvas.Covered[destinationIndex]=sourceCanvas.Covered[sourceIndex];
            }
        }
    }
}
