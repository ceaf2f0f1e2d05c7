/*
 * Pulls messages until one has event 1, 4 or 5, or a nonzero word 1 or 2, and returns 0 with that
 * message; a nonzero callback result also ends the loop and is returned.
 */
namespace DarkSun.Core.Frontend;

public static class GuiModal
{
    public static int Run(IGuiMessageSource source, Func<GuiMessage, int>? callback, out GuiMessage output)
    {
        ArgumentNullException.ThrowIfNull(source);
        int rc;
        do
        {
            output = source.Next();
            if (output[0] is 1 or 4 or 5
                || output[1] != 0 || output[2] != 0)
            {
                return 0;
            }

            rc = callback?.Invoke(output) ?? 0;
        } while (rc == 0);

        return rc;
    }
}
