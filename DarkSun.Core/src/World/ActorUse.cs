namespace DarkSun.Core.World;

// A use of an actor already in view: portals, beds and combat-enabled item toggles.
public sealed class ActorUse
{
    private const int BedIcon = 1307;
    private const int OtherBedIcon = 1310;
    private const int RestHours = 8;
    private const int StateOffset = 15;     // the item record's state byte
    private const int OpenBit = 1;          // bit 1 of that byte

    // Presentation messages shown after a portal use.
    private const int ChangedMessage = 3525;
    private const int LockedMessage = 3548;
    private const int StuckMessage = 3567;

    private const short NoAnimation = -32768;
    // Animation selector offsets of the combat toggle.
    private const int ToggledOn = 0;
    private const int ToggledOff = 34;
    private const int CombatRecords15 = 15;
    private const byte ToggleFlag = 0x40;

    public ActorUse(GameWorld world)
    {
        World = world ?? throw new ArgumentNullException(nameof(world));
    }

    public GameWorld World { get; }
    // The portal's message runs once per selection; repeated uses must not restart it.
    public bool DialogShown { get; set; }
    public void Use(int user, int actor, short repeat = 0)
    {
        int item = World.Engine.Host.ResolveItemTemplate(actor);
        // The ushort cast also rejects negative results, along with any value of 9999 or more.
        if ((ushort)item >= 9999)
            return;
        var actors = World.Actors;
        int iconTemplate = actors.Template(actor);
        bool wasOpen = false;
        if (actors.Animation(actor) != NoAnimation)
        {
            World.Engine.Animations.Materialize(actor);
            if (Portals.IsPortalIcon(iconTemplate))
            {
                var itemRecord = ItemRecord(actor);
                if (repeat == 0)
                    DialogShown = false;        // a fresh selection
                // The state is read before SetState, so the check after the door handler can tell
                // whether the use changed it.
                wasOpen = (itemRecord[StateOffset] & OpenBit) != 0;
                World.Engine.Portals.SetState(World.Map, actor, (byte)(wasOpen ? 0 : 1), 0);
            }
            else
            {
                if (iconTemplate is BedIcon or OtherBedIcon)
                {
                    World.Rest.Run(0, RestHours);
                    World.Engine.Animations.Materialize(actor);
                }
                if ((World.CombatRecords.Template(item)[CombatRecords15] & 1) != 0)
                {
                    byte f = actors.Flags(actor);
                    // A set flag selects offset 0, a clear one offset 34; the flag then flips for
                    // the next use.
                    int add = (f & ToggleFlag) != 0 ? ToggledOn : ToggledOff;
                    actors.SetFlags(actor, (byte)(f ^ ToggleFlag));
                    World.Engine.Animations.SetCommand(actor, (byte)World.Engine.Host.AnimationSelector(actors.Animation(actor), add));
                }
            }
        }
        // A repeated use stops here: it gets no door handler and no messages.
        if (repeat != 0)
            return;
        Door?.Invoke(user, actor);
        if (!Portals.IsPortalIcon(iconTemplate))
            return;
        var record = ItemRecord(actor);
        // The state bit after the use against the one before it, while no dialog was shown.
        if ((((record[StateOffset] & OpenBit) != 0) == wasOpen) && !DialogShown)
        {
            // Only one message shows, in this order of precedence: bit 3, then bit 2 (value 2),
            // then the open bit.
            if ((record[StateOffset] & 8) != 0)
            {
                World.Powers.Presentation.Message(ChangedMessage);
                // Bit 3 is cleared after its message, so that message appears once.
                record[StateOffset] &= unchecked((byte)~8);
            }
            else if ((record[StateOffset] & 2) != 0) World.Powers.Presentation.Message(LockedMessage);
            else if ((record[StateOffset] & OpenBit) != 0) World.Powers.Presentation.Message(StuckMessage);
        }
    }
    // The host's door handler for the used actor. Returns whether it opened.
    public Func<int, int, bool>? Door { get; set; }

    private System.Span<byte> ItemRecord(int actor) => World.CombatRecords.Item(World.Objects.Entry(actor).Item2);
}
