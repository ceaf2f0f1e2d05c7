using DarkSun.Core.Frontend;

namespace DarkSun.Core.World.PartyScreens;

/// <summary>
/// A popup window of up to three answer buttons together with the callback that reads
/// its answer.
///
/// The buttons of the window are drawn in two sizes; either size of a button gives its
/// answer, and its hot key does too. The cancelling control cancels the window, and
/// so does the escape key unless it is refused.
/// </summary>
public sealed class PopupButtonMenu
{
    /// <summary>The answer while the window is still open.</summary>
    public const short Pending = -1;

    /// <summary>The answer of a cancelled window: its escape key or its cancelling
    /// control.</summary>
    public const short Cancelled = 0;

    /// <summary>The control of the cancelling button.</summary>
    public const int CancelControl = 0x2844;

    /// <summary>The first control of the large buttons and of the small ones.</summary>
    public const int FirstLargeButton = 0x36B1;
    /// <summary>
    /// The small buttons are numbered four after the large ones, and each size has three.
    /// </summary>
    public const int FirstSmallButton = 0x36B5;

    /// <summary>The number of buttons of the window.</summary>
    public const int Buttons = 3;

    /// <summary>The bit the case is taken off a button's hot key and a key with.</summary>
    private const int CaseBit = 0x20;

    /// <summary>The key word of the escape key.</summary>
    private const ushort EscapeKey = 0x011B;

    /// <summary>
    /// Gets or sets a value indicating whether the escape key is refused as a cancel.
    /// </summary>
    public bool CancelRefused { get; set; }

    /// <summary>
    /// Gets the hot key of each button; a zero leaves the button without one.
    /// </summary>
    public byte[] Hotkeys { get; } = new byte[Buttons];

    /// <summary>
    /// Gets or sets the popup window's answer: zero when the window is cancelled, the
    /// number of the button chosen (counted from one), and -1 while it is still open.
    /// </summary>
    public short Answer { get; set; } = Pending;

    /// <summary>
    /// Answers the messages of the popup window.
    /// </summary>
    /// <param name="message">The message.</param>
    /// <returns>The window event.</returns>
    public int Callback(GuiMessage message)
    {
        switch (message.Event)
        {
            case GuiEvent.Control:
                Answer = AnswerOfControl(message.ControlId);
                // A control never closes the window here, even when it cancels. Only Answer
                // changes.
                return WindowResult.Continue;

            case GuiEvent.Key:
                Answer = AnswerOfKey(message.KeyWord);
                // A key closes the window only when it gives an answer: a hot key or an accepted
                // escape.
                return Answer != Pending ? WindowResult.Closed : WindowResult.Continue;

            default:
                return WindowResult.Continue;
        }
    }

    private short AnswerOfKey(int key)
    {
        // Setting the case bit folds letters, so 'A' (0x41) and 'a' (0x61) both become 0x61.
        var letter = (key & 0xFF) | CaseBit;
        for (var button = 0; button < Buttons; button++)
        {
            // Zero is skipped, since 0 | 0x20 would otherwise match the space key.
            if (Hotkeys[button] != 0 && (((sbyte)Hotkeys[button]) | CaseBit) == letter)
                return (short)(button + 1);
        }

        // Hot keys are tried first. Escape is compared on the whole key word, not its low byte.
        return (ushort)key == EscapeKey && !CancelRefused ? Cancelled : Pending;
    }

    /// <summary>
    /// Other controls leave the answer pending.
    /// </summary>
    private static short AnswerOfControl(int control) => control switch
    {
        CancelControl => Cancelled,
        FirstLargeButton or FirstSmallButton => 1,
        FirstLargeButton + 1 or FirstSmallButton + 1 => 2,
        FirstLargeButton + 2 or FirstSmallButton + 2 => 3,
        _ => Pending,
    };
}
