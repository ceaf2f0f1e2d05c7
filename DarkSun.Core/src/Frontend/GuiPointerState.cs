namespace DarkSun.Core.Frontend;

/// <summary>
/// The manager's interactive pointer state: the hovered element's id, the
/// push-button cycle phase, the auto-repeat word, and the remembered element.
/// </summary>
public sealed class GuiPointerState
{
    /// <summary>No button is pressed.</summary>
    public const int Idle = 0;

    /// <summary>A focus with handlers was pressed: mouse events reach
    /// them.</summary>
    public const int HasHandlers = 2;

    /// <summary>The focus auto-repeats: its updates arrive at the repeat
    /// rate.</summary>
    public const int Repeat = 3;

    /// <summary>
    /// The element under the pointer: the control's hover id when the pointer
    /// is on an APFM frame, otherwise <c>0</c>.
    /// </summary>
    public int HoverId { get; set; }

    /// <summary>
    /// The button press state, set by <see cref="SelectFocus"/>.
    /// </summary>
    public int PressState { get; set; }

    /// <summary>
    /// The auto-repeat value: a nonzero word with an unchanged remembered
    /// focus selects the repeat state.
    /// </summary>
    public int RepeatWord { get; set; }

    /// <summary>
    /// The remembered element, or <c>null</c>.
    /// </summary>
    public GuiControlRecord? Remembered { get; set; }

    /// <summary>
    /// Chooses the press state for the focus under the pointer: only APFM
    /// elements whose inner rectangle contains the pointer are hover targets.
    /// </summary>
    public void SelectFocus(GuiControlRecord? focus, int mouseX, int mouseY)
    {
        // Cleared first so that every path that does not land on an APFM inner rectangle reports
        // 0.
        HoverId = 0;
        if (focus is not null
            && string.Equals(focus.Tag, "APFM", StringComparison.Ordinal))
        {
            GuiControlRecord record = focus;
            // Inclusive, signed word comparison: a pointer exactly on an inner edge counts as
            // inside.
            if ((short)record.Inner.Left <= (short)mouseX
                && (short)record.Inner.Right >= (short)mouseX
                && (short)record.Inner.Top <= (short)mouseY
                && (short)record.Inner.Bottom >= (short)mouseY)
            {
                HoverId = (short)record.HoverId;
                // Repeat wins over handlers: the same object pressed again with a nonzero repeat
                // word repeats even when it has a handler pair. The test is identity, not equal
                // contents.
                if (RepeatWord != 0 && ReferenceEquals(Remembered, record))
                {
                    PressState = Repeat;
                    Remembered = focus;
                    return;
                }

                if (record.HasHandlerPair)
                {
                    PressState = HasHandlers;
                    Remembered = focus;
                    return;
                }
            }
        }

        // A miss, a non-APFM focus, or an APFM element without handlers ends here; Remembered
        // keeps its previous value.
        PressState = Idle;
    }
}
