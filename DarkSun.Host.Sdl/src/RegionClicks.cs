using DarkSun.Core.Objects;
using DarkSun.Core.Scripting;
using DarkSun.Core.World;
using DarkSun.Core.World.Combat;

namespace DarkSun.Host.Sdl;

/// <summary>One action offered when a creature is right-clicked away from the cursors — what the
/// original surfaces as a small menu at the click.</summary>
internal sealed record ObjectAction(string Name, Func<bool> Perform);

/// <summary>Left clicks in the 3-D region: a tile walks, a creature is walked to or attacked, a door
/// or container works.  Right-clicking a creature offers the things it can be asked; a right click
/// over the map cycles the modes.  Uses the simulation's live view so clicks steer the world that
/// is on screen.</summary>
internal sealed class RegionClicks : IObjectActions, ISceneInput
{
    private readonly GameWorld world;
    private readonly ScriptEvents events;
    private readonly ObjectAtPoint objectAt;

    public RegionClicks(GameWorld world, ScriptEvents events, ObjectAtPoint objectAt)
    {
        this.world = world;
        this.events = events;
        this.objectAt = objectAt;
        // The hover cursor takes -1 for "nothing under the pointer".
        hover = new HoverCursor(world, (viewX, viewY, screenX, screenY) => objectAt(viewX, viewY, screenX, screenY) ?? -1);
        // Building this object hooks it into the world's combat input. A later instance takes over
        // both hooks.
        world.CombatInput.HitTest = ObjectAt;
        world.CombatInput.ObjectActions = this;
    }

    /// <summary>The selected party member, at indices 0-3; -1 when none is.</summary>
    public int Controlled
    {
        get
        {
            var actor = world.Registers.SelectedActor;
            // Anything outside the four party slots counts as no selection.
            return actor is >= 0 and < 4 ? actor : -1;
        }
    }

    public WalkResult Walk(int screenX, int screenY)
    {
        // In the first two modes a click needs a party member to steer.
        if (world.Registers.Mode is 0 or 1 && Controlled < 0)
            return WalkResult.Ignored;
        // Click results with no case here are reported as Ignored.
        return world.CombatInput.LeftClick(screenX, screenY) switch
        {
            ClickResult.ToTile => WalkResult.ToTile,
            ClickResult.ToCreature => WalkResult.ToCreature,
            ClickResult.Menu => WalkResult.Menu,
            ClickResult.Attacked => WalkResult.Attacked,
            ClickResult.ObjectAction => WalkResult.ObjectAction,
            ClickResult.Targeted => WalkResult.Targeted,
            _ => WalkResult.Ignored
        };
    }

    /// <summary>A left click is a walk; the right button cycles the modes.  Returns what happened,
    /// for the status line.</summary>
    public string Click(int x, int y, bool right, int sceneMode)
    {
        if (!right) return Walk(x, y).ToString();
        // The status names the mode after the cycle, read back from the engine.
        return !world.CombatInput.CycleMode(sceneMode) ? "no mode change now" :
            "mode " + CombatCommands.ModeName(world.Engine.Input.UpdateMode);
    }

    /// <summary>The pointer shape for a screen point.</summary>
    private readonly HoverCursor hover;
    public int PointerAt(int x, int y) => hover.Choose(x, y);

    /// <summary>What right-clicking target can be asked, from the triggers its id matches; a portal
    /// opens and closes, and the two rest templates offer a rest.</summary>
    public IReadOnlyList<ObjectAction> Actions(int target)
    {
        var actor = Controlled;
        // With no one selected, or when a member clicks itself, the list is empty, and Offer
        // reports "nothing to do".
        if (actor < 0 || target == actor) return [];
        // Triggers are keyed on the id as a 16-bit value, so the field is cut to short before
        // matching.
        var id = (short)world.Objects.ReadField(target, ObjectStore.ExternalIdField);
        var actions = new List<ObjectAction>();
        void Add(TriggerList list, string name, Func<bool> perform)
        {
            // MatchKey returns -1 when no trigger of that list matches the id.
            if (world.Triggers.MatchKey(list, id) is not -1) actions.Add(new ObjectAction(name, perform));
        }
        Add(TriggerList.Talk, "Talk", () => events.Talk(actor, target));
        Add(TriggerList.Use, "Use", () => events.Use(actor, target));
        Add(TriggerList.Look, "Look", () => events.Look(actor, target));
        var template = world.Actors.Template(target);
        // A portal gets one combined open/close through the use routine instead of the Open
        // trigger.
        if (Portals.IsPortalIcon(template))
        {
            actions.RemoveAll(a => a.Name == "Open");
            actions.Add(new ObjectAction("Open / close", () => Use(actor, target)));
        }
        else
        {
            Add(TriggerList.DoorAction, "Open", () => events.DoorAction(actor, target));
            if (template is 1307 or 1310)
                actions.Add(new ObjectAction("Rest", () => Use(actor, target)));
        }
        return actions;
    }

    private bool Use(int actor, int target)
    {
        // This reports success whatever the use routine did, so the menu treats the choice as
        // performed.
        world.ActorUse.Use(actor, target, 0);
        return true;
    }

    /// <summary>An object's name, from whatever the routines loaded.</summary>
    public string NameOf(int target)
    {
        // Latin1 turns each byte into one character. An empty name falls back to "Object".
        var name = System.Text.Encoding.Latin1.GetString(world.Objects.NameString(target));
        return name is { Length: > 0 } ? name : "Object";
    }

    /// <summary>The thing on a screen point, seen from the view's current position.</summary>
    public int? ObjectAt(int screenX, int screenY) => objectAt(world.Engine.View.X, world.Engine.View.Y, screenX, screenY);

    /// <summary>The containers screen, which the host opens and which takes over the screen while a
    /// container of free items is taken from or put to; set by the app, else the object's actions
    /// are offered.</summary>
    public Func<int, bool>? OpenObject { get; set; }

    /// <summary>A right-click on a thing: the containers screen when the host has set one, otherwise
    /// the menu of what the thing can be asked.</summary>
    public bool Examine(int actor, int target, int screenX, int screenY) =>
        OpenObject is { } open ? open(target) : Offer(target);

    /// <summary>A left click on something in the wall, handed to the item trade with the object at
    /// that point, or -1 when there is none.</summary>
    public bool ActAt(int actor, int screenX, int screenY, int pixelX, int pixelY) =>
        world.ItemTrade.ActAt(objectAt(world.Engine.View.X, world.Engine.View.Y, screenX, screenY) ?? -1,
            pixelX, pixelY);

    /// <summary>Whether an item is on the game's pointer, for the host to choose a hand for.</summary>
    public bool UseWithPending => world.ItemTrade.HasHeldItem;

    private bool Offer(int target)
    {
        var actions = Actions(target);
        if (actions.Count == 0)
        {
            Status = $"{NameOf(target)} ({target}): nothing to do";
            return false;
        }
        var choice = Menu(NameOf(target), [.. actions.Select(static a => a.Name)]);
        // The menu is 1-based: zero or less means the player chose nothing, and the index below
        // subtracts one.
        if (choice <= 0) return false;
        Status = $"{actions[choice - 1].Name} {target}";
        return actions[choice - 1].Perform();
    }

    public string Status { get; private set; } = "";

    /// <summary>Choose among a creature's actions; returns the 1-based choice, 0 for none.  The host
    /// supplies the list the original drew as a small menu at the click.</summary>
    public Func<string, IReadOnlyList<string>, int> Menu { get; set; } = static (_, _) => 0;
}

/// <summary>Script movement that hands a change of region to the app; moving a single actor into
/// another region is logged and refused.</summary>
internal sealed class RegionMovementHost : ScriptMovementHost
{
    private readonly Func<IRegionSwitch> regions;
    private readonly Action<string> log;

    /// <summary>
    /// Both sources are delegates, so they are read on each call and not fixed when this object is
    /// built.
    /// </summary>
    public RegionMovementHost(Func<ScriptEvents> events, Func<IRegionSwitch> regions, Action<string> log)
        : base(events)
    {
        this.regions = regions;
        this.log = log;
    }

    public override bool TransferToRegion(int actor, int region, int pixelX, int pixelY)
    {
        // Moving one actor between regions is always refused. Only the log records it.
        log($"Transfer of actor {actor} to region {region} ({pixelX}, {pixelY}): moving a single actor between region sessions is not modelled");
        return false;
    }

    public override void ChangeRegion(int region, int tileX, int tileY)
    {
        // No region switcher yet, or one that declines the entry, is logged and not thrown. The
        // script carries on in the current region.
        if (regions() is not { } changer || !changer.Enter(region, tileX, tileY))
            log($"Change of region to {region} at tile ({tileX}, {tileY}) did not happen");
    }
}
