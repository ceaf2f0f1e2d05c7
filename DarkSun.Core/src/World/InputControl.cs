namespace DarkSun.Core.World;

/// The input mode the engine is driven by and the cursor it is shown with.
/// Steers every input decision the Input Unit makes, and the difference
/// between the two mode words is how long a mode lasts: the control mode
/// is what the presses are keyed on and the update mode is what the frame
/// loop is about to evaluate.
public sealed class InputControl
{
    /// <summary>
    /// The mode words hold these values; 0 means no mode is set.
    /// </summary>
    private const short NoMode = 0;
    private const short OrdinaryMode = 1;
    private const short LookMode = 2;
    private const short SpellMode = 3;
    private const short AttackMode = 4;
    private const short StepMode = 5;

    /// The cursor resource id of the attack cursor (TC2:1773).
    private const int AttackCursor = HoverCursor.InReach;

    /// The look cursor (TC2:1777).
    private const int LookCursor = HoverCursor.LookAt;

    /// The object mode's cursor (TC2:177A).
    private const int ObjectCursor = 6010;

    /// A source below this is one of the four party members and shows the
    /// default cursor; the rest show the object cursor.
    private const int CursorSourceLimit = 4;

    private IRequestHost _host;

    public InputControl(IRequestHost host)
    {
        _host = host;
        UpdateMode = OrdinaryMode;
    }

    /// The mode the next update is evaluated under.
    public short UpdateMode { get; set; }

    /// The mode the panels, the keyboard and the hover highlight are keyed
    /// on: while another screen is open it is that screen's, and the update
    /// mode is only the pending one.
    public short ControlMode { get; set; }

    /// The combatant the commands act as, and from which the attack rays
    /// start: its own square is a valid attack target.
    public short CursorSource { get; set; }

    /// The resource the cursor currently shows.
    public short CursorResource { get; set; }

    /// Whether the overlay buffer the gameplay terrain is drawn into has
    /// been given up.
    public bool OverlayReleased { get; set; }

    /// Remembers the mode for Resume and makes the new one current unless
    /// no mode is set.
    public void SaveMode(short mode)
    {
        // The current update mode is remembered before it changes, so Resume goes back to it.
        ControlMode = UpdateMode;

        // With no mode set the update word stays 0, yet Apply still shows the new mode's cursor.
        if (UpdateMode != NoMode)
        {
            UpdateMode = mode;
        }

        Apply(mode);
    }

    /// Returns to the remembered mode when it differs from the current one.
    public void Resume()
    {
        // Equal words mean the remembered mode is already current, so no cursor request is made.
        if (ControlMode != UpdateMode)
        {
            UpdateMode = ControlMode;
            Apply(UpdateMode);
        }
    }

    /// The set-mode service, used when no screen is open to key presses on,
    /// so the two words move together (3A3C:C654).
    public void Set(short mode)
    {
        UpdateMode = ControlMode = mode;
        Apply(mode);
    }

    /// Shows the cursor of a mode; the host is only asked when the resource
    /// changes.
    public void Apply(short mode)
    {
        var bridge = true;
        int resource;

        switch (mode)
        {
            // Returns before the cursor comparison, so CursorResource stays as it was. Every call
            // releases the buffer again.
            case StepMode:
                // Entering the gameplay loop, or standing in it again, gives up
                // the overlay buffer the picture screen borrowed.
                _host.ReleaseOverlayBuffer();
                OverlayReleased = true;
                return;

            case OrdinaryMode:
                // A source of -1 is also below the limit and shows the default cursor.
                resource = CursorSource < CursorSourceLimit ? HoverCursor.Default : ObjectCursor;
                break;

            case LookMode:
                resource = LookCursor;
                break;

            case SpellMode:
                if (_host.CursorOverrideActive())
                {
                    resource = _host.CursorOverrideResource();
                    // An override cursor is set with bridge false; every other cursor passes true.
                    bridge = false;
                }
                else
                {
                    // Without an override the modes fall back to the ordinary one.
                    resource = HoverCursor.Default;
                    // Both words are reset, so a later Resume finds them equal and does not return
                    // to spell mode.
                    ControlMode = UpdateMode = OrdinaryMode;
                }
                break;

            case AttackMode:
                resource = AttackCursor;
                break;

            default:
                resource = ObjectCursor;
                break;
        }

        // The resource is compared with the one last sent, so repeating a mode sends nothing to
        // the host.
        if (CursorResource != resource)
        {
            CursorResource = (short)resource;
            _host.SetCursor(resource, bridge);
        }
    }
}
