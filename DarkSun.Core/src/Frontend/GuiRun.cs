namespace DarkSun.Core.Frontend;

/// <summary>
/// The manager's run mode driver: the first call records the pointer
/// position and marks the manager started; value 1 is the handling loop
/// mode, value 2 the start mode (record only).
/// </summary>
public sealed class GuiRun
{
    /// <summary>
    /// Start mode: records the initial mouse position and handles no message.
    /// </summary>
    public const int StartOnly = 2;

    /// <summary>
    /// Handling loop mode: polls, dispatches and presents messages until an
    /// end is requested.
    /// </summary>
    public const int Loop = 1;

    /// <summary>The error code for an unknown run mode.</summary>
    public const int BadModeCode = 21;

    private const ushort StartedFlag = 16;
    private const ushort StopFlag = 32;

    private readonly GuiManagerServices _s;
    private readonly GuiDispatcher _dispatcher;
    private readonly IGuiMessageSource _source;
    private readonly Func<(int X, int Y)> _pointerPosition;

    /// <summary>
    /// A run mode driver over the manager's services, a message source, and
    /// the pointer position the first start captures.
    /// </summary>
    public GuiRun(
        GuiManagerServices services,
        GuiDispatcher dispatcher,
        IGuiMessageSource source,
        Func<(int X, int Y)> pointerPosition)
    {
        _s = services ?? throw new ArgumentNullException(nameof(services));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _pointerPosition = pointerPosition
                           ?? throw new ArgumentNullException(nameof(pointerPosition));
    }

    /// <summary>
    /// One run call: the first call records the mouse position and marks the
    /// manager started, then the mode runs. Returns 0 when the loop ends (the
    /// stop flag is cleared), the poll's answer when it is nonzero, or -1
    /// with error code 21 for an unknown mode.
    /// </summary>
    public int Run(int mode)
    {
        // The started flag survives between calls, so only the first call captures the pointer and
        // draws the cursor.
        if ((_s.Interaction.Flags & StartedFlag) == 0)
        {
            (int x, int y) = _pointerPosition();
            // Pointer coordinates are stored as signed 16-bit words.
            _s.Cursor.MouseX = unchecked((short)x);
            _s.Cursor.MouseY = unchecked((short)y);
            // Both position pairs start at the pointer before the cursor is
            // drawn.
            _s.Cursor.X = _s.Cursor.MouseX;
            _s.Cursor.Y = _s.Cursor.MouseY;
            // The press state starts Idle before any poll.
            _s.Pointer.PressState = GuiPointerState.Idle;
            _s.Cursor.Draw();
            _s.Interaction.Flags |= StartedFlag;
        }

        // Start mode returns 0 on every call, whether or not this call did the start step.
        if (mode == StartOnly)
        {
            return 0;
        }

        // An unknown mode still performs the start step before it fails.
        if (mode != Loop)
        {
            _s.Errors.Code = BadModeCode;
            return -1;
        }

        // The loop returns a nonzero poll answer, and otherwise ends on the
        // stop flag, clearing it.
        while (true)
        {
            // A null filter accepts keys from any window.
            int answer = GuiModal.Run(_source, null, out GuiMessage message);
            if (answer != 0)
            {
                return answer;
            }

            // Event 1 ends the loop with 0 and is not dispatched.
            if (message.Event == 1)
            {
                return 0;
            }

            if (_dispatcher.DispatchAndPresent(message, _s.Display) != 0)
            {
                // Here answer is always 0, since nonzero answers returned above.
                return answer;
            }

            // The flag is checked after dispatch, so the message that set it is still presented.
            // Clearing it lets a later Run loop again.
            if ((_s.Interaction.Flags & StopFlag) != 0)
            {
                _s.Interaction.Flags =
                    (ushort)(_s.Interaction.Flags & ~StopFlag);
                return 0;
            }
        }
    }
}
