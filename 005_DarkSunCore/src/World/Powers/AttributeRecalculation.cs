namespace DarkSun.Core.World.Powers;

/// <summary>Recalculation of the attributes with their item bonuses.</summary>
public static class AttributeRecalculation
{
    private const int Attributes = 6;
    /// <summary>
    /// If stored one per slot from offset 27, the six attributes fill offsets 27 to 32.
    /// </summary>
    private const int BaseAttributeOffset = 27;
    private const int Cap = 25;
    private const int BonusItemFirst = 250;
    private const int ItemBonusSmall = 16;
    private const int ItemBonusLarge = 32;
}
