using System.Buffers.Binary;
using DarkSun.Core.Characters;
using DarkSun.Core.World;
using DarkSun.Core.World.Combat;
using DarkSun.Core.World.Inventory;

namespace DarkSun.Core.Frontend;

/// <summary>
/// Releases one fighter from the active party (<c>REMOVE_PARTY.C</c>) - from the onscreen party entry of the character sheet or
/// from the selected roster file. The character is exported first, play moves to another member if the released one had it, the
/// figure is removed, and the record is finished: the party status becomes <see cref="GoneStatus"/>, the spell jewels are silenced
/// and the spell book is cleared so a dismissed character can never cast again.
/// <para>
/// <c>remove_from_party</c> (0x41ae3) counts its forget loop with <c>while (--else_record != 0)</c>, which tests <i>after</i>
/// decrementing, so one slot is never forgotten. The port does not reproduce that loop and forgets all 34: the one slot the
/// compiled loop preserved would keep a released character casting. COMPLIANCE 9.3.
/// </para>
/// </summary>
public sealed class PartyRemoval
{
    private readonly GameWorld _world;
    private readonly CharacterRoster _roster;
    private readonly IRosterScreen _screen;
    private readonly CharacterExport _export;

    public PartyRemoval(GameWorld world, CharacterRoster roster, IRosterScreen screen, CharacterExport export)
    {
        _world = world;
        _roster = roster;
        _screen = screen;
        _export = export;
    }

    /// <summary>
    /// The party status of a character no longer in the party (<c>DARKSUN.H</c> <c>OLD_PARTY_GONE</c>), written when the selected
    /// member is taken out of the party.
    /// </summary>
    private const byte GoneStatus = 8;

    /// <summary><c>NEM_POWERS</c> (<c>GLOBALS/NEWDS.H:11</c>), the powers each character carries.</summary>
    private const int Powers = 34;

    /// <summary>Sphere words cleared for each character (COMPLIANCE 6.2.1 CC-E).</summary>
    private const int SphereWords = 3;

    /// <summary>The party removal mode of <c>remove_party</c> (<c>GLOBALS/MOUTH.H</c> <c>_REMOVE</c>).</summary>
    private const int RemoveMode = 1;

    /// <summary>
    /// Releases the selected member (<c>remove_from_party</c>, <c>REMOVE_PARTY.C:36</c>). <paramref name="fromRoster"/> takes the
    /// name and the export slot from the selected roster entry; otherwise the slot is the selected actor.
    /// </summary>
    public void Remove(bool fromRoster)
    {
        int exportedIn;
        if (fromRoster)
        {
            // A selection outside 0..19 falls back to RosterEntry.Empty, so Entries is never
            // indexed out of range; the name field and export slot then come from that empty
            // entry.
            var entry = _roster.Selected >= 0 && _roster.Selected < 20 ? _roster.Entry(_roster.Selected) : RosterEntry.Empty;
            _screen.SetNameField(entry.Name);
            exportedIn = entry.Resource;
        }
        else
        {
            exportedIn = _world.Inventory.State.SelectedActor;
        }

        // The export runs before anything below changes the record, so what is written out still
        // has the party status, sphere words and powers this method goes on to clear.
        _export.Export(exportedIn);

        // remove_from_party: when the member in play is released, play goes to the first other occupied party slot, then the
        // figure is removed and the record is finished.
        if (_world.Registers.SelectedActor == exportedIn)
        {
            // Only party slots 0-3 are tried. If no other slot is occupied, the selection stays on
            // the member being released.
            for (int slot = 0; slot < 4; slot++)
            {
                if (_world.Objects.Entry(slot).Item1 != 0 && _world.Registers.SelectedActor != (short)slot)
                {
                    _world.Flow.End.SelectMember(slot, false);
                    break;
                }
            }
        }

        // The visible index is looked up from the slot number here, before the status below marks
        // the character as gone.
        _world.Removal.Remove(_world.Actors.VisibleIndex(exportedIn), RemoveMode, 0u);

        _world.Statuses.SetAt(exportedIn, GoneStatus);
        for (int jewel = 0; jewel < SphereWords; jewel++)
        {
            // Each character owns a 7-byte sphere block. Three little-endian words clear its first
            // six bytes; for slot 2 that is offsets 14, 16 and 18.
            BinaryPrimitives.WriteInt16LittleEndian(_world.Spells.Spheres.AsSpan(exportedIn * 7 + jewel * 2), 0);
        }
        for (int power = 0; power < Powers; power++)
        {
            _world.Spells.ForgetPower(exportedIn, power);
        }
    }
}
