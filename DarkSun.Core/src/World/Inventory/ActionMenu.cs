/*
 * Runs the popup shown for an item or creature, plus several small drawing helpers for the
 * character screens. Open reads an object's menu bits and script flags. From them it either takes,
 * talks to, uses or opens the object at once, or suspends the scene and builds the popup. The
 * popup's GUI messages come back through Message, which routes body hovers and presses and button
 * clicks. The take, talk and use actions close the popup through ActionWindow.Close, which frees
 * the canvas and resumes the scene. ActionWindow is the shared state: the canvas, the target
 * handle (9999 when none) and the close and flush callbacks. The remaining types draw attack and
 * damage lines, find the cast menu's next power group, frame inventory cells for a held item, read
 * cell rectangles, colour class lines and rank a condition list.
 */
using DarkSun.Core.Frontend;
using DarkSun.Core.Objects;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using DarkSun.Core.World.Combat;
using DarkSun.Core.World.PartyScreens;

namespace DarkSun.Core.World.Inventory;

/// <summary>The popup above an item or a creature: take, talk and use buttons, a caption, and a body that shows the object's picture and details.</summary>
public sealed class ActionMenu
{
    /// <summary>
    /// ItemTemplate and CreatureTemplate are the window templates MakeWindow opens, chosen by
    /// whether the target is an item or a combatant.
    /// </summary>
    public const int ItemTemplate = 15500;
    public const int CreatureTemplate = 3020;
    /// <summary>
    /// Stored as the body control's user data when MakeWindow builds the popup.
    /// </summary>
    public const uint Handle = 389815;
    public const int BodyControl = 15200;
    /// <summary>
    /// Menu bits tested by Open and MakeWindow: take 1, talk 4, use 0x10, open 0x40. When the popup
    /// is built, each button whose bit is clear is put in state 1.
    /// </summary>
    public const int TakeFlag = 1;
    public const int TalkFlag = 4;
    public const int UseFlag = 0x10;
    public const int OpenFlag = 0x40;
    /// <summary>
    /// Control ids of the item popup; Click sends an item id and its creature counterpart to the
    /// same action, and a click on the item caption toggles the details view.
    /// </summary>
    public const int ItemTake = 15303;
    public const int ItemTalk = 15301;
    public const int ItemUseButton = 15302;
    public const int ItemLook = 15305;
    public const int ItemCaption = 15304;
    public const int CreatureTake = 15308;
    public const int CreatureTalk = 15306;
    public const int CreatureUse = 15307;
    public const int CreatureCaption = 15309;

    /// <summary>
    /// Text table indices read through Data. ButtonCaptions is the base of a word table holding one
    /// text index every 4 bytes, one per button.
    /// </summary>
    private const int ButtonCaptions = 2120;
    private const int CreatureText = 2136;
    private const int ItemText = 2145;
    private const int OpenText = 2150;
    private const int UseableText = 2155;
    private const int NoClassText = 2167;

    private const int NoNode = -1;
    private const ObjectKind ItemKind = ObjectKind.Item;
    private const ObjectKind CreatureKind = ObjectKind.Combatant;
    private const int Buttons = 3;

    private readonly GameWorld _world;
    private readonly ActionMenuServices _services;

    /// <summary>
    /// Button strip layout relative to the window, matching the literals Hover uses: creature
    /// buttons start at x 3 and y 59, item buttons at x 13 and y 62, and each button is 15 pixels
    /// wide on a 20-pixel pitch.
    /// </summary>
    private const int CreatureLeft = 3;
    private const int ItemLeft = 13;
    private const int CreatureTop = 59;
    private const int ItemTop = 62;
    private const int ButtonPitch = 20;
    private const int ButtonSize = 15;
    /// <summary>
    /// Colours and layout of DrawContent's usable-by list: text at x 13, starting at y 11, with one
    /// row every 8 pixels.
    /// </summary>
    private const int ListForeground = 129;
    private const int ListBackground = 150;
    private const int ListLeft = 13;
    private const int ListTop = 11;
    private const int ListStep = 8;
    private const int ModeWord = 6;
    /// <summary>
    /// ClassMask and MemberMask are word offsets that DrawContent reads in the item template and in
    /// each member's character record. MemberMask also sets the length of the name slice.
    /// </summary>
    private const int ClassMask = 16;
    private const int MemberMask = 18;
    private const int ControlTagCount = 8;
    private const int FirstControl = 15301;
    private const int VisibleAt = 1;
    private const int StoredAt = 5;
    /// <summary>
    /// Takes counts an item as money when the absolute value of its description word is 1384 to
    /// 1389, or 1399.
    /// </summary>
    private const int FirstMoney = 1384;
    private const int LastMoney = 1389;
    private const int OtherMoney = 1399;
    /// <summary>
    /// Open's masks: ReducedFlags (0xFF7F) clears only bit 128, DoorFlag is that bit, and
    /// ScriptFlags keeps bits 1, 4, 8 and 16 of the script flags.
    /// </summary>
    private const int DoorFlag = 128;
    private const int ReducedFlags = 65407;
    private const int CreatureFlag = 8;
    private const int ScriptFlags = 29;
    private const int ScriptLookFlag = 8;
    private const int TemplateHidden = 16;
    private const int TemplateDescribed = 32;
    private const int FlagX = 208;
    private const int FlagY = 56;
    /// <summary>
    /// Input modes: item 6 and creature 4 while hovering or building the popup, 3 once an item is
    /// held, and 5 while Open prepares the popup.
    /// </summary>
    private const int ItemMode = 6;
    private const int CreatureMode = 4;
    private const int PickUpMode = 3;
    private const int OpeningMode = 5;
    /// <summary>
    /// Cursor selected once Open has presented the popup.
    /// </summary>
    private const int DefaultCursor = 6001;

    public ActionMenu(GameWorld world, ActionMenuServices services)
    {
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _services = services ?? throw new ArgumentNullException(nameof(services));
    }

    /// <summary>The open popup's window.</summary>
    public GuiOpenWindow? GuiWindow { get; private set; }

    /// <summary>
    /// Throws when the interface tables are not loaded, so every caption and text lookup needs them
    /// loaded first.
    /// </summary>
    private PartsData Data =>
        _world.InterfaceData ?? throw new InvalidOperationException("The interface data is not loaded (LoadExecutableTables).");

    private InventoryState State => _world.Inventory.State;
    /// <summary>
    /// Null once the world's canvas has been freed, even though GuiWindow still holds the last
    /// opened window. Labels and control states go through this, so they are skipped after closing.
    /// </summary>
    private GuiOpenWindow? Window => _world.ActionWindow.Window is not null ? GuiWindow : null;
    /// <summary>
    /// The actor that talks, uses or takes is the input's cursor source.
    /// </summary>
    private short Actor => _world.Engine.Input.CursorSource;

    /// <summary>
    /// Each of these wrappers calls the injected delegate, or falls back to the world's own handler
    /// when that delegate is null.
    /// </summary>
    private void PickUp(int handle) =>
        (_services.PickUp ?? _world.ItemTrade.PickUp)(handle);
    private void Dispatch(int x, int y, int handle) =>
        (_services.Dispatch ??
         ((a, b, c) => _world.ItemTrade.Dispatch(a, b, c)))(x, y, handle);
    private void UseActor(int user, int actor) =>
        (_services.UseActor ?? ((u, a) => _world.ActorUse.Use(u, a, 0)))(user, actor);

    private void OpenContainer(int handle) =>
        (_services.OpenContainer ?? (h => _world.Containers.Open((short)h)))(handle);
    /// <summary>The kind and index of a handle's object.</summary>
    private (ObjectKind Kind, int Index) Entry(int handle) => _world.Objects.Entry(handle);
    private void SetState(int control, int state) => Window?.Controls.SetState(control, state);

    /// <summary>Writes a text into one of the popup's controls.</summary>
    private void Label(int control, string text)
    {
        var window = Window;
        if (window is not null)
            ScreenOpening.Label(_services.Screen, window, control, text);
    }

    /// <summary>
    /// The word at ButtonCaptions + button * 4 gives the text index; for button 2 the word at 2128
    /// is read.
    /// </summary>
    private string ButtonCaption(int button) =>
        Data.Text(Data.Word(ButtonCaptions + (button << 2)));

    /// <summary>
    /// An item counts as a container when its record's word at offset 10 names a template below
    /// 9999 whose byte 15 has bit 0x8 set. Combatants and indices of 9999 or more never count.
    /// </summary>
    private bool IsContainer(int handle)
    {
        var (kind, index) = Entry(handle);
        if (kind != ObjectKind.Item || (ushort)index >= 9999)
            return false;
        ushort item = (ushort)CombatRecords.Word(_world.CombatRecords.Item(index), 10);
        return item < 9999 &&
            (_world.CombatRecords.Template(item)[15] & 0x8) != 0;
    }

    /// <summary>
    /// Returns WindowResult.Closed only for the Close event, which skips the flush. Every other
    /// message flushes pending input and returns 0.
    /// </summary>
    public int Message(GuiMessage message)
    {
        switch (message.Event)
        {
            case GuiEvent.Close:
                _world.ActionWindow.Close();
                return WindowResult.Closed;
            // A Five event on the body control carries a press state in message[2], which Body
            // dispatches.
            case GuiEvent.Five when message.ControlId == BodyControl:
                Body(message);
                break;
            case GuiEvent.Control:
                Click(message.ControlId);
                break;
        }
        _services.Screen.Input.FlushInput();
        return 0;
    }

    /// <summary>
    /// The body's press states: the caption at 2, the hover at 4, and the presses at 32..256.
    /// </summary>
    private void Body(GuiMessage message)
    {
        // States 64 and 256 arm the group picture before acting. States 32 and 128 act only if an
        // earlier press armed it.
        switch (message[2])
        {
            case 2:
                Caption();
                break;
            case 4:
                Hover(message);
                break;
            case 32:
            case 128:
                Pressed();
                break;
            case 64:
            case 256:
                _world.SpellWindow.GroupPictureArmed = true;
                Pressed();
                break;
            default:
                break;
        }
    }

    /// <summary>Acts on a body press once the group is marked; without the group nothing happens.</summary>
    private void Pressed()
    {
        // Open clears this flag, so after opening, a 32 or 128 press does nothing until a 64 or
        // 256 press arms it.
        if (!_world.SpellWindow.GroupPictureArmed)
            return;
        // Closing resumes the scene before the display is refreshed.
        _world.ActionWindow.Close();
        _services.Screen.Gui.RefreshDisplay();
        Caption();
    }

    private void Caption()
    {
        if (Window is null)
            return;
        // Combatant targets get the creature text; every other kind gets the item text.
        if (Entry(_world.ActionWindow.Target).Kind == ObjectKind.Combatant)
        {
            Label(CreatureCaption, Data.Text(CreatureText));
            return;
        }
        Label(ItemCaption, Data.Text(ItemText));
    }

    /// <summary>Shows the caption of the button under the mouse.</summary>
    private void Hover(GuiMessage message)
    {
        var window = Window;
        if (window is null)
            return;
        window.Controls.GetRectangle(BodyControl, out var body);
        // Mouse coordinates from message[6] and message[7] are made window-relative; a point left
        // of or above the window wraps to a large unsigned value.
        ushort localX = (ushort)(message[6] - window.X);
        ushort localY = (ushort)(message[7] - window.Y);
        if (!GuiGeometry.InRectangle(body.Left, body.Top, body.Right, body.Bottom, localX, localY))
            return;
        var touched = Entry(_world.ActionWindow.Target);
        bool creature = touched.Kind == ObjectKind.Combatant;
        int left = creature ? 3 : 13;
        int top = creature ? 59 : 62;
        // Only the button row reacts; for an item that is y 62 to 76.
        if (localY < top || top + 15 <= localY)
            return;
        // Button i spans 15 pixels from left + 20 * i. For an item, button 1 covers x 33 to 47,
        // and the 5-pixel gaps between buttons change nothing.
        for (int i = 0; i < Buttons; i++)
        {
            int buttonLeft = left + i * 20;
            if (buttonLeft <= localX && buttonLeft + 15 > localX)
            {
                if (creature)
                {
                    _services.Screen.SetInputMode(CreatureMode);
                    Label(CreatureCaption, ButtonCaption(i));
                    _services.Screen.Gui.DrawButton(window.Controls, CreatureCaption, 0);
                }
                else
                {
                    _services.Screen.SetInputMode(ItemMode);
                    // The item's third button is captioned with the open text when the target is a
                    // container.
                    Label(ItemCaption, i == 2 && IsContainer(_world.ActionWindow.Target)
                        ? Data.Text(OpenText) : ButtonCaption(i));
                    _services.Screen.Gui.DrawButton(window.Controls, ItemCaption, 0);
                }
            }
        }
    }

    private void Click(int control)
    {
        switch (control)
        {
            // Both the item and creature variants of each button run the same action.
            case ItemTalk:
            case CreatureTalk:
                Talk();
                break;
            case ItemUseButton:
            case CreatureUse:
                Use();
                break;
            case ItemTake:
            case CreatureTake:
                Take();
                break;
            case ItemCaption:
                Toggle();
                break;
        }
    }

    /// <summary>
    /// The target is read before Close, because Close resets it to NoTarget.
    /// </summary>
    private void Talk()
    {
        int target = _world.ActionWindow.Target;
        _world.ActionWindow.Close();
        _services.CenterOn(target, 1);
        _services.Talk(Actor, target);
    }

    private void Use()
    {
        int target = _world.ActionWindow.Target;
        _world.ActionWindow.Close();
        _services.Screen.Gui.RefreshDisplay();
        // A container is opened after it has been used.
        UseActor(Actor, target);
        if (IsContainer(target))
            OpenContainer(target);
    }

    /// <summary>Takes the target: the item is then held by the cursor and the action window is closed.</summary>
    private void Take()
    {
        var world = _world;
        int target = world.ActionWindow.Target;
        world.ActionWindow.Close();
        _services.Screen.Gui.RefreshDisplay();
        // Handles of 9999 or more, such as NoTarget, skip the take but still reach the held-item
        // check below.
        if ((ushort)target < 9999)
        {
            // With an item already held, the target record's little-endian words at bytes 9 and 11
            // go to Dispatch as its two coordinates; otherwise the target is picked up.
            if (world.ItemTrade.HasHeldItem)
            {
                ReadOnlySpan<byte> record = world.Actors.RecordBytes(target);
                Dispatch(BinaryPrimitives.ReadUInt16LittleEndian(record.Slice(9)),
                    BinaryPrimitives.ReadUInt16LittleEndian(record.Slice(11)), target);
            }
            else
            {
                PickUp(target);
            }
        }

        // Once the cursor holds an item, pick-up mode and the held item's icon are selected, and
        // PutDownHeld receives the actor and the held owner.
        if (!world.ItemTrade.HasHeldItem)
            return;
        world.Engine.Input.Set(PickUpMode);
        _services.Screen.SelectCursor(world.Containers.HeldIcon(), 0);
        world.ItemUse.Services.PutDownHeld(Actor, State.HeldOwner);
    }

    private void Toggle()
    {
        // Flips between 0 and 1; any nonzero value becomes 0.
        _world.ItemUse.DetailsToggle = (short)(_world.ItemUse.DetailsToggle == 0 ? 1 : 0);
        var window = Window;
        if (window is null)
            return;
        // The window is shown, its panel redrawn, and then the display is presented.
        _services.Screen.Gui.ShowWindow(window);
        DrawContent();
        _services.Screen.Display.Present();
    }

    /// <summary>Repaints the popup's panel.</summary>
    public void Redraw()
    {
        if (Window is not null) DrawContent();
    }

    private void DrawContent()
    {
        var world = _world;
        // Callers reach this only while Window is not null, which requires this canvas to be set.
        IWindowCanvas window = world.ActionWindow.Window!;
        var (kind, index) = Entry(world.ActionWindow.Target);
        if (kind == ObjectKind.Combatant)
        {
            _services.DrawCreatureLook(window, world.ActionWindow.Target);
            return;
        }
        // A nonzero DetailsToggle shows the item panel; zero shows the usable-by list below.
        if (world.ItemUse.DetailsToggle != 0)
        {
            _services.DrawItemPanel(window, index);
            return;
        }
        // A usable-by line, then the name of each party member whose classes the item fits.
        int y = ListTop;
        window.DrawText(Data.Text(UseableText), ListLeft, y, ListForeground, ListBackground);
        y += ListStep;
        ushort item = (ushort)CombatRecords.Word(world.CombatRecords.Item(index), 10);
        int shown = 0;
        // Checks party members 0 to 3; the template's class word is read again on every pass.
        for (int member = 0; member < 4; member++)
        {
            int classes = item < 9999 ? CombatRecords.Word(world.CombatRecords.Template(item), ClassMask) : 0;
            // A member is listed when the template's class word at offset 16 shares any bit with
            // the member's word at offset 18. An item index with no template gives 0, so nobody is
            // listed.
            if ((classes & CombatRecords.Word(world.CombatRecords.Character(member), MemberMask)) == 0)
                continue;
            shown++;
            // The name is the C string in the 18 bytes starting at offset 40 of the member's
            // combatant record.
            window.DrawText(GameText.CString(world.CombatRecords.Combatant(member).Slice(40, MemberMask)), ListLeft, y, ListForeground, ListBackground);
            y += ListStep;
        }
        // The no-class text takes the row after the heading when no member matched.
        if (shown == 0)
            window.DrawText(Data.Text(NoClassText), ListLeft, y, ListForeground, ListBackground);
    }

    /// <summary>Acts on a handle: takes, talks, uses or opens it directly, or opens the popup for it.</summary>
    public void Open(int handle, int x, int y)
    {
        var world = _world;
        // Each Open starts the popup in the details view.
        world.ItemUse.DetailsToggle = 1;
        int flags = _services.ObjectFlags(handle);
        int menu = world.ObjectMenu.For(handle);
        // If any bit other than 128 is set, or the object has script flags, bit 128 is dropped. A
        // menu of exactly 128 with no flags becomes 8. For example, 0x91 becomes 0x11, and 0x80
        // with flags 0 becomes 8.
        if ((menu & ReducedFlags) != 0 || flags != 0)
        {
            menu &= ReducedFlags;
        }
        else if ((menu & DoorFlag) != 0)
        {
            menu = 0x8;
        }

        // Only script bits 1, 4, 8 and 16 are kept, Look runs, and then bit 8 is cleared, so the
        // tests below see only bits 1, 4 and 16.
        flags &= ScriptFlags;
        _services.Look(Actor, handle);
        flags &= ~0x8;
        // An object with no menu and no flags gets nothing beyond the look.
        if (menu == 0 && flags == 0)
            return;
        // Only handles below 320 that are currently visible go further, and only if they are items
        // or combatants.
        if ((uint)handle >= 320 || world.Actors.VisibleIndex(handle) == -1)
            return;
        var (kind, index) = Entry(handle);
        if (kind != ObjectKind.Item && kind != ObjectKind.Combatant)
            return;

        // Take-only menus and money items are taken at once, but only when no script flags remain.
        if (Takes(menu, kind, index) && flags == 0)
        {
            TakeNow(handle);
            return;
        }
        // For example, menu 4 with no flags talks directly unless the object is money, while menu
        // 4 with flag 1 gives 5 and opens the popup.
        int capabilities = menu | flags;
        if (capabilities == TalkFlag)
        {
            _services.CenterOn(handle, 1);
            _services.Talk(Actor, handle);
            return;
        }
        // Use acts at once only for a menu of exactly 0x10 with no flags, whereas the open
        // shortcut compares the combined bits with 0x40.
        if (menu == UseFlag && flags == 0)
        {
            UseActor(Actor, handle);
            return;
        }
        if (capabilities == OpenFlag)
        {
            OpenContainer(handle);
            return;
        }
        menu |= flags;
        _services.Screen.SetInputMode(OpeningMode);
        // The scene stays suspended until ActionWindow.Close resumes it.
        world.SuspendScene();
        // An already open popup is left as it is. For an object index of 9999 or more, only the
        // target is recorded and no window is made.
        if (world.ActionWindow.Window is null)
        {
            if ((ushort)index >= 9999)
            {
                world.ActionWindow.Target = handle;
            }
            else if (!MakeWindow(handle, index, kind, menu, flags, x, y))
            {
                return;
            }
        }
        _services.Screen.Display.Present();
        _services.Screen.SelectCursor(DefaultCursor, 1);
        // Cleared so that a body press must arm the group picture again before it acts.
        world.SpellWindow.GroupPictureArmed = false;
    }

    /// <summary>Whether the object is taken at once: a take-only menu, or money.</summary>
    private bool Takes(int menu, ObjectKind kind, int index)
    {
        // A menu of exactly TakeFlag is taken whatever the object is.
        if (menu == TakeFlag)
            return true;
        if (kind != ObjectKind.Item || (ushort)index >= 9999)
            return false;
        // For example, a description word of -1386 has magnitude 1386 and counts as money.
        short description = CombatRecords.Word(_world.CombatRecords.Item(index), 0);
        short magnitude = (short)(description < 0 ? -description : description);
        return (magnitude >= 1384 && magnitude <= 1389) || magnitude == 1399;
    }

    private void TakeNow(int handle)
    {
        var world = _world;
        if ((ushort)handle < 9999)
        {
            // With an item already held, the target record's word at byte 5 is passed to Dispatch
            // as both coordinates; otherwise the target is picked up.
            if (State.HeldNode != NoNode)
            {
                ushort cell = BinaryPrimitives.ReadUInt16LittleEndian(
                    world.Actors.RecordBytes(handle).Slice(5));
                Dispatch(cell, cell, handle);
            }
            else
            {
                PickUp(handle);
            }
        }
        // Pick-up mode is set only when the take left an item on the cursor.
        if (world.ItemTrade.HasHeldItem)
            world.Engine.Input.Set(PickUpMode);
    }

    /// <summary>Opens and fills the popup: the buttons the menu lacks are switched off, and the body draws the object's picture.</summary>
    private bool MakeWindow(int handle, int index, ObjectKind kind, int menu, int capabilities, int x, int y)
    {
        var world = _world;
        if ((capabilities & 0x8) != 0)
        {
            x = 208;
            y = 56;
        }
        _services.Screen.SetInputMode(kind == ObjectKind.Item ? ItemMode : CreatureMode);
        // Message becomes the window's handler. A failed open returns false before any state is
        // touched.
        var open = _services.Screen.OpenWindow(
            kind == ObjectKind.Item ? ItemTemplate : CreatureTemplate, x, y, Message);
        if (open is null)
            return false;
        GuiWindow = open;
        // The canvas stored here gates every later label and state change made through Window.
        world.ActionWindow.Window = _services.Screen.Canvas(open);
        // Free calls this flush after the window closes.
        world.ActionWindow.FlushInput = _services.Screen.Input.FlushInput;
        if (kind == ObjectKind.Item)
        {
            // A button whose menu bit is clear gets state 1. For example, menu 0x14 puts take in
            // state 1 and leaves talk and use at 0.
            SetState(ItemTake, (menu & TakeFlag) == 0 ? 1 : 0);
            SetState(ItemTalk, (menu & TalkFlag) == 0 ? 1 : 0);
            SetState(ItemUseButton, (menu & UseFlag) == 0 ? 1 : 0);
            // The item picture is registered to draw before the window's controls.
            open.SetBeforeControlsCallback(_services.DrawItemPicture);
        }
        else
        {
            SetState(CreatureTake, (menu & TakeFlag) == 0 ? 1 : 0);
            SetState(CreatureTalk, (menu & TalkFlag) == 0 ? 1 : 0);
            SetState(CreatureUse, (menu & UseFlag) == 0 ? 1 : 0);
            open.SetBeforeControlsCallback(_services.DrawCreaturePicture);
        }
        // CanDescribe is false for every creature, so this also runs for creature windows.
        if (!CanDescribe(kind, index))
        {
            SetState(ItemCaption, 1);
        }
        open.Controls.SetUserData(BodyControl, Handle);
        // The window is shown before its panel is drawn onto the stored canvas.
        _services.Screen.Gui.ShowWindow(open);
        var window = world.ActionWindow.Window;
        if (kind == ObjectKind.Item)
            _services.DrawItemPanel(window, index);
        else
            _services.DrawCreatureLook(window, handle);
        // The target is recorded last, after the panel has been drawn.
        world.ActionWindow.Target = handle;
        return true;
    }

    /// <summary>Whether an item's template allows its description.</summary>
    private bool CanDescribe(ObjectKind kind, int index)
    {
        if (kind != ObjectKind.Item)
            return false;
        ushort item = (ushort)CombatRecords.Word(_world.CombatRecords.Item(index), 10);
        if (item >= 9999)
            return false;
        // Description is allowed only when template byte 8 has neither bit 0x10 nor bit 0x20 set.
        byte flags = _world.CombatRecords.Template(item)[8];
        return (flags & 0x10) == 0 && (flags & 0x20) == 0;
    }
}

/// <summary>The popup's open window and the object it belongs to.</summary>
public sealed class ActionWindow
{
    /// <summary>
    /// Marks the absence of a target; Free resets Target to it.
    /// </summary>
    public const int NoTarget = 9999;

    public ActionWindow(GameWorld world) => World = world ?? throw new ArgumentNullException(nameof(world));

    public GameWorld World { get; }

    /// <summary>The surface being presented, or null when none.</summary>
    public IWindowCanvas? Window { get; set; }

    /// <summary>The object the open window belongs to.</summary>
    public int Target { get; set; } = NoTarget;

    /// <summary>What closing does with the window.</summary>
    public Action<IWindowCanvas>? Closed { get; set; }

    /// <summary>
    /// Closes the window without resuming the scene.
    /// </summary>
    public void Free()
    {
        // Closed receives the canvas before it is dropped. Target is reset and input flushed even
        // when no window was open.
        if (Window is not null)
        {
            Closed?.Invoke(Window);
            Window = null;
        }
        Target = NoTarget;
        FlushInput?.Invoke();
    }

    /// <summary>The body input's flush, which a closing window makes.</summary>
    public Action? FlushInput { get; set; }

    /// <summary>Closes the window and resumes the scene.</summary>
    public void Close()
    {
        // Free runs first, so the scene resumes only after the window and target are cleared.
        Free();
        World.ResumeScene();
    }
}

/// <summary>
/// The attack lines of the creature look: each weapon's lines, then the unarmed attacks' damage.
/// </summary>
public sealed class AttackLines(GameWorld world)
{
    public GameWorld World { get; } = world ?? throw new ArgumentNullException(nameof(world));
    private CombatRecords Records => World.CombatRecords;
    private PartsData Data => World.InterfaceData
        ?? throw new InvalidOperationException("The interface data is not loaded (LoadExecutableTables).");

    private const int RowHeight = 7;
    private const int Attacks = 3;

    /// <summary>
    /// Draws the attack lines, returning how many rows were drawn.
    /// </summary>
    public int Draw(IWindowCanvas window, int actor, int x, int y, int foreground, int background)
    {
        // The window must not be null; nothing is drawn otherwise.
        ArgumentNullException.ThrowIfNull(window);
        int rows = 0;
        // Stays true unless the second attack slot drew rows, in which case the first unarmed hand
        // is skipped.
        bool clean = true;
        var attacks = new AttackList();
        attacks.Collect(World, actor);
        var items = new ItemRows(World);
        int lastWeapon = -1;
        // For each of the three slots, WeaponLines.Next finds the weapon after lastWeapon. A
        // result of -1 skips the slot, and every drawn row moves y down 7 pixels.
        for (int attack = 0; attack < Attacks; attack++)
        {
            lastWeapon = WeaponLines.Next(attacks, Records, attack, lastWeapon);
            if (lastWeapon == -1)
                continue;
            int drawn = items.Draw(window, attacks.Index(lastWeapon), x, y, foreground, background, actor);
            y += drawn * RowHeight;
            rows += drawn;
            if (attack == 1 && drawn != 0)
                clean = false;
        }
        // The unarmed attacks: each hand's damage.
        if ((ushort)actor >= 4)
            return rows;
        // Reached only for actors 0 to 3; a negative actor wraps high and returns with the weapon
        // rows alone.
        for (int hand = 0; hand < Attacks; hand++)
        {
            if (hand == 0 && !clean)
                continue;
            // A hand is listed when byte 43 + hand of the character record is nonzero. Its damage
            // adds the strength bonus to the dice bonus, so a bonus of 1 with strength 2 is
            // formatted with 3, then drawn between angle brackets.
            if (Records.CharacterOf(actor)[43 + hand] != 0)
            {
                var (count, sides, average, bonus) = World.Rules.WeaponDice(actor, hand);
                string damage = DiceText.Format(Data, count, sides, average,
                    (short)(bonus + CombatStats.StrengthDamage(World.Objects, actor)));
                window.DrawText("<" + damage + ">", x, y, foreground, background);
                y += RowHeight;
                rows++;
            }
        }
        return rows;
    }
}

/// <summary>The cast menu's group list: the groups in which the selected actor has powers.</summary>
public sealed class CastGroups(GameWorld world)
{
    public GameWorld World { get; } = world ?? throw new ArgumentNullException(nameof(world));

    public const int GroupCount = 3;
    public const byte NoGroup = 255;
    private const byte AllKinds = 7;

    /// <summary>
    /// The next group after the given one in which the selected actor has any powers: 255 for none.
    /// </summary>
    public byte NextWithPowers(sbyte after)
    {
        // For example, after = -1 searches groups 0, 1 and 2, while after = 2 starts at 3 and
        // returns 255 at once.
        byte best = NoGroup;
        sbyte group = (sbyte)(after + 1);
        short actor = World.Inventory.State.SelectedActor;
        for (; group < GroupCount; group++)
        {
            // A nonzero result from ListPowers over all kinds (7) counts as having powers.
            if (World.SpellScreens.ListPowers(actor, (byte)group, AllKinds, null) != 0)
            {
                best = (byte)group;
                break;
            }
        }
        // The loop reaches GroupCount only when no group had powers.
        if (group >= GroupCount)
            best = NoGroup;
        return best;
    }
}

/// <summary>The inventory grid's cell frames.</summary>
public sealed class CellFrames(GameWorld world)
{
    public GameWorld World { get; } = world ?? throw new ArgumentNullException(nameof(world));

    private const int FirstCell = 4;
    private const int EndCell = 30;
    /// <summary>
    /// Container cells start at 36 for the pack and 42 for the pouch, six cells each.
    /// </summary>
    private const int FirstPackCell = EndCell + 6;
    private const int FirstPouchCell = EndCell + 12;
    private const int RegionCells = 6;

    private CharacterInventory Inventory => World.Inventory;
    private InventoryState State => Inventory.State;
    /// <summary>
    /// The pack wins when both are open, so cells 36 to 41 are used.
    /// </summary>
    private int ContainerCell(int i) => i + (State.PackOpen ? FirstPackCell : FirstPouchCell);

    /// <summary>Marks every open cell by whether the held item fits into it.</summary>
    public void MarkLegalCells()
    {
        // The held item is the first Item entry in the held owner's gathered contents; its
        // position is stored as HeldNode.
        var content = World.Contents.Gather(State.HeldOwner, State.HeldGraph);
        int node = 0;
        while (node < content.Count && content[node].Kind != ObjectKind.Item)
            node++;
        State.HeldNode = (short)node;
        // The selected actor's inventory is rebuilt before any cell is tested.
        Inventory.Rebuild(State.SelectedActor);
        // A position of 80 or more gives item 0.
        int item = node < 80 ? content[node].Index : 0;
        // Grid cells 4 to 29 are marked first, then the six container cells if a pack or pouch is
        // open.
        for (int cell = 4; cell < 30; cell++)
        {
            Mark(item, cell);
        }
        if (State.PackOpen || State.PouchOpen)
        {
            for (int i = 0; i < RegionCells; i++)
                Mark(item, ContainerCell(i));
        }
    }

    private void Mark(int item, int cell)
    {
        // A nonzero Validate result means the item fits and gets the selected frame; otherwise the
        // cell gets the secondary frame.
        if (Inventory.Validate(item, cell, 0) != 0)
        {
            Inventory.DrawSelectedFrame(cell);
        }
        else
        {
            Inventory.DrawSecondaryFrame(cell);
        }
    }

    /// <summary>Puts every cell's frame back to the plain one.</summary>
    public void ResetFrames()
    {
        // Covers the same cells MarkLegalCells marks, so every frame it changed is restored.
        for (int cell = 4; cell < 30; cell++)
        {
            Inventory.DrawSecondaryFrame(cell);
        }
        if (State.PackOpen || State.PouchOpen)
        {
            for (int i = 0; i < RegionCells; i++)
                Inventory.DrawSecondaryFrame(ContainerCell(i));
        }
    }
}

/// <summary>The inventory cells' rectangles, read from their controls.</summary>
public static class CellRectangles
{
    public const int FirstCell = 4;

    public static bool TryGet(GuiControls window, int cell, out GuiRectangle rectangle)
    {
        ArgumentNullException.ThrowIfNull(window);
        rectangle = default;
        // Cells below 4, including negative short values, leave the rectangle at default and
        // return false.
        if ((short)cell < FirstCell)
            return false;
        window.GetRectangle(InventoryCells.ControlOfCell(cell), out rectangle);
        return true;
    }

    public const int LeftCell = 6;
    public const int TopCell = 5;

    /// <summary>The cells' top-left corner.</summary>
    public static (int X, int Y) PanelCorner(GuiControls window)
    {
        // The left edge comes from cell 6 and the top edge from cell 5.
        TryGet(window, LeftCell, out var rectangle);
        TryGet(window, TopCell, out var topRectangle);
        return (rectangle.Left, topRectangle.Top);
    }
}

/// <summary>The class line colours by class number.</summary>
public static class ClassColours
{
    public static int Of(int classId, int textColor)
    {
        int colour;
        // Ids 1 to 8 map onto four colours twice, and ids 13 to 16 repeat them. For example, 6 and
        // 14 both give 64, while ids 9 to 12 keep the text colour.
        switch ((short)classId)
        {
            case 1 or 5 or 13:
                colour = 39;
                    break;
            case 2 or 6 or 14:
                colour = 64;
                    break;
            case 3 or 7 or 15:
                colour = 77;
                    break;
            case 4 or 8 or 16:
                colour = 56;
                    break;
            default:
                colour = textColor;
                    break;
        }
        
        return colour;
    }
}

/// <summary>
/// The character panel's class line, with one format per number of classes; the class names are coloured when colouring is on.
/// </summary>
public sealed class ClassLine(PartsData data)
{
    public const int FirstClassByte = 33;
    private const int OneClass = 7402;
    private const int TwoClasses = 7545;
    private const int ThreeClasses = 7522;

    private readonly PartsData _data = data ?? throw new ArgumentNullException(nameof(data));

    /// <summary>Draws the line into a window.</summary>
    public void Draw(IWindowCanvas window, ReadOnlySpan<byte> character,
        int x, int y, IReadOnlyList<string> classNames, bool coloured)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(classNames);
        // Up to three class ids sit at bytes 33, 34 and 35. The first zero ends the list and
        // chooses the one-, two- or three-class format.
        sbyte classes = (sbyte)character[FirstClassByte];
        if (classes == 0)
            return;      // a member without classes has no line
        int main = window.TextColor;
        // Uses the class colour only when colouring is on; otherwise every name takes the window's
        // text colour.
        int Colour(int id) => coloured ? ClassColours.Of(id, main) : main;
        int firstColour = Colour(classes);
        sbyte other = (sbyte)character[FirstClassByte + 1];
        if (other == 0)
        {
            // Names are looked up at id minus one, so id 1 reads classNames[0].
            window.FormatText(x, y, _data.Text(OneClass), 0, 255, 254,
                firstColour, 20, window.ShadeColor, classNames[classes - 1]);
            return;
        }
        int secondColour = Colour(other);
        sbyte third = (sbyte)character[FirstClassByte + 2];
        if (third == 0)
        {
            window.FormatText(x, y, _data.Text(TwoClasses), 0, 255, 254,
                firstColour, 20, window.ShadeColor, classNames[classes - 1],
                254, main, 254, secondColour, classNames[other - 1]);
            return;
        }
        window.FormatText(x, y, _data.Text(ThreeClasses), 0, 255, 254,
            firstColour, 20, window.ShadeColor, classNames[classes - 1],
            254, main, 254, secondColour, classNames[other - 1],
            254, main, 254, Colour(third), classNames[third - 1]);
    }
}

/// <summary>The condition list's search.</summary>
public static class ConditionList
{
    /// <summary>The list's capacity.</summary>
    public const int MaxListed = 35;

    /// <summary>The nth condition of the list by rank: 0 when it is empty or the place is out of range.</summary>
    public static int Nth(EffectTable? table, EffectKindFlags flags, short member, short place, bool onlyClear)
    {
        ArgumentNullException.ThrowIfNull(flags);
        // Room for 148 ids, although at most 35 are ranked.
        Span<byte> list = stackalloc byte[148];
        int count = 0;
        if (table is not null)
        {
            // Kinds are collected with 0 first; unless onlyClear is set, a second collection with
            // 1 is appended after them.
            ActorConditions bits = ActorConditions.Of(table, member);
            count = EffectListOperations.CollectKinds(table, flags, member,
                0, bits.Bytes, list);
            if (!onlyClear)
            {
                count += EffectListOperations.CollectKinds(table, flags, member,
                    1, bits.Bytes, list[count..]);
            }
        }
        // Counts above 35 are cut to 35 before the place is checked.
        count = count > MaxListed ? MaxListed : count;
        if (count == 0 || place >= count || place < 0)
            return 0;
        // A bubble sort by descending rank that leaves equal ranks in their order; for example,
        // ranks 5, 9, 2 become 9, 5, 2.
        bool swapped = true;
        while (swapped)
        {
            swapped = false;
            for (int i = 1; i < count; i++)
            {
                if (ConditionRank.Of(list[i]) > ConditionRank.Of(list[i - 1]))
                {
                    swapped = true;
                    (list[i - 1], list[i]) = (list[i], list[i - 1]);
                }
            }
        }
        return list[place];
    }

    /// <summary>
    /// The highest-ranked condition from the first collection alone.
    /// </summary>
    public static int First(EffectTable? table, EffectKindFlags flags, short member) =>
        Nth(table, flags, member, 0, true);
}

/// <summary>
/// The listable conditions' rank: the greatest is listed first.
/// </summary>
public static class ConditionRank
{
    public const int Count = 69;
    /// <summary>
    /// Each id from 0 to 68 appears once, and an id's rank is its distance from the end of the
    /// table.
    /// </summary>
    private static readonly byte[] Cases =
    {
        35, 8, 12, 1, 3, 34, 33, 51, 10, 50, 47, 17, 13, 19, 11, 31, 45, 68,
        23, 22, 48, 4, 26, 27, 28, 29, 58, 5, 6, 67, 63, 64, 65, 61, 62, 49,
        53, 60, 59, 56, 57, 2, 46, 7, 9, 16, 18, 20, 21, 55, 24, 25, 30, 32,
        36, 37, 38, 39, 40, 41, 42, 43, 44, 52, 54, 66, 14, 15, 0,
    };
    private static readonly int[] Ranks = BuildRanks();

    /// <summary>
    /// Ids outside 0 to 68 get rank 0, the same as the table's last entry.
    /// </summary>
    public static int Of(int conditionId) => (uint)conditionId < Count ? Ranks[conditionId] : 0;

    private static int[] BuildRanks()
    {
        var ranks = new int[Count];
        // For example, the first entry, 35, gets rank 68, and the last, 0, gets rank 0.
        for (int i = 0; i < Cases.Length; i++)
            ranks[Cases[i]] = Cases.Length - 1 - i;
        return ranks;
    }
}
