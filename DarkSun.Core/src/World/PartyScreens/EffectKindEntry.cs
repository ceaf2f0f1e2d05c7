namespace DarkSun.Core.World.PartyScreens;

/// <summary>One entry of <see cref="EffectScreen.Kinds"/>: the kind's name and icon.</summary>
public readonly record struct EffectKindEntry(string Name, int Icon);
