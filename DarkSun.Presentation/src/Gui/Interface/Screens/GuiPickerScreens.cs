using DarkSun.Core.Frontend;
using DarkSun.Core.World;
using DarkSun.Core.World.PartyScreens;
using DarkSun.Presentation.Gui.Inventory;

namespace DarkSun.Presentation.Gui.Interface.Screens;

/// <summary>
/// The spell picker and power-list windows as resumable windowed screens: both windows' hosted message handlers register with the
/// shared inventory handle table.
/// </summary>
public sealed class GuiPickerScreens
{
    private readonly GameWorld _world;
    private readonly ScreenOpenServices _services;
    private readonly GuiPollMessage _poll;

    public GuiPickerScreens(GuiStack stack, GameWorld world, ScreenOpenServices services, GuiPollMessage poll)
    {
        ArgumentNullException.ThrowIfNull(stack);
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _services = services ?? throw new ArgumentNullException(nameof(services));
        _poll = poll ?? throw new ArgumentNullException(nameof(poll));
        // Both pickers flush pending input through the GUI stack's input.
        world.SpellPicker.FlushInput = () => stack.Input.FlushInput();
        world.PowerPicker.FlushInput = () => stack.Input.FlushInput();
        GuiHandleTable handles = stack.Inventory.Handles;
        // The two handle numbers route button messages to each picker's ButtonEvent. They must
        // match the numbers the windows are opened with.
        handles.Register(547104u, world.SpellPicker.ButtonEvent);
        handles.Register(549753u, world.PowerPicker.ButtonEvent);
        // Core code reaches the pickers through these delegates, which run with the poll loop.
        // OpenSpells and OpenPowers below only open the windows.
        world.PickSpells = member => world.SpellPicker.Run(member, _services, _poll);
        world.PickPowers = member => world.PowerPicker.Run(member, _services, _poll);
    }

    /// <summary>
    /// The open power-list window's framework handle, or <see langword="null"/>.
    /// </summary>
    public GuiOpenWindow? Window => _world.PowerPicker.Window == null ? null : _world.PowerPicker.GuiWindow;

    /// <summary>
    /// Opens the party slot's spell list.
    /// </summary>
    /// <param name="member">The party slot.</param>
    public void OpenSpells(int member)
    {
        _world.SpellPicker.Open(member, _services);
    }

    /// <summary>
    /// Opens the party slot's power list.
    /// </summary>
    /// <param name="member">The party slot.</param>
    public void OpenPowers(int member)
    {
        _world.PowerPicker.Open(member, _services);
    }
}
