using System;

using DarkSun.Core.Scripting;

namespace DarkSun.Core.Frontend;

/// <summary>
/// Opens a window from a template with the wait cursor selected. Any failed step goes to the fatal
/// action.
/// </summary>
public sealed class WindowOpener<TBitmap> where TBitmap : class
{
    // The wait cursor displayed and selected while a window is opened.
    public const int WaitCursor = 6010;

    // The message number that the fatal path is notified with when the open fails.
    public const int OpenFailedMessage = 3502;

    private readonly CursorSelector<TBitmap> _cursor;
    private readonly IWindowTemplates _templates;
    private readonly GuiWindowList _windows;
    private readonly GuiWindowBuildServices _build;
    private readonly GuiManager _manager;
    private readonly GuiErrorState _errors;
    private readonly Action<int> _fatal;

    public WindowOpener(CursorSelector<TBitmap> cursor, IWindowTemplates templates, GuiWindowList windows,
        GuiWindowBuildServices build, GuiManager manager, GuiErrorState errors, Action<int>? fatal = null)
    {
        _cursor = cursor ?? throw new ArgumentNullException(nameof(cursor));
        _templates = templates ?? throw new ArgumentNullException(nameof(templates));
        _windows = windows ?? throw new ArgumentNullException(nameof(windows));
        _build = build ?? throw new ArgumentNullException(nameof(build));
        _manager = manager ?? throw new ArgumentNullException(nameof(manager));
        _errors = errors ?? throw new ArgumentNullException(nameof(errors));

        // The default throws, so Open returns null only when the caller's action returns; 3502
        // shows as 0xDAE.
        _fatal = fatal ?? (static message =>
            throw new ScriptFatalException($"Fatal error, message 0x{message:X}: a window could not be opened."));
    }

    public GuiOpenWindow? Open(int template, int x, int y, Func<GuiMessage, int> callback)
    {
        // The wait cursor is selected first and is not changed back in this class.
        _cursor.Select(WaitCursor, 1);

        // The template number is cut to 16 bits.
        var window = _templates.Read((ushort)template);

        // Steps run in order and stop at the first failure: read, build, set the callback, then
        // show.
        if (window is not null
            && Place(window, x, y) == 0
            && GuiWindowCallbacks.SetMessageCallback(window, callback) == 0
            && _manager.ShowWindow(window) == 0)
        {
            return window;
        }

        _fatal(OpenFailedMessage);

        return null;
    }

    /// <summary>
    /// Builds the window at the position without showing it, taking any error reports.
    /// </summary>
    /// <returns>
    /// <c>-1</c> when the window is <see langword="null"/>; otherwise the build's
    /// own result.
    /// </returns>
    public int Place(GuiOpenWindow window, int x, int y)
    {
        // A null window gives -1 without building.
        if (window is null)
        {
            return -1;
        }

        int result = _windows.Build(window, x, y, _build);

        if (result != 0)
        {
            // The error reports are taken and dropped.
            _errors.Take(out _, out _);
        }

        return result;
    }
}
