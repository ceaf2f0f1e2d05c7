/*
 * Hosts character creation inside the SDL host. The constructor reads the game executable once,
 * loads spell tables and inventory part data from it, builds the creation screen and the
 * CharacterCreation that drives it, and links the two to each other. Begin opens creation for a
 * slot. Move, Click and Key turn host input into pointer and key events on the GUI stack's input,
 * then run GuiInputPump so the screen reacts. Draw copies the stack's screen pixels into the host
 * canvas. Status keeps a short text about the last action, and HostServices opens CHARSAVE.GFF and
 * RESOURCE.GFF only when creation first asks for a save id or a text.
 */
using System;
using DarkSun.Content;
using DarkSun.Content.Gff;
using DarkSun.Core.Frontend;
using DarkSun.Presentation;
using DarkSun.Presentation.Gui;

namespace DarkSun.Host.Sdl;

internal sealed class CreationWindow
{
    private readonly GuiStack _stack;
    private readonly DarkSun.Core.World.GameWorld _world;
    private readonly GuiCreationScreen _screen;
    private SdlInput? _pointer;

    /// <summary>
    /// Builds a GuiStack from the art's resource, with Fatal as its error handler. Art is checked
    /// for null before its Resource is read.
    /// </summary>
    public CreationWindow(DarkSun.Presentation.GuiArt art, DarkSun.Core.World.GameWorld world, string folder)
        : this(GuiStack.Create(new GuiGameResources((art
                ?? throw new ArgumentNullException(nameof(art))).Resource), new GuiStackOptions(Fatal: Fatal)), world, folder)
    {
    }

    public string Status { get; private set; } = "";

    public CreationWindow(GuiStack stack, DarkSun.Core.World.GameWorld world, string folder, ICreationServices? services = null)
    {
        _stack = stack ?? throw new ArgumentNullException(nameof(stack));
        _world = world ?? throw new ArgumentNullException(nameof(world));
        byte[] dsun = Content.GameFiles.ReadExecutable(folder);
        world.Spells.LoadTables(dsun);
        var parts = DarkSun.Core.World.Inventory.PartsData.FromExecutable(dsun);
        // Game data is given to the inventory only when its parts or its objects are missing.
        // Whatever the stack already holds is kept, and only the missing piece is filled in, from
        // the executable's parts or from SEGOBJEX.GFF.
        if (stack.Inventory.Parts is null || stack.Inventory.Objects.Count == 0)
        {
            stack.Inventory.UseGameData(stack.Inventory.Parts ?? parts,
                stack.Inventory.Objects.Count > 0 ? stack.Inventory.Objects : [Content.GameFiles.Open(folder, "SEGOBJEX.GFF")]);
        }
        var tables = CreationTables.FromExecutable(dsun);
        _screen = new GuiCreationScreen(stack, world, parts, tables);
        Creation = new CharacterCreation(world, tables)
        {
            Services = services ?? new HostServices(folder, world.Spells),
            SphereFlags = world.Spells.Spheres,
            Screen = _screen
        };
        // The screen and the creation refer to each other, so the screen's Creation can only be
        // set once the CharacterCreation exists.
        _screen.Creation = Creation;
    }

    private static void Fatal(int message)
        => throw new InvalidOperationException($"Fatal error, message 0x{message:X}: a window could not be opened.");

    public CharacterCreation Creation { get; }
    public bool Active => Creation.IsOpen;

    /// <summary>The creation screen.</summary>
    public GuiCreationScreen Screen => _screen;

    /// <summary>The GUI stack the creation screen runs on.</summary>
    public GuiStack Stack => _stack;

    /// <summary>Opens the window for a slot — a new character, or editing an existing member.</summary>
    public void Begin(int slot, bool edit)
    {
        _world.Screens.CloseStatistics();
        if (edit) Creation.Edit(slot);
        else
        {
            // A new character sets EditSlot to -1 before opening, while editing goes through Edit
            // instead.
            Creation.EditSlot = -1;
            Creation.Open(slot);
        }
        // The pump runs at once, so the screen processes the opening before any host input
        // arrives.
        GuiInputPump.Run(_stack);
        Status = edit ? $"editing member {slot}" : $"new character for slot {slot}";
    }

    /// <summary>Moves the pointer and lets the screen react to it.</summary>
    public void Move(int x, int y)
    {
        if (!Active) return;
        Pointer.Move(x, y);
        GuiInputPump.Run(_stack);
    }

    public void Button(bool down) { }

    public void Click(int x, int y, bool right)
    {
        if (!Active) return;
        // A right click sends button 3 and a left click sends button 1. Each click moves the
        // pointer there first, then sends a press and a release at the same point.
        byte button = right ? (byte)3 : (byte)1;
        Pointer.Move(x, y);
        Pointer.Button(button, true, x, y);
        Pointer.Button(button, false, x, y);
        GuiInputPump.Run(_stack);
        // When the click closed creation, Active is false afterwards and Status reports "creation
        // done".
        Status = Active ? $"{(right ? "right" : "left")} click ({x}, {y})" : "creation done";
    }

    public void Key(int symbol)
    {
        // Keys that KeyWordOf has no word for are dropped without running the pump.
        if (!Active || SdlInput.KeyWordOf(symbol) is not { } word) return;
        Pointer.KeyWord(word);
        GuiInputPump.Run(_stack);
        Status = Active ? $"key {symbol}" : "creation done";
    }

    /// <summary>
    /// Created on first use, over the stack's input.
    /// </summary>
    private SdlInput Pointer => _pointer ??= new(_stack.Input);

    /// <summary>One drawn frame, the same way the ordinary one is drawn.</summary>
    public void Draw(IndexedCanvas canvas)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        // The cursor is erased before the copy and redrawn after it, so the copied frame does not
        // carry a stale cursor.
        _stack.Cursor.EraseIfPagesAgree();
        var screen = _stack.Screen;
        // Copies only as many pixels as the smaller buffer holds, then marks every canvas pixel as
        // covered.
        Array.Copy(screen.Pixels, canvas.Pixels, Math.Min(canvas.Pixels.Length, screen.Pixels.Length));
        Array.Fill(canvas.Covered, true);
        _stack.Cursor.DrawIfPagesAgree();
    }

    /// <summary>Where creation finds what the game file holds for a new character.</summary>
    private sealed class HostServices : ICreationServices
    {
        private readonly string _folder;
        private readonly DarkSun.Core.World.Powers.SpellMemory _spells;
        private GffArchive? _charsave, _resource;

        public HostServices(string folder, DarkSun.Core.World.Powers.SpellMemory spells)
        { _folder = folder; _spells = spells; }

        public void ForgetPower(int slot, int power) => _spells.ForgetPower(slot, power);
        public void LearnPower(int slot, int power) => _spells.LearnPower(slot, power);
        public void SetUpSpellLists(int slot, int preserverLevel, int priestClass, bool arcane, bool divine)
            => _spells.SetUpSpellLists(slot, preserverLevel, priestClass, arcane, divine);

        /// <summary>The character id a save holds in a CACT chunk.</summary>
        public int? SavedCharacterId(int chunk)
        {
            _charsave ??= GameFiles.TryOpen(_folder, "CHARSAVE.GFF");
            var cact = _charsave?.ReadChunk(GffTag.Parse("CACT"), chunk);
            // Returns null if the archive, the chunk or its first two bytes are missing. Otherwise
            // the two bytes are read little-endian as a signed 16-bit value, so bytes FE FF give
            // -2.
            return cact is null || cact.Length < 2 ? null : (short)(cact[0] | (cact[1] << 8));
        }

        /// <summary>A TEXT resource out of the game file.</summary>
        public string NameText(int id)
        {
            // Unlike CHARSAVE.GFF, RESOURCE.GFF is opened with Open rather than TryOpen. The chunk
            // bytes are decoded as Latin-1.
            _resource ??= GameFiles.Open(_folder, "RESOURCE.GFF");
            byte[]? text = _resource.ReadChunk(GffTag.Parse("TEXT"), id);
            return text is null ? null! : System.Text.Encoding.Latin1.GetString(text);
        }
    }
}
