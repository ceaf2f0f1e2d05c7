namespace DarkSun.Core.World.Combat;

/// <summary>
/// The AI modes <see cref="TurnConditions.AiMode"/> hands to the combat AI in place of the
/// combatant's own behaviour byte. The AI tells apart only 1 (flee) and 8 (stand and end the
/// turn); every other value fights.
/// </summary>
public static class MonsterIntelligence
{
    /// <summary>Runs from the fight: the AI's flee behaviour.</summary>
    public const int Coward = 1;

    /// <summary>
    /// Stands about confused. No value is in the code; the plainest is the AI's immobile mode 8,
    /// which ends the turn without acting.
    /// </summary>
    public const int Fool = 8;

    /// <summary>
    /// Fights whoever is near. No value is in the code; the plainest is 0, which the AI treats as
    /// plain fighting (the side is already drawn at random).
    /// </summary>
    public const int Berserker = 0;
}
