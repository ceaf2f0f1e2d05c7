namespace DarkSun.Core.World.PartyScreens;

using DarkSun.Core.Frontend;
using DarkSun.Core.Scripting;
using DarkSun.Core.World.Inventory;

/// <summary>
/// Constants and helpers for opening the party window: its template,
/// position, cursor, control help, states and button labels.
/// </summary>
internal static class ScreenOpening
{
    /// <summary>Window constructor's control-tree template.</summary>
    public const int Template = 11500;
    /// <summary>Window constructor's fixed X position.</summary>
    public const int WindowX = 0;
    /// <summary>Window constructor's fixed Y position.</summary>
    public const int WindowY = 9;
    /// <summary>Window constructor's starting cursor.</summary>
    public const int DefaultCursor = 6001;
    /// <summary>Global indexed-bitmap set for allocation.</summary>
    public const int FrameSet = 8;
    /// <summary>Callback and keyboard input enabled.</summary>
    public const int InputMode = 4;
    /// <summary>First list control.</summary>
    public const int ListFirst = 11213;
    public const int ListMask = 102;

    public const int StripControl = 11200;
    public const int FirstStat = 11261;
    public const int LastStat = 11266;
    /// <summary>First screen button.</summary>
    public const int FirstScreenButton = 10213;
    public const int LastScreenButton = 10219;

    public const int HeaderControl = 11318;
    public const int HeaderLabelA = 11319;
    public const int HeaderLabelB = 11320;
    public const int FirstPortrait = 11300;

    public const int PressedButton = 4;
    public const int HiddenState = 1;
    /// <summary>Scene mode in which the first screen button is included.</summary>
    public const int SceneSuspended = 2;

    /// <summary>Message reported when a screen cannot be opened.</summary>
    public const int FatalOpenFailed = 8993;
    /// <summary>Party bundle's full-screen help handle.</summary>
    public const uint HelpHandle = 0x6FE3D;

    /// <summary>Every control's shared main-menu help dispatcher.</summary>
    public static Func<GuiMessage, int> Help(GameWorld world)
    {
        // The HUD help callback takes 16-bit words, so each message word is truncated unchecked; a
        // word of 0xFFFF arrives as -1.
        return message => world.HudHelp.Callback(message.ToArray().Select(word => unchecked((short)word)).ToArray());
    }

    /// <summary>First scene screen button for script and party modes.</summary>
    public static int FirstSceneButton(GameWorld world)
    {
        // Only in scene mode 2 does the help range start at 10213; in any other mode 10213 is
        // skipped and it starts at 10214.
        return world.SceneMode == SceneSuspended
            ? FirstScreenButton
            : FirstScreenButton + 1;
    }

    /// <summary>Failed window open: report the fatal message.</summary>
    public static void Fatal(ScreenOpenServices services, int message)
    {
        // A supplied Fatal handler takes the message in place of the exception, and the caller
        // continues after it returns. Message 8993 shows as 0x2321.
        if (services.Fatal is { } fatal) { fatal(message); return; }
        throw new ScriptFatalException(
            $"Fatal error, message 0x{message:X}: a screen could not be opened.");
    }

    /// <summary>Register GUI-manager help on every player mode's controls.</summary>
    public static void HelpControls(GuiControls controls, GameWorld world)
    {
        controls.SetUserData(StripControl, HelpHandle);
        // Bounds are inclusive: controls 11261 through 11266, six in all.
        for (int control = FirstStat; control <= LastStat; control++)
        {
            controls.SetUserData(control, HelpHandle);
        }
        // The upper bound is inclusive, so 10219 is registered too.
        for (int control = FirstSceneButton(world);
             control <= LastScreenButton; control++)
        {
            controls.SetUserData(control, HelpHandle);
        }
    }

    /// <summary>Set a control's state in the window.</summary>
    public static void State(GuiOpenWindow window, int control, int state)
    {
        window.Controls.SetState(control, state);
    }

    /// <summary>Set a button's label text.</summary>
    public static void Label(ScreenOpenServices services,
        GuiOpenWindow window, int control, string text)
    {
        // A target that is not a GuiControlRecord is passed as null.
        window.SetButtonLabel(control, text, services.Services.Draw,
            services.Services.Interaction.Target as GuiControlRecord,
            services.Services.Errors);
    }
}
