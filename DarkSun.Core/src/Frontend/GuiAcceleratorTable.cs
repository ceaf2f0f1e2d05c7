namespace DarkSun.Core.Frontend;

/// <summary>
/// One mapped accelerator: a key and the command it produces.
/// </summary>
public readonly record struct GuiAccelerator(ushort Key, short Command);

/// <summary>
/// A window's accelerator table, expanded to entries.
/// Routed at dispatch (<c>GuiShortcuts.FindAccelerator</c>).
/// </summary>
public sealed record GuiAcceleratorTable(
    IReadOnlyList<GuiAccelerator> Entries);
