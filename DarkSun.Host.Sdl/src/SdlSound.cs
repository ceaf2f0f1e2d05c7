using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DarkSun.Content;
using DarkSun.Core.Audio;
using DarkSun.Core.World;
using DarkSun.Core.World.Combat;
namespace DarkSun.Host.Sdl;

/// <summary>
/// The game's sound: the digital effects on the SDL audio output, and the
/// music on the synthesizer <see cref="SdlSoundOutputs"/> opened, with a
/// thread that drives the music's queue.
/// </summary>
internal sealed class SdlSound : IDisposable
{
	/// <summary>The volume the driver starts at.</summary>
	public static int StartingMusicVolume { get; set; } = 100;

	public const int MaxMusicVolume = 127;
	public const int InitialMusicVolume = 100;
	/// <summary>
	/// Passed to Engine.PlayMusic with every change of music.
	/// </summary>
	public const int MusicTransition = 5000;
	private const int VoiceLimit = 8;
	private const int GeneralMidiType = 4;
	private const int RolandType = 3;
	private const int DigitalFlag = 1;
	private const int BothOn = 0x4;
	private readonly GameWorld _world;
	private readonly SdlSoundOutputs _outputs;
	private readonly Action<string> _log;
	private readonly SoundGate _gate;
	private readonly Thread? _thread;
	/// <summary>
	/// Volatile, so Run's loop sees the stop that Dispose sets on another thread.
	/// </summary>
	private volatile bool _stop;

	public SdlSound(GameWorld world, SoundData data, SdlSoundOutputs outputs,
		int deviceId, Action<string> log, bool audioThread = true,
		Func<ISoundDevice, ISoundDevice?>? wrap = null)
	{
		_world = world;
		_outputs = outputs;
		_log = log;
		var music = world.Engine.Music;

		Device = new SdlSoundDevice(outputs.Resources, outputs.Pcm, outputs.Midi, data);
		var table = data.Table;
		// wrap may return null. The engine then drives Device directly, and Device is bound and
		// raises the callbacks either way.
		var device = wrap?.Invoke(Device);
		Engine = new SoundEngine(table, device ?? Device, music.Driver)
		{
			Substitutes = data.Substitutes,
			DriverStarted = true,
		};
		// Bound after the engine is built, since the engine is constructed with the device or its
		// wrapper.
		Device.Bind(Engine);
		// A real-time host waits out a fade, and pumps the window's events
		// while it waits.
		Device.WaitsForFades = outputs.RealTime;
		Device.WhileWaiting = outputs.RealTime ? PumpWindowEvents : null;
		Device.SequenceCallback += OnSequenceCallback;

		// The driver's panel: digital on, eight voices of music, no sequence
		// mode, and Roland where the MT-32 plays, General MIDI otherwise.
		Engine.Info.Flags = DigitalFlag;
		// Mt32 is true only when the emulated MT-32 opened.
		Engine.Info.Type = (short)(outputs.Mt32 ? RolandType : GeneralMidiType);
		Engine.Info.VoiceLimit = VoiceLimit;
		Engine.Info.SequenceMode = 0;
		music.Driver.DeviceDescriptor = (short)deviceId;
		music.Driver.TrackLimits = data.TrackLimits;
		Engine.SetSoundMode(BothOn);
		// StartingMusicVolume is read only here and in the settings below, so a later change
		// affects only sounds built afterwards. The byte casts wrap values above 255.
		Engine.SetMusicVolume(StartingMusicVolume);

		_gate = new SoundGate(music);
		Settings = new AudioSettings(Engine, music)
		{
			MusicSetting = 1,
			SoundSetting = 1,
			Volume = (byte)StartingMusicVolume,
			SliderPosition = (byte)StartingMusicVolume,
			EffectsVolume = 63,
		};

		// Without the thread, nothing in this class calls ServiceQueue or ticks the device.
		if (!audioThread)
			return;
		_thread = new Thread(Run) { IsBackground = true, Name = "DarkSun audio" };
		_thread.Start();
	}

	/// <summary>The driver: the runtime's master, raising the sounds.</summary>
	public SoundEngine Engine { get; }

	/// <summary>
	/// The settings dialog's surface over this driver.
	/// </summary>
	public AudioSettings Settings { get; }

	/// <summary>The device whose queues the callbacks and the queued sounds drive.</summary>
	public SdlSoundDevice Device { get; }

	/// <summary>
	/// The notes of what is missing beneath the music -- where the timbres
	/// came from, or what reading them cost.
	/// </summary>
	public IReadOnlyList<string> Notes => _outputs.Notes;

	/// <summary>
	/// Opens the game's sound over SDL3: the catalogue the executable
	/// carries, and the digital and music outputs <see cref="SdlSoundOutputs.Open"/>
	/// brings up.
	/// </summary>
	/// <param name="world">The world the commands mirror themselves into.</param>
	public static SdlSound Create(GameWorld world, string folder, SdlSoundOutputs outputs,
		Action<string> log, bool audioThread = true,
		Func<ISoundDevice, ISoundDevice?>? wrap = null)
	{
		var data = SoundTableLoader.FromExecutable(GameFiles.ReadExecutable(folder));
		var deviceId = GameFiles.TryReadFile(Path.Combine(folder, "SOUND.CFG")) is { } cfg
			? SoundConfig.DeviceId(cfg)
			// Without SOUND.CFG, the default device.
			: 120;
		return new SdlSound(world, data, outputs, deviceId, log, audioThread, wrap);
	}

	/// <summary>Plays one sound effect, where the gate lets it through.</summary>
	public void Effect(int sound)
	{
		// The id is cut to a byte: sound 256 plays as 0, and 300 as 44.
		var id = (byte)sound;
		if (!_gate.Play(id))
			return;
		// A fatal sound error is logged, not thrown, so a failed sound does not stop the caller.
		Guard($"sound {id}", () => Engine.Play(id, 6000, 6001));
	}

	/// <summary>Changes to the given music.</summary>
	public void StartMusic(int sound)
	{
		Guard($"music {sound}", () => ChangeMusic(sound));
	}

	/// <summary>
	/// The music the scene's arrival brought in; the new scene's commands
	/// straight away.
	/// </summary>
	public void StartArrivalMusic(int slot)
	{
		Guard($"arrival music {slot}", () => ChangeMusic(slot));
	}

	internal bool SceneMusicFadingOut { get; set; }

	public void SceneFade(int milliseconds, int mode)
	{
		Engine.FadeMusic(milliseconds, mode);
		// Any other mode clears the flag, so only the latest fade decides whether the next change
		// skips its wait.
		SceneMusicFadingOut = mode == SceneFadeOut;
	}

	internal const int SceneFadeOut = 51;

	private void ChangeMusic(int sound)
	{
		// While the scene's own fade-out runs, the change passes without
		// waiting out a fade of its own.
		var wait = Device.WaitsForFades;
		// Only the scene's fade-out lifts the wait. The device's setting is saved so it can be put
		// back.
		if (SceneMusicFadingOut)
			Device.WaitsForFades = false;
		try { Engine.PlayMusic(MusicTransition, sound); }
		finally
		{
			// finally restores the wait and clears the flag even when PlayMusic throws, so one
			// fade-out exempts only the next change.
			Device.WaitsForFades = wait;
			SceneMusicFadingOut = false;
		}
	}

	/// <summary>
	/// Sets the driver's music volume, and the combat's running figure with it.
	/// </summary>
	public void MusicVolume(int volume)
	{
		Engine.SetMusicVolume(volume);
		// The figure is read back from the engine, not from the argument, so it holds whatever
		// volume the engine kept.
		_world.CombatState.MusicByte = Engine.MusicVolume;
	}

	/// <summary>
	/// Routes the combat host's sound and music calls into <see cref="Engine"/>,
	/// passing every other call through to the host beneath. Routing twice
	/// changes nothing.
	/// </summary>
	public void RouteCombat()
	{
		// A wrapper belonging to another SdlSound is replaced over its Inner host, so wrappers
		// never stack.
		if (_world.CombatHost is not SoundCombatHost current || current.Owner != this)
			_world.CombatHost = new SoundCombatHost(
				_world.CombatHost is SoundCombatHost sc ? sc.Inner : _world.CombatHost, this);
		// The combat's loop leaves the music driver running: the running
		// figure follows the driver's volume.
		_world.CombatState.MusicByte = Engine.MusicVolume;
	}

	/// <summary>
	/// Routes the world update's sounds into this sound, passing every other
	/// notice through to the host beneath. Routing twice changes nothing.
	/// </summary>
	public void RouteUpdate(WorldUpdate update)
	{
		if (update.Host is not SoundUpdateHost current || current.Owner != this)
			update.Host = new SoundUpdateHost(
				update.Host is SoundUpdateHost su ? su.Inner : update.Host, this);
	}

	/// <summary>
	/// Services the music driver's queue: the queued track, set on the device.
	/// </summary>
	public void ServiceQueue() => Device.SetControl(0, _world.Engine.Music.Driver.QueuedTrack);

	/// <summary>A sequence's callback: a branch and a start, and the queue cleared.</summary>
	private void OnSequenceCallback(int handle, int value)
	{
		var driver = _world.Engine.Music;
		// Values 1..34 branch and start the queue. Value 35 only clears it, and any other value is
		// ignored.
		if (value is >= 1 and <= 34)
		{
			Device.Branch(handle, value);
			driver.Driver.QueueStarted = 1;
			driver.Driver.QueueMirror = (byte)value;
		}
		if (value is >= 1 and <= 35)
		{
			driver.Driver.QueuedTrack = 0;
			// QueuePending is set to MaxMusicVolume, 127.
			driver.Driver.QueuePending = MaxMusicVolume;
		}
	}

	private void Guard(string what, Action call)
	{
		try { call(); }
		catch (SoundFatalException error) { _log($"{what}: {error.Message} (code {error.Code})"); }
	}

	/// <summary>
	/// Pumps the window's events, so the system does not mark the window
	/// unresponsive across a long wait.
	/// </summary>
	private static void PumpWindowEvents() => SdlNative.SDL_PumpEvents();

	/// <summary>
	/// The audio thread: every few milliseconds it services the queue,
	/// advances the device by the time that passed, and pumps the
	/// synthesizer's output.
	/// </summary>
	private void Run()
	{
		var clock = Stopwatch.StartNew();
		var last = clock.Elapsed.TotalMilliseconds;
		while (!_stop)
		{
			// The device is ticked by the time actually measured, so a sleep that overruns its 5
			// ms is still counted: a 7 ms pass ticks 7.
			Thread.Sleep(5);
			var now = clock.Elapsed.TotalMilliseconds;
			ServiceQueue();
			Device.Tick(now - last);
			_outputs.SynthOutput?.Pump();
			last = now;
		}
	}

	public void Dispose()
	{
		_stop = true;
		// Waits at most 200 ms. The outputs are disposed next even if the thread is still running.
		_thread?.Join(200);
		_outputs.Pcm.Dispose();
		(_outputs.Midi as IDisposable)?.Dispose();
		_outputs.SynthOutput?.Dispose();
	}

	private sealed class SoundCombatHost(ICombatHost inner, SdlSound sound) : ICombatHost
	{
		public ICombatHost Inner => inner;
		public SdlSound Owner => sound;
		public void Pump() => Inner.Pump();
		public void Animate(int actor, int cycles) => Inner.Animate(actor, cycles);
		public void Passes(int count) => Inner.Passes(count);
		public void Missile(int missile, int target) => Inner.Missile(missile, target);
		public void Redraw() => Inner.Redraw();
		public void CenterOn(int actor) => Inner.CenterOn(actor);
		public int Menu(string title, IReadOnlyList<string> options) => Inner.Menu(title, options);
		public void Message(string text) => Inner.Message(text);
		public void Sound(int id) => Owner.Effect(id);
		/// <summary>
		/// The combat's music call is taken as a volume, not as a track.
		/// </summary>
		public void Music(int id) => Owner.MusicVolume(id);
	}

	private sealed class SoundUpdateHost(IWorldUpdateHost inner, SdlSound sound) : IWorldUpdateHost
	{
		public IWorldUpdateHost Inner => inner;
		public SdlSound Owner => sound;
		public void PlaySound(byte id) => Owner.Effect(id);
		public void Introduced(int actor) => Inner.Introduced(actor);
		public void HuntArrived(int tileX, int tileY) => Inner.HuntArrived(tileX, tileY);
		public void Greeted(int actor, int target) => Inner.Greeted(actor, target);
		public void Scrolled(int direction) => Inner.Scrolled(direction);
		public void Changed(IReadOnlyList<UpdateRect> rectangles) => Inner.Changed(rectangles);
	}
}
