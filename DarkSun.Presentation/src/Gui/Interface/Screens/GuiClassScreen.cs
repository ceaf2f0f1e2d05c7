using DarkSun.Core.Characters;
using DarkSun.Core.Frontend;
using DarkSun.Core.World;
using DarkSun.Core.World.Inventory;
using DarkSun.Core.World.PartyScreens;
using DarkSun.Presentation.Gui.Inventory;

namespace DarkSun.Presentation.Gui.Interface.Screens;

/// <summary>
/// The core class screen as a resumable windowed screen: opens the class window and returns, so the scene keeps running while it
/// is open.
/// </summary>
public sealed class GuiClassScreen
{
    private readonly GameWorld _world;
    private readonly ClassWindowServices _services;

    public GuiClassScreen(
        GuiStack stack,
        GameWorld world,
        GuiInterfaceCharacters characters,
        ScreenOpenServices services,
        GuiPollMessage poll,
        Action<short> spells,
        Action<short> effects,
        Action<short>? statistics = null,
        Action<short>? inventory = null)
    {
        ArgumentNullException.ThrowIfNull(stack);
        ArgumentNullException.ThrowIfNull(characters);
        _world = world ?? throw new ArgumentNullException(nameof(world));
        // Fails before any wiring when the interface data is missing, so the window services are
        // never built from absent tables.
        PartsData data = world.InterfaceData
                         ?? throw new InvalidOperationException("The interface data is not loaded (LoadExecutableTables).");
        GuiInventoryKit kit = stack.Inventory;
        CreationTables tables = characters.Tables;
        var rules = new PartyClassRules(new CharacterRules(world, tables), tables);
        // SphereFlags is read once here. Spheres changed later in the world do not reach this
        // creation state.
        Creation = new CharacterCreation(world, tables)
        {
            SphereFlags = world.Spells.Spheres
        };
        _services = new ClassWindowServices(
            services,
            poll,
            rules.CanTake,
            new SheetNames(data),
            new SheetNumbers(data),
            new SheetClasses(data),
            new ExperienceLine(tables),
            new PortraitBox(kit.Pieces),
            new StatisticsLines(world, kit.Pieces),
            Creation,
            spells,
            effects,
            statistics,
            inventory);
        // The class window reaches the class adder, dispatcher and input flush only through these
        // hooks. It must be opened after they are set.
        world.ClassWindow.ClassAdder = characters.ClassAdder;
        world.ClassWindow.Dispatcher = stack.Dispatcher;
        world.ClassWindow.FlushInput = () => stack.Input.FlushInput();
    }

    /// <summary>
    /// The one creation state shared by the class and picker windows, so the combination limits hold across both.
    /// </summary>
    public CharacterCreation Creation { get; }

    /// <summary>
    /// The open class window, or <see langword="null"/>.
    /// </summary>
    public GuiOpenWindow? GuiWindow => _world.ClassWindow.GuiWindow is { } window && _world.ClassWindow.IsOpen ? window : null;

    /// <summary>
    /// Opens the class-and-race window for the party slot, suspending the scene around it when it is running.
    /// </summary>
    /// <param name="member">The party slot to create.</param>
    public void Open(int member)
    {
        // The scene is suspended, and later resumed, only when SceneMode is 1.
        bool appMode = _world.SceneMode == 1;
        if (appMode)
        {
            _world.SuspendScene();
        }

        // Set before Open so the class window works on this slot. Slots outside the short range
        // are truncated by the cast.
        _world.Inventory.State.SelectedActor = (short)member;
        _world.ClassWindow.Open(member, _services);
        // If opening the window led into a character screen, the scene stays suspended. Resuming
        // is then left to that screen.
        if (appMode && _world.Screens.Open == CharacterScreen.None)
        {
            _world.ResumeScene();
        }
    }
}
