/*
 * Fades the palette entries a surface actually uses towards other colours, one small step per
 * vertical retrace. Used scans the surface's area for the palette indices present, ReadColours
 * saves their RGB triples in list order, and Ramp moves every channel of those triples towards a
 * goal, rewriting the palette after each wait. FadeToColour ramps from the current colours to one
 * palette colour. FadeIn first paints the source's indices with the colour found at the
 * destination's top-left pixel, copies the source pixels across, then ramps back to the saved
 * colours.
 */
using System;
using System.Collections.Generic;

namespace DarkSun.Presentation;

public sealed class ScreenFades
{
    GraphicsSurfaces surfaces;
    SurfaceCanvases canvases;
    SurfacePainter painter;
    IFadePalette palette;
    public ScreenFades(GraphicsSurfaces surfaces,SurfaceCanvases canvases,SurfacePainter painter,IFadePalette palette){this.surfaces=surfaces;this.canvases=canvases;this.painter=painter;this.palette=palette;}
    public void FadeToColour(short surface,ushort colour)
    {
        var target=palette.Read((byte)colour);var used=Used(surface);if(used.Count==0)return;
        palette.WaitRetrace();var moving=ReadColours(used);Ramp(used,moving,Repeat(target,used.Count));
    }
    public void FadeIn(short source,short destination)
    {
        surfaces.Select((ushort)destination);int colour=painter.GetPixel(destination,surfaces.Active.Left,surfaces.Active.Top);
        var black=palette.Read((byte)colour);var used=Used(source);if(used.Count==0)return;
        palette.WaitRetrace();var goal=ReadColours(used,black);
        canvases.CopyPixels(source,destination);
        Ramp(used,Repeat(black,used.Count),goal);
    }
    List<byte> Used(short surface)
    {
        surfaces.Select((ushort)surface);var area=surfaces.Active;bool[] exists=new bool[256];
        // Pixel values of 256 or more are skipped, and the list comes out in ascending index
        // order, so each triple in the arrays lines up with one index.
        for(short y=area.Top;y<=area.Bottom;y++)for(short x=area.Left;x<=area.Right;x++){int p=painter.GetPixel(surface,x,y);if(p<256)exists[p]=true;}
        var used=new List<byte>();for(int i=0;i<256;i++)if(exists[i])used.Add((byte)i);return used;
    }
    byte[] ReadColours(List<byte>used,(byte Red,byte Green,byte Blue)? clearTo=null)
    {
        byte[] values=new byte[used.Count*3];
        for(int i=used.Count-1;i>=0;i--)
        {
            // offset counts up from zero while i counts down, so colours are stored in the same
            // order as the list.
            if ((i&16)==0)palette.WaitRetrace();int offset=used.Count-1-i;
            var (r,g,b)=palette.Read(used[offset]);values[offset*3]=r;values[offset*3+1]=g;values[offset*3+2]=b;
            if(clearTo is (var cr,var cg,var cb))palette.Write(used[offset],cr,cg,cb);
        }
        return values;
    }
    static byte[] Repeat((byte Red,byte Green,byte Blue)colour,int count)
    {
        byte[]values=new byte[count*3];for(int i=0;i<count;i++){values[i*3]=colour.Red;values[i*3+1]=colour.Green;values[i*3+2]=colour.Blue;}return values;
    }
    void Ramp(List<byte>used,byte[]moving,byte[]goal)
    {
        int[]direction=new int[moving.Length],change=new int[moving.Length];int total=0;
        for(int i=0;i<moving.Length;i++){direction[i]=moving[i]>=goal[i]?-1:1;change[i]=Math.Abs(moving[i]-goal[i]);total=Math.Max(total,change[i]);}
        int[]remainder=new int[moving.Length];Array.Fill(remainder,total>>1);
        // The step count is the largest channel difference. Each channel adds its own difference
        // to a remainder that starts at half that count, and moves one unit whenever the sum
        // exceeds the count. For a difference of 3 over 6 steps, the sums run 6, 9 (move, keep 3),
        // 6, 9 (move), 6, 9 (move), so the channel lands exactly on its goal.
        for(int step=0;step<total;step++)
        {
            for(int i=0;i<moving.Length;i++){int add=remainder[i]+change[i];if(add>total){add-=total;moving[i]=(byte)(moving[i]+direction[i]);}remainder[i]=add;}
            palette.WaitRetrace();for(int i=0;i<used.Count;i++)palette.Write(used[i],moving[i*3],moving[i*3+1],moving[i*3+2]);
        }
    }
}
