using DarkSun.Content;
using DarkSun.Core.World.Inventory;
using DarkSun.Persistence;
using DarkSun.Presentation;
using DarkSun.Presentation.Gui.Inventory;

namespace DarkSun.Host.Sdl;

/// <summary>The character screens in the world window: the inventory and statistics windows
/// (<see cref="GuiCharacterScreens"/>) and character creation (<see cref="CreationWindow"/>), on
/// the window's own stack.</summary>
internal sealed class CharacterScreensHost
{
    private readonly GameSession _session;
    private readonly GuiArt _art;
    private readonly GuiSession _gui;
    private GuiCharacterScreens? _characters;
    private CreationWindow? _creation;
    private bool _wasCreating;
    private int _deferred = -1;

    public CharacterScreensHost(GameSession session, GuiArt art, GuiSession gui)
    {
        _session = session;
        _art = art;
        _gui = gui;
        // A portrait of an empty slot, or Create, asks for a new character.
        session.World.Screens.CreationRequested = BeginCreation;
    }

    /// <summary>The inventory and statistics windows, built on first use.</summary>
    public GuiCharacterScreens Characters => _characters ??= Build();

    private GuiCharacterScreens Build()
    {
        var screens = _gui.CharacterScreens(_session, _session.Folder,
            [GameFiles.Open(_session.Folder, "SEGOBJEX.GFF"), _art.Resource]);
        screens.SceneRepaint = () => SceneRepaint?.Invoke();
        return screens;
    }

    /// <summary>The world's character screens.</summary>
    public CharacterScreens Screens => _session.World.Screens;

    /// <summary>Opens a member's remembered screen (the interface sets it).</summary>
    public Action<short>? OpenRemembered { get; set; }

    /// <summary>Repaints the scene under a window the screens close.</summary>
    public Action? SceneRepaint { get; set; }

    /// <summary>The party's character services creation works through.</summary>
    public PartyCharacters? Party { get; set; }

    /// <summary>The member being edited, -1 for a new character.</summary>
    public int EditSlot { get; private set; } = -1;

    /// <summary>Whether creation is open.</summary>
    public bool CreationActive => _creation?.Active == true;

    /// <summary>Whether a character screen or creation is open.</summary>
    public bool Active => CreationActive || Screens.Open != CharacterScreen.None || _characters?.Window is not null;

    public string Status { get; private set; } = "";

    /// <summary>Opens creation for a slot: a new character, or an edit of a member.</summary>
    public void BeginCreation(int slot, bool edit)
    {
        EditSlot = edit ? slot : -1;
        _creation ??= new CreationWindow(_gui.Stack, _session.World, _session.Folder, Party);
        _creation.Begin(slot, edit);
        _wasCreating = true;
        Status = _creation.Status;
    }

    /// <summary>A spell or effect screen creation asks for opens once creation is over.</summary>
    public bool DeferRememberedScreen(int slot)
    {
        _deferred = slot;
        return true;
    }

    /// <summary>One frame: a screen the game opened gets its window, and creation's end brings the
    /// screens (or a deferred screen) back.</summary>
    public void Tick()
    {
        if (CreationActive) return;
        if (_wasCreating)
        {
            _wasCreating = false;
            Status = "creation done";
            SceneRepaint?.Invoke();
        }
        if (_deferred >= 0 && OpenRemembered is { } open)
        {
            var slot = (short)_deferred;
            _deferred = -1;
            open(slot);
        }
        if (Screens.Open != CharacterScreen.None) Characters.Adopt();
    }

    /// <summary>Draws the screens' part of the stack's screen onto the canvas.</summary>
    public void Draw(IndexedCanvas canvas)
    {
        if (CreationActive)
        {
            _creation!.Draw(canvas);
            return;
        }
        var screen = _gui.Stack.Screen;
        if (ReferenceEquals(screen, canvas)) return;
        Array.Copy(screen.Pixels, canvas.Pixels, Math.Min(canvas.Pixels.Length, screen.Pixels.Length));
        Array.Fill(canvas.Covered, true);
    }

    /// <summary>The screens' keys: Esc closes, 1-4 pick a member, I the inventory, V the
    /// statistics, E the effects.</summary>
    public void Key(int symbol)
    {
        if (CreationActive)
        {
            _creation!.Key(symbol);
            Status = _creation.Status;
            return;
        }
        var control = symbol switch
        {
            27 => CharacterScreens.ExitButton,
            >= '1' and <= '4' => CharacterScreens.FirstPortrait + symbol - '1',
            'i' => CharacterScreens.InventoryButton,
            'v' => CharacterScreens.StatisticsButton,
            'e' => CharacterScreens.EffectsButton,
            _ => 0,
        };
        if (control == 0) return;
        if (symbol == 27 && Characters.CloseOverlay())
        {
            Status = "overlay closed";
            return;
        }
        Characters.Press(control);
        Status = $"key {symbol}: screen {Screens.Open}";
    }

    /// <summary>The world's keys go nowhere while a screen or creation is open.</summary>
    public bool WorldKey(int symbol) => Active;

    /// <summary>A click on the screens, through the stack's input.</summary>
    public void Click(int x, int y, bool right)
    {
        if (CreationActive)
        {
            _creation!.Click(x, y, right);
            Status = _creation.Status;
            return;
        }
        byte button = right ? SdlNative.ButtonRight : SdlNative.ButtonLeft;
        Pointer.Move(x, y);
        Pointer.Button(button, true, x, y);
        Pointer.Button(button, false, x, y);
        GuiInputPump.Run(_gui.Stack);
        Status = $"{(right ? "right" : "left")} click ({x}, {y}): screen {Screens.Open}";
    }

    public void Move(int x, int y)
    {
        if (CreationActive)
        {
            _creation!.Move(x, y);
            return;
        }
        Pointer.Move(x, y);
        GuiInputPump.Run(_gui.Stack);
    }

    /// <summary>Opens the inventory of the selected member beside a container.</summary>
    public void OpenContainer(short handle)
    {
        var actor = _session.World.Registers.SelectedActor;
        Characters.OpenInventory(actor is >= 0 and < 4 ? actor : (short)0, handle);
        Status = $"container {handle}: screen {Screens.Open}";
    }

    private SdlInput Pointer => _gui.Input;
}
