using DarkSun.Core.Scripting;

namespace DarkSun.Core.World;

/// <summary>
/// The play-sound single source funnelling every sound kind to the adapter boundary - <c>LAB_0002_4FEC</c>, gated by the music state's enabled flag, the silence id and the sound-effects option.
/// </summary>
/// <param name="music">The world's music state - the gate's enabled snapshot.</param>
public sealed class SoundGate(MusicState music) {
	/// <summary>The scripted play-trigger surface block's machine parameter.</summary>
	public const int TriggerArgument = 0x17711770;

	/// <summary>Gets or sets a value indicating whether the effect entry points sound - the snapshot of the exe's sound-effects option.</summary>
	public bool EffectsEnabled { get; set; } = true;

	/// <summary>The engine's play-sound call - the enabled snapshot, then at <c>LAB_0002_4FEC</c> the param != -1 guard (<c>0x27F68</c>).</summary>
	/// <param name="sound">The sound id - the parser's part-2 byte.</param>
	/// <returns>Whether the sound may play.</returns>
	public bool Play(byte sound) => music.Enabled && (sbyte)sound != -1 && EffectsEnabled;
}
