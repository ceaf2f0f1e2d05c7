/*
 * Exposes the script name slots 0x20 through 0x2C as typed properties over an IScriptNames store,
 * either a private array or one supplied by the caller. Script access through Read and Write is
 * range-checked, and any other slot throws ScriptFatalException. Slots 0x29 (Time) and 0x2A
 * (Money) carry full 32-bit values; every other slot is narrowed to a signed 16-bit value on
 * write.
 */
namespace DarkSun.Core.World;

using DarkSun.Core.Scripting;
using System;

/// <summary>The engine's named cells over dseg:698A (imperial.asm:26843).</summary>
public sealed class WorldRegisters : IScriptNames
{
    private readonly IScriptNames _cells;

    public WorldRegisters()
    {
        // Only the default constructor sets Reference to 521; the shared-image constructor keeps
        // whatever the supplied cells already hold.
        _cells = new Cells();
        Reference = 521;
    }

    /// <summary>Over an existing <see cref="Cells"/> block, for the
    /// shared-image path.</summary>
    public WorldRegisters(IScriptNames cells) =>
        _cells = cells ?? throw new ArgumentNullException(nameof(cells));

    private const int First = 0x20, Last = 0x2C;

    public short Mode { get => (short)_cells.Read(0x20); set => _cells.Write(0x20, value); }
    /// <summary>
    /// Any nonzero Mode counts as combat, so writing Mode = 0 is what leaves it.
    /// </summary>
    public bool InCombat => Mode != 0;
    public short EventX { get => (short)_cells.Read(0x21); set => _cells.Write(0x21, value); }
    public short EventY { get => (short)_cells.Read(0x22); set => _cells.Write(0x22, value); }
    public short EventZ { get => (short)_cells.Read(0x23); set => _cells.Write(0x23, value); }
    public short RegionContext { get => (short)_cells.Read(0x24); set => _cells.Write(0x24, value); }
    public short SelectedActor { get => (short)_cells.Read(0x25); set => _cells.Write(0x25, value); }
    public short EventActor { get => (short)_cells.Read(0x26); set => _cells.Write(0x26, value); }
    public short Target { get => (short)_cells.Read(0x27); set => _cells.Write(0x27, value); }
    public short SecondTarget { get => (short)_cells.Read(0x28); set => _cells.Write(0x28, value); }

    /// <summary>dseg:698A, the 32-bit game clock (imperial.asm:26834).</summary>
    public int Time { get => _cells.Read(0x29); set => _cells.Write(0x29, value); }

    /// <summary>dseg:6990, the 32-bit party money (imperial.asm:26838).</summary>
    public int Money { get => _cells.Read(0x2A); set => _cells.Write(0x2A, value); }

    /// <summary>ds:6990 += amount (sub_50B96, 0x50B96).</summary>
    public void AddMoney(int amount) => Money += amount;
    public short Reference { get => (short)_cells.Read(0x2B); set => _cells.Write(0x2B, value); }
    public short Result { get => (short)_cells.Read(0x2C); set => _cells.Write(0x2C, value); }

    /// <summary>Script-slot read, checked against the dseg:6984 window.</summary>
    public int Read(int slot) => _cells.Read(Bound(slot));

    /// <summary>
    /// Narrowing example: writing 70000 to slot 0x2C stores (short)70000 = 4464, while the same
    /// value written to slot 0x29 stays 70000.
    /// </summary>
    public void Write(int slot, int value) => _cells.Write(Bound(slot), slot is 0x29 or 0x2A ? value : (short)value);

    /// <summary>
    /// Accepts 0x20 through 0x2C inclusive; anything else throws before the backing store is
    /// touched.
    /// </summary>
    private static int Bound(int slot) =>
        slot is >= First and <= Last ? slot : throw Unbound(slot);

    private static ScriptFatalException Unbound(int slot) => new($"Name slot 0x{slot:X2} has no engine cell.");

    /// <summary>The cells as their own engine held them.</summary>
    private sealed class Cells : IScriptNames
    {
        /// <summary>
        /// Thirteen entries indexed by slot minus First, so slot 0x20 maps to index 0 and slot 0x2C
        /// to index 12.
        /// </summary>
        private readonly int[] _values = new int[Last - First + 1];
        public int Read(int slot) => _values[slot - First];

        public void Write(int slot, int value) =>
            _values[slot - First] = slot is 0x29 or 0x2A ? value : (short)value;
    }
}
