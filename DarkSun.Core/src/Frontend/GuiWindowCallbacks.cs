/*
 * Extension setters that store a window's message handler or its before- and after-controls
 * handlers. Each one ignores a null window and always returns 0.
 */
using System;

namespace DarkSun.Core.Frontend;

public static class GuiWindowCallbacks
{
    public static int SetMessageCallback(this GuiOpenWindow window, Func<GuiMessage, int> callback)
    {
        if (window is not null)
            window.MessageCallback = callback;
        return 0;
    }

    public static int SetAfterControlsCallback(this GuiOpenWindow window, Func<GuiOpenWindow, int> callback)
    {
        if (window is not null)
            window.AfterControlsCallback = callback;
        return 0;
    }

    public static int SetBeforeControlsCallback(this GuiOpenWindow window, Func<GuiOpenWindow, int> callback)
    {
        if (window is not null)
            window.BeforeControlsCallback = callback;
        return 0;
    }
}
