using System;

namespace DarkSun.Core.Objects;

/// <summary>Item-slot repair and free-slot selection.</summary>
/// <remarks><see cref="FreeSlot"/> never assigns a slot below 14.</remarks>
public sealed class ItemSlots
{
    private RecordPools pools;
    private ObjectGraphs graphs;
    /// <summary>0xFF, the unassigned marker.</summary>
    private const int NoSlot = 255;
    /// <summary>0xFFFF, returned when the graph does not start with a combatant.</summary>
    private const int NoSlotWord = 65535;
    /// <summary>The first slot a free-slot scan considers.</summary>
    private const int FirstChosenSlot = 14;
    /// <summary>The number of item slots.</summary>
    private const int SlotCount = 26;
    /// <summary>The wanted value that asks for any free slot.</summary>
    private const int WantedAny = -2;
    /// <summary>The property that marks a carried node.</summary>
    private const short CarriedProperty = 79;
    /// <summary>The item node kind.</summary>
    private const int Item = 1;
    /// <summary>The combatant node kind.</summary>
    private const int Combatant = 2;

    public ItemSlots(RecordPools pools, ObjectGraphs graphs)
    {
        this.pools = pools;
        this.graphs = graphs;
    }

    /// <summary>Assigns a free slot to every unassigned item under <paramref name="handle"/> whose
    /// ancestor walk ends at the most recent combatant.</summary>
    public void Repair(int handle)
    {
        byte[] graph = new byte[800];
        int numberOfEntries = graphs.Collect(handle, graph);
        // Stays -1 until a combatant entry is seen, so items listed before any combatant are
        // skipped.
        int owner = -1;
        for (int entry = 0; entry < numberOfEntries; entry++)
        {
            RdffHeader node = Node(graph, entry);
            if (node.Kind == Item && pools.ItemSlot(node.Index) == NoSlot && owner >= 0)
            {
                int ancestor = entry;
                bool carried = false;
                // Ends at the parent of the first carried node on the path, or at an index of zero
                // or below when none is met. The item qualifies only when this equals the latest
                // combatant.
                do
                {
                    carried |= Node(graph, ancestor).Property == CarriedProperty;
                    ancestor = Node(graph, ancestor).Parent;
                } while (ancestor > 0 && !carried);
                if (ancestor == owner)
                {
                    // When entry 0 is not a combatant this yields 65535, which the byte cast below
                    // turns into 255, the unassigned marker.
                    int? free = FreeSlot(graph, WantedAny);
                    if (free is { } slot)
                    {
                        pools.SetItemSlot(node.Index, (byte)slot);
                    }
                }
            }
            else if (node.Kind == Combatant)
            {
                owner = entry;
            }
        }
    }

    /// <summary>Returns the requested slot when it is free, the first free slot from
    /// <see cref="FirstChosenSlot"/> up when <paramref name="wanted"/> is <see cref="WantedAny"/>,
    /// or <see langword="null"/>. A graph that does not start with a combatant yields
    /// <see cref="NoSlotWord"/> for a negative wanted value and <see langword="null"/> otherwise.</summary>
    public int? FreeSlot(Span<byte> graph, int wanted)
    {
        if (Node(graph, 0).Kind != Combatant)
        {
            // WantedAny is -2, so it also takes this 65535 branch.
            return wanted <= -1 ? NoSlotWord : null;
        }
        int[] held = new int[SlotCount];
        bool taken = false;
        // On the first entry the Parent field serves as the entry count; entries 1 through count -
        // 1 are scanned.
        sbyte count = Node(graph, 0).Parent;
        for (int entry = 1; entry < count; entry++)
        {
            if (Node(graph, entry).Kind == Item)
            {
                // Read signed, so 0xFF, the unassigned marker, becomes -1 and is not counted in
                // held.
                sbyte slot = (sbyte)pools.ItemSlot(Node(graph, entry).Index);
                taken |= slot == wanted;
                if (slot is > -1 and < SlotCount)
                {
                    held[slot]++;
                }
            }
        }
        if (taken)
        {
            return null;
        }
        // A specific wanted slot is returned as soon as no item holds it; held is not consulted.
        if (wanted != -2)
        {
            return wanted;
        }
        for (int slot = FirstChosenSlot; slot < SlotCount; slot++)
        {
            if (held[slot] == 0)
            {
                return slot;
            }
        }
        return null;
    }

    private static RdffHeader Node(Span<byte> graph, int entry) => ObjectGraphs.Node(graph, entry);
}
