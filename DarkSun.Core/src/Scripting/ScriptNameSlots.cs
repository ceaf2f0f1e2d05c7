using System.Collections.Generic;

namespace DarkSun.Core.Scripting;

/// <summary>
/// A name file's slots, in memory.
/// </summary>
public sealed class ScriptNameSlots : IScriptNames
{
    /// <summary>
    /// Unwritten slots read as zero. Any int key is accepted, not only 0x20..0x2E.
    /// </summary>
    private readonly Dictionary<int, int> _slots = new();

    /// <inheritdoc />
    public int Read(int slot) => _slots.GetValueOrDefault(slot);

    /// <inheritdoc />
    public void Write(int slot, int value) => _slots[slot] = value;
}
