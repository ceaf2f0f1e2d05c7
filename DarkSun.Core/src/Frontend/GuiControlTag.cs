/*
 * Six four-letter string constants naming kinds of GUI control.
 */
namespace DarkSun.Core.Frontend;

public static class GuiControlTag
{
    public const string Button = "BUTN", Ebox = "EBOX", Apfm = "APFM", Menu = "MENU", Icon = "ICON", Window = "WIND";
}
