namespace DarkSun.Core.Frontend;

/// <summary>The ten-slot color table read by widget drawing. All slots start
/// at zero until <see cref="SetStartUp"/> fills them.</summary>
public sealed class GuiColors
{
    /// <summary>The number of color slots.</summary>
    public const int Count = 10;

    private readonly short[] _colors = new short[10];

    /// <summary>The color in the given slot.</summary>
    public short this[int slot] => _colors[slot];

    /// <summary>Loads the start-up colors: slot 0 gets 18, slot 1 20, slot 2
    /// 24, slot 3 29, slot 4 52, slot 5 254, slot 6 27, slot 7 0 and slot 8
    /// 52. Slot 9 is left unchanged.</summary>
    public void SetStartUp()
    {
        // The slots are distinct, so listing order does not change the result. Slot 9 keeps its
        // value.
        foreach (var (slot, color) in new (int Slot, short Color)[]
        {
            (0, 18),
            (8, 52),
            (7, 0),
            (1, 20),
            (2, 24),
            (3, 29),
            (6, 27),
            (5, 254),
            (4, 52),
        })
        {
            Set(slot, color);
        }
    }

    /// <summary>Sets one slot; out-of-range slots are ignored.</summary>
    public int Set(int slot, short color)
    {
        // The uint cast turns negative slots into large values, so -1 is ignored just like 10.
        if (unchecked((uint)slot) < Count)
        {
            _colors[slot] = color;
        }

        // Always 0, even for an ignored slot.
        return 0;
    }
}
