/*
 * A pointer position with button state, where None marks no pointer with -1 coordinates.
 */
namespace DarkSun.Presentation;

public readonly record struct ScreenPointer(int X,int Y,bool Down)
{
    public static readonly ScreenPointer None=new(-1,-1,false);
}
