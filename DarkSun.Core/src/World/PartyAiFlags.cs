using System.Buffers.Binary;
using DarkSun.Core.Objects;
using DarkSun.Core.Scripting;

namespace DarkSun.Core.World;

/// <summary>
/// Clears the AI-controlled bit from every party member. A member whose
/// keeps-flag is set does not have the bit cleared.
/// </summary>
public static class PartyAiFlags
{
    private const byte AiControlled = 0x20;
    private const byte KeepsFlag = 0x40;

    /// <summary>Clears each member's bit unless its keeps-flag holds it.</summary>
    public static void Clear(ObjectStore objects)
    {
        ArgumentNullException.ThrowIfNull(objects);
        if (objects.Pool(ObjectKind.Combatant) is not byte[] combatants)
            throw new ScriptUnsupportedException("The Combatant pool is not loaded.");
        int stride = objects.Layout.Stride(ObjectKind.Combatant);
        // Only slots 0 to 3 are party members, and empty ones are skipped.
        for (int actor = 0; actor < 4; actor++)
        {
            if (ActorFootprint.Character(objects, actor) is null)
                continue;
            // The AI-controlled bit and the keeps-flag share byte 0x21 of the member's combatant
            // record.
            int offset = objects.Entry(actor).Index * stride + 0x21;
            if ((combatants[offset] & KeepsFlag) == 0)
                combatants[offset] &= unchecked((byte)~AiControlled);
        }
    }
}
