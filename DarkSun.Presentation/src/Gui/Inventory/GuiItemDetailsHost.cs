using System.Text;
using DarkSun.Core.Frontend;
using DarkSun.Core.World;
using DarkSun.Core.World.Combat;
using DarkSun.Core.World.Inventory;

namespace DarkSun.Presentation.Gui.Inventory;

/// <summary>
/// The item-description popup model's Gui host: the item bitmap by combat-record resource number, cached
/// back into the record; the icon bitmap; the description text; the input-mode setter; and the popup
/// window opening over the details callback handle.
/// </summary>
public sealed class GuiItemDetailsHost(GuiInventoryKit kit, GameWorld world) : IItemDetailsHost
{
    private readonly GuiInventoryKit _kit = kit ?? throw new ArgumentNullException(nameof(kit));
    private readonly GameWorld _world = world ?? throw new ArgumentNullException(nameof(world));

    /// <summary>The details window's callback handle.</summary>
    public const uint DetailsHandle = 0x8B2B0;

    private const int WordAt = 12;   // a combat record's bitmap word
    private const string TextTag = "SPIN";

    /// <summary>The item description window template.</summary>
    private const int DescriptionWindow = 15503;

    /// <summary>Registers the handle over the item-use details callback.</summary>
    internal void RegisterHandle() =>
        _kit.Handles.Register(DetailsHandle, message => _world.ItemUse.DetailsCallback(Words(message)));

    public IPieceBitmap? ItemPicture(int item)
    {
        Span<byte> record = _world.CombatRecords.Item(item);
        // The object resource is stored negated in word 0.
        short resource = (short)-CombatRecords.Word(record, 0);
        // A nonzero word 12 is taken as a bitmap already resolved; if that bitmap no longer loads,
        // the lookup starts over from the definition.
        if (CombatRecords.Word(record, WordAt) != 0                     // already resolved: the cached bitmap
            && _kit.Resources.ReadBitmap((ushort)CombatRecords.Word(record, WordAt), false) is { } cached) return cached;

        byte[]? definition = _world.Containers.Resources?.Read(ResourceKind.Definition, resource);
        // Fewer than 14 bytes cannot hold the word at bytes 12 and 13.
        if (definition is null || definition.Length < 14) return null;
        // Bytes 0x34 then 0x12 give 0x1234.
        int resolved = definition[WordAt] | (definition[13] << 8);      // one little-endian word
        GuiPieceBitmap? bitmap = _kit.Resources.ReadBitmap(resolved, false);
        // Stored whether or not the bitmap loaded, so the next call tries this number first.
        CombatRecords.SetWord(record, WordAt, (short)resolved);         // back into the record
        return bitmap;
    }

    public IPieceBitmap? Icon(int id) =>
        _kit.Stack.Resources.LoadGuiBitmap("ICON", (uint)id) is { } icon ? new GuiPieceBitmap(_kit, icon, icon.FrameCount) : null;

    public string? Description(int id)
    {
        byte[]? chunk = _kit.Stack.Resources.Chunk(TextTag, id);
        if (chunk is null) return null;
        // The text stops at the first zero byte, or at the chunk's end when there is none; Latin-1
        // maps each byte to one character.
        int end = Array.IndexOf(chunk, (byte)0);
        return Encoding.Latin1.GetString(chunk, 0, end < 0 ? chunk.Length : end);
    }

    public void SetMode(int mode) => _kit.Stack.SetInputMode(mode);

    public IWindowCanvas OpenDescriptionWindow(int x, int y)
    {
        // Unlike the details popup, a window that will not open throws here.
        GuiOpenWindow window = _kit.Stack.OpenWindow(DescriptionWindow, x, y,
                                                     message => _world.ItemUse.DetailsCallback(Words(message)))
            ?? throw new InvalidOperationException("The item description window could not be opened.");
        return _kit.Canvas(window);
    }

    public void SetControlCallback(IWindowCanvas window, int control, int mask)
    {
        ArgumentNullException.ThrowIfNull(window);
        GuiControls.SetControlData(window.Controls, control, DetailsHandle, mask);
    }

    /// <summary>
    /// Each message word is cut to its low 16 bits, read as signed.
    /// </summary>
    private static short[] Words(GuiMessage message) => [.. message.ToArray().Select(word => (short)word)];
}
