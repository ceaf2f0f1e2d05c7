namespace DarkSun.Core.World.PartyScreens;

/// <summary>
/// The statistics window's hover records for its three weapon rows: the item drawn on each row
/// and its mode, negative where the row is empty.
/// </summary>
public sealed class StatisticsHover
{
    public const int Lines = 3;
    public const int Empty = -1;

    public StatisticsHover(GameWorld world)
    {
        World = world ?? throw new ArgumentNullException(nameof(world));
        // Texts is owned here; Items lives in World.Screens, and Reset clears both, so that array
        // needs at least three entries.
        Texts = [Empty, Empty, Empty];
    }

    public GameWorld World { get; }
    // Per row: the item drawn on it, or negative
    public int[] Items { get => World.Screens.StatisticsItems; }
    // Per row: the drawn item's mode, or negative
    public int[] Texts { get; }

    /// <summary>
    /// Every row becomes Empty, which marks it as having no item.
    /// </summary>
    public void Reset()
    {
        for (var index = 0; index < Lines; index++)
        {
            Items[index] = Empty;
            Texts[index] = Empty;
        }
    }
}
