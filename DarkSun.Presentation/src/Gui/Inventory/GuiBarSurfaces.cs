/*
 * Implements the inventory-bar surface interface on the kit's GUI drawing layer. Sub-surfaces are
 * cut from a parent, piece bitmaps are drawn in source mode, and surfaces are deleted on release.
 */
using System;
using System.Collections.Generic;
using DarkSun.Core.Frontend;
using DarkSun.Core.Game;
using DarkSun.Core.World.Inventory;

namespace DarkSun.Presentation.Gui.Inventory;

/// <summary>Creates, draws into and releases the drawing surfaces of inventory bars.</summary>
public sealed class GuiBarSurfaces
    : IBarSurfaces
{
    private readonly GuiInventoryKit _kit;

    public GuiBarSurfaces(GuiInventoryKit kit)
    {
        _kit = kit ?? throw new ArgumentNullException(nameof(kit));
    }

    public int CreateSubSurface(
        int parent,
        int left,
        int top,
        int right,
        int bottom)
    {
        // Parent 1 is replaced by the kit's page surface. Any other value is used directly as a
        // surface handle.
        return _kit.Stack.Drawing.CreateSubSurface(
            parent == 1 ? _kit.Page : parent,
            left,
            top,
            right,
            bottom);
    }

    public void DrawBitmap(
        int surface,
        int x,
        int y,
        IPieceBitmap? bitmap,
        int frame)
    {
        // Skips anything that is not a GuiPieceBitmap, or a frame outside 0 to Frames-1. The
        // unsigned comparison turns a negative frame such as -1 into a huge value, so it fails
        // too.
        if (bitmap is GuiPieceBitmap gui
            && (uint)frame < (uint)gui.Frames)
        {
            _kit.Stack.Drawing.DrawBitmap(
                surface,
                x,
                y,
                DrawMode.Source,
                gui.Bitmap,
                (uint)frame);
        }
    }

    public void ReleaseSurface(int surface)
    {
        _kit.Stack.Drawing.DeleteSurface(surface);
    }
}
