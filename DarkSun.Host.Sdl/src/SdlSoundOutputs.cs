using System.Collections.Generic;
using DarkSun.Content;
using DarkSun.Core.Audio;
using DarkSun.Core.Audio.Fm;
namespace DarkSun.Host.Sdl;

internal sealed record SdlSoundOutputs(ISoundResources Resources,
	IPcmOutput Pcm,
	IMidiPort Midi,
	IReadOnlyList<string> Notes,
	bool Fm = false,
	SynthAudioOutput? SynthOutput = null,
	bool RealTime = false,
	bool Mt32 = false)
{
	/// <summary>One line that says where the music and the effects went.</summary>
	public string Device { get; init; } = "";

	/// <summary>
	/// The digital effects, the music's events -- an emulated MT-32, a
	/// Windows synthesizer, or the game's own FM timbres. A run states what
	/// it wants, and where the wanted synthesizer cannot be had the music
	/// falls back down the line -- MT-32, then Windows', then FM.
	/// </summary>
	/// <param name="effects">
	/// Open the digital audio at all. A caller that wants silent effects says
	/// so.
	/// </param>
	public static SdlSoundOutputs Open(
		string folder,
		bool effects = true,
		bool music = true,
		MusicDevice device = MusicDevice.Auto,
		string? mt32Roms = null)
	{
		var notes = new List<string>();
		IPcmOutput pcm;
		// One line that says where the music and the effects went.
		string line(string v) =>
			$"Sound: music on {v}; effects {(!effects ? "off (the settings)" : pcm is SilentPcmOutput ? "silent (no audio device)" : "on")}";
		if (effects)
		{
			// When SdlPcmOutput cannot open, the effects go to a silent output and a note records
			// it.
			pcm = (IPcmOutput?)SdlPcmOutput.Open(out var reason) ?? new SilentPcmOutput();
			if (pcm is SilentPcmOutput)
				notes.Add("No digital audio: the sound effects are silent.");
		}
		else
		{
			pcm = new SilentPcmOutput();
		}
		// Music switched off adds no note. Mt32 stays false and SynthOutput stays null.
		if (!music)
			return new(GffSoundResources.Open(folder), pcm, new SilentMidiPort(), notes, RealTime: true)
			{ Device = line("off (the settings)") };
		if (device is MusicDevice.Auto or MusicDevice.Mt32)
		{
			if (OpenMt32(mt32Roms, out var mt32Reason) is {} mt32)
				return new(GffSoundResources.Open(folder), pcm, mt32.Driver, notes, SynthOutput: mt32.Output, RealTime: true, Mt32: true)
				{ Device = line("the emulated MT-32") };
			// Only an explicit MT-32 request that fails is noted. It then falls back like Auto,
			// while a failed Auto falls back without a note.
			if (device == MusicDevice.Mt32)
			{
				notes.Add($"No MT-32 ({mt32Reason}): the music plays on another synthesizer.");
				device = MusicDevice.Auto;
			}
		}
		// A request for FM skips Windows MIDI entirely.
		var midi = device is MusicDevice.Fm ? null : WinMidiPort.Open();
		// A General MIDI request never falls to FM. Without Windows MIDI the music is silent.
		if (midi is null && device is MusicDevice.GeneralMidi)
		{
			notes.Add("No MIDI synthesizer: the music is silent.");
			return new(GffSoundResources.Open(folder), pcm, new SilentMidiPort(), notes, RealTime: true)
			{ Device = line("none (no MIDI synthesizer)") };
		}
		if (midi is not null)
			return new(GffSoundResources.Open(folder), pcm, midi, notes, RealTime: true)
			{ Device = line($"Windows MIDI ({WinMidiPort.Devices()})") };
		// Reached only by Auto, including a failed MT-32, or by FM, when no Windows MIDI port is
		// open.
		var timbres = FmTimbres.Open(folder);
		if (timbres is null)
		{
			notes.Add("STDPATCH.AD (the game's FM timbres) was not found: the music is silent.");
			return new(GffSoundResources.Open(folder), pcm, new SilentMidiPort(), notes, RealTime: true)
			{ Device = line("none (no FM timbres)") };
		}
		var fm = new FmMidiPort(timbres);
		var fmOutput = SynthAudioOutput.Open(fm, out var fmReason);
		// Without an audio device the FM port is still returned with Fm true, but SynthOutput is
		// null, so nothing pumps it.
		if (fmOutput is null)
			notes.Add($"No audio device for the FM music ({fmReason}): the music is silent.");
		return new(GffSoundResources.Open(folder), pcm, fm, notes,
			Fm: true,
			SynthOutput: fmOutput,
			RealTime: true)
			{ Device = line(fmOutput is null ? "none (no audio device for FM)" : "the FM synthesizer") };
	}

	/// <summary>
	/// The emulated MT-32: its ROMs -- where there are none, or there is no
	/// audio device, the music goes to another synthesizer with the
	/// reason.
	/// </summary>
	private static (Mt32Driver Driver, SynthAudioOutput Output)? OpenMt32(
		string? romFolder, out string reason)
	{
		var roms = Mt32Roms.Find(Mt32Roms.Folder(romFolder), out reason);
		// TryOpen overwrites the reason Find gave.
		if (roms is null || Mt32Emulation.TryOpen(roms, 44100, out reason)
			is not {} emulation)
			return null;
		var driver = new Mt32Driver(emulation);
		var output = SynthAudioOutput.Open(driver.Render, out var openReason);
		if (output is null)
		{
			// The emulator is disposed here because no caller receives it on this path.
			driver.Dispose();
			reason = "no audio device: " + openReason;
			return null;
		}
		return (driver, output);
	}

	/// <summary>
	/// RealTime is false here, so the device built over these outputs does not wait out fades.
	/// </summary>
	public static SdlSoundOutputs Silent(string folder) => new(GffSoundResources.Open(folder), new SilentPcmOutput(), new SilentMidiPort(), []);
}
