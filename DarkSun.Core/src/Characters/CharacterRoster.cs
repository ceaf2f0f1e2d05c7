/*
 * Reports whether all 19 character-selection resources hold a saved id, counting ids that are
 * neither null nor 0 over resources 1..19.
 */
using DarkSun.Core.Frontend;

namespace DarkSun.Core.Characters;

public static class CharacterRoster
{
    /// <summary>Character-selection resources 1..19.</summary>
    public const int Capacity = 19;

    /// <summary>x161F:DF8D: whether all 19 selection resources are populated.</summary>
    public static bool IsComplete(ICreationServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        var saved = 0;
        for (var resource = 1; resource < 20; resource++)
        {
            var id = services.SavedCharacterId(resource);
            if (id is not null and not 0)
                saved++;
        }

        return saved == Capacity;
    }
}
