/*
 * Flashes a control by switching its state to 4 then 5 and presenting after each switch, repeated
 * passes times; zero or negative passes do nothing.
 */
namespace DarkSun.Core.Frontend;

public static class GuiFlash
{
    public static void Press(GuiControls controls, int control, int passes, Action present)
    {
        ArgumentNullException.ThrowIfNull(controls);
        ArgumentNullException.ThrowIfNull(present);
        for (int i = 0; i < passes; i++)
        {
            controls.SetState(control, 4);
            present();
            controls.SetState(control, 5);
            present();
        }
    }
}
