using System;

namespace DarkSun.Core.Frontend
{
    /// <summary>
    /// Routes channel messages: idle → the idle callback; any other
    /// message with no window open → the global handler with its first
    /// word set to 3; otherwise to the focused window's callback,
    /// falling back to the global handler and forgetting the window
    /// when it has no callback.
    /// </summary>
    public sealed class GuiDispatcher
    {
        private readonly GuiWindowList _windows;
        private readonly GuiKeyTarget _target;

        public GuiDispatcher(
            GuiWindowList windows, GuiKeyTarget target)
        {
            _windows = windows ?? throw new ArgumentNullException(
                nameof(windows));
            _target = target ?? throw new ArgumentNullException(
                nameof(target));
        }

        /// <summary>
        /// The handler for messages no window takes.
        /// </summary>
        public Func<GuiMessage, int>? GlobalHandler { get; private set; }

        /// <summary>
        /// The idle handler.
        /// </summary>
        public Func<GuiMessage, int>? IdleCallback { get; private set; }

        public object? SceneCallback { get; private set; }

        public void SetGlobalHandler(Func<GuiMessage, int>? handler)
        {
            GlobalHandler = handler;
        }

        public void SetIdleCallback(Func<GuiMessage, int>? callback)
        {
            IdleCallback = callback;
        }

        public void SetSceneCallback(object? callback)
        {
            SceneCallback = callback;
        }

        /// <summary>
        /// Routes one message; returns the callback's status, or 0 when
        /// nothing handled a message that needed one.
        /// </summary>
        public int Dispatch(GuiMessage message)
        {
            if (message.Event is GuiEvent.Idle)
            {
                // Without an idle callback, idle messages return 0.
                return IdleCallback is null
                    ? 0
                    : IdleCallback(message);
            }

            // Event 4 is never routed; it always gets -1. Key messages (event 6) are routed below.
            if (message.Event is GuiEvent.Four)
            {
                return -1;
            }

            // With no window open, every other message goes to the global handler
            // with word 0 set to 3, or returns 0 when there is none.
            if (_windows.Windows.Count is 0)
            {
                return GlobalHandler is null
                    ? 0
                    : GlobalHandler(
                        message.WithWord(0, 3));
            }

            Func<GuiMessage, int>? callback = _target.Window?.MessageCallback;
            if (callback is not null)
            {
                return callback(message);
            }

            // A missing or callback-less focused window is cleared, so later messages go to the
            // global handler until focus is set again.
            _target.Window = null;
            return GlobalHandler is null
                ? 0
                : GlobalHandler(message);
        }

        /// <summary>
        /// Dispatches one message and then presents the display,
        /// whatever the dispatch result.
        /// </summary>
        public int DispatchAndPresent(GuiMessage message, IGuiDisplay display)
        {
            ArgumentNullException.ThrowIfNull(display);

            // Present runs whatever status comes back; an exception from Dispatch skips it.
            int status = Dispatch(message);
            display.Present();
            return status;
        }
    }
}
