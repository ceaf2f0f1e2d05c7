namespace DarkSun.Core.Objects;

/// <summary>A search over an object or the party.</summary>
/// <param name="Object">Object searched, or 32766 for every party member.</param>
/// <param name="Start">Field the searched range starts at, zero for the object itself.</param>
/// <param name="End">Field the searched range ends at.</param>
/// <param name="Path">Field words the value is read through.</param>
/// <param name="PathMode">How the path is read.</param>
/// <param name="Test">Which of the seven results is returned.</param>
/// <param name="Comparison">Value the comparison tests use.</param>
public sealed record ObjectSearchQuery(int Object, byte Start, byte End, IReadOnlyList<ushort> Path, int PathMode, byte Test, int Comparison);
