using DarkSun.Core.World.Powers;

namespace DarkSun.Core.World.Combat;

/// <summary>The arguments built for one cast, the engine signature of Reference.md section 4.5.</summary>
/// <remarks>Callers that build a request directly leave <see cref="Display"/> at <c>1</c>; scripts and
/// spell books pass their own value.</remarks>
/// <param name="Source">Caster monster.</param>
/// <param name="Target">Target monster, #6633 when none.</param>
/// <param name="Descriptor">Power index 0..195.</param>
/// <param name="Level">Caster level, 0 for a combat use held by the monster itself.</param>
/// <param name="X1">Origin X in pixels, the caster when zero.</param>
/// <param name="Y1">Origin Y in pixels.</param>
/// <param name="X2">Destination X in pixels, the visual reel only, never combat input.</param>
/// <param name="Y2">Destination Y in pixels.</param>
/// <param name="Counter">External current repeat, normally a fresh one, whose reached target is kept (Reference.md section 4.7).</param>
/// <param name="Auxiliary">The parameter group of a legacy script cast, quantity or item or protected copy (Reference.md section 6.3).</param>
/// <param name="Display">The cast display flag, 1 to test movement blocking and draw, 0 to skip it (Reference.md section 4.7).</param>
public readonly record struct CastRequest(int Source, int Target, int Descriptor, byte Level,
    int X1, int Y1, int X2, int Y2, DarkSun.Core.World.Powers.RepeatCounter Counter,
    int Auxiliary = 0, int Display = 1);
