using DarkSun.Core.Frontend;
using DarkSun.Core.Text;

namespace DarkSun.Core.World.Inventory;

/// <summary>Fills an item's comment (routine 713) — the window badge and its text.</summary>
public sealed class ItemDescription
{
    private const int WindowX = 86;
    private const int WindowY = 56;
    private const int TextControl = 15400;
    private const int ArtControl = 15200;
    private const int ArtMask = 96;
    private const int Indent = 5;
    private const int BufferSize = 200;

    private const int DescriptionMode = 6;
    private const int DefaultMode = 4;

    // The text shown when there is no description.
    private const int Unknown = 13478;

    private const int FarCounterText = 1000;
    private const int LowIcons = 138;
    private const int MiddleIcons = 172;
    private const int HighIcons = 249;
    private const int TextIcons = 196;

    private readonly IItemDetailsHost _host;

    /// <summary>Describes items for <paramref name="world"/>.</summary>
    public ItemDescription(GameWorld world, IItemDetailsHost host)
    {
        World = world ?? throw new ArgumentNullException(nameof(world));
        _host = host ?? throw new ArgumentNullException(nameof(host));
    }

    /// <summary>The world.</summary>
    public GameWorld World { get; }

    /// <summary>The comment window opened for the last <see cref="Show"/>.</summary>
    public IWindowCanvas? Window { get; private set; }

    /// <summary>The icon and the effective comment index for a raw use-property value.</summary>
    /// <param name="counter">The property value.</param>
    public static (int Icon, int Counter) Pick(int counter)
    {
        // Counter 0 wraps to 65535 and falls through to icon 11103, still returning counter 0.
        ushort index = (ushort)(counter - 1);
        if (index < LowIcons)
        {
            // Counters 1 ... 138 give icons 21000 ... 21137.
            return (index + 21000, counter);
        }

        if (index < MiddleIcons)
        {
            // Counters 139 ... 172 give icons 3000 ... 3033.
            return (index + 3000 - LowIcons, counter);
        }

        // Counters of 249 and up give icons from 3100 upward; counter 249 gives 3100.
        if ((ushort)(index + 1) >= HighIcons)
        {
            return (index + 3100 - HighIcons + 1, counter);
        }

        // Counters 173 ... 196 give icon 11103.
        if (index < TextIcons || counter == 0)
        {
            return (11103, counter);
        }

        // Later counters index the comment texts rather than the icons.
        return (index + 3044 - TextIcons, FarCounterText);
    }

    /// <summary>Opens the comment window for <paramref name="counter"/> (routine 713).</summary>
    public void Show(int counter)
    {
        _host.SetMode(DescriptionMode);
        IWindowCanvas window = _host.OpenDescriptionWindow(WindowX, WindowY);
        Window = window;

        (int icon, int index) = Pick(counter);

        if (icon != 0)
        {
            IPieceBitmap? picture = _host.Icon(icon);
            picture?.Draw(window.Left + 9, window.Top + 8);
        }

        string? text = _host.Description(index);
        // A missing description shows the fallback text with no indent. A found one gets five
        // leading spaces.
        string shown = text is null ? World.InterfaceData!.Text(Unknown) : new string(' ', Indent) + Trim(text);

        window.SetTextBox(TextControl, shown);
        _host.SetControlCallback(window, ArtControl, ArtMask);
        window.Refresh();
        World.ItemUse.Presentation.SetPrompt(6001, flag: 1);
        // The window's mode goes back only after the text and the prompt are in place.
        window.SetMode(DefaultMode);
    }

    /// <summary>The comment, cut to fit the text buffer.</summary>
    private static string Trim(string text) =>
        text.Length > BufferSize - Indent - 1
            ? text[..(BufferSize - Indent - 1)]
            : text;
}
