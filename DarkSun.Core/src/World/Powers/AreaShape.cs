namespace DarkSun.Core.World.Powers;

/// <summary>The area shapes the expansion uses.</summary>
public enum AreaShape { Rectangle, Ring, Sector }
