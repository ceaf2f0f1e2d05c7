using DarkSun.Content.Graphics;
using DarkSun.Core.World;
using DarkSun.Core.World.Powers;
using DarkSun.Core.World.Resting;
using DarkSun.Presentation;
using DarkSun.Presentation.Gui;

namespace DarkSun.Host.Sdl;

/// <summary>Exposes the live scene, its GUI screen, and its drawing operations to one presentation.</summary>
/// <param name="DrawScene">Draws the current live scene into the GUI screen.</param>
/// <param name="Show">Shows the GUI screen and advances host input.</param>
/// <param name="Hold">Waits in presented frames without advancing game time.</param>
/// <param name="Sprite">Resolves one actor's current sprite for scene-local drawing.</param>
/// <param name="Log">Optional diagnostic recorder.</param>
internal sealed record WorldPresentationHost(
    Action<IndexedCanvas> DrawScene,
    Action Show,
    Action<int> Hold,
    Func<int, int, IndexedImage> Sprite,
    Action<string>? Log = null);

/// <summary>Implements the scene-actor presentation split from WORLD.ASM while preserving current pacing.</summary>
/// <remarks>Legacy world animation and flight only schedule the object work. Callers emit the
/// held display and presented frames; power world bursts still share World.SCN's presentation split.</remarks>
internal sealed class WorldPresentation : IPowerPresentation, ICorePresentation, IBurstView, ITrapHost
{
	/// <summary>Gives GRAFIX' eight-step repaint enough host frames to match the existing UI.</summary>
	/// <remarks>WARITH.ASM doubles each raw tick step, while MOVING animation uses twenty four ticks.</remarks>
	private const int AnimationTicks = 8;

	/// <summary>Uses the original FLYSPELL four-pixel particle spacing.</summary>
	/// <remarks>WORLD.ASM adds four to the flight counter before sampling the asset-owned path.</remarks>
	private const int FlightScale = 4;

	private readonly GameWorld _world;
	private readonly GuiStack _stack;
	private readonly WorldPresentationHost _host;
	private readonly HashSet<int> _impacts = [];
	private readonly SceneFlightScreen _screen;
	private ObjectFlight? _flight;
	private SpellBurst? _burst;
	private EffectTrail? _trail;

	/// <summary>Records every created object as image, position and resulting actor handle.</summary>
	public List<(int, int, int, int, int)> Created { get; } = [];

	/// <summary>Creates presentation services for one live scene.</summary>
	public WorldPresentation(GameWorld world, WorldUpdate update, GuiStack stack, WorldPresentationHost host)
	{
		_world = world ?? throw new ArgumentNullException(nameof(world));
		Update = update ?? throw new ArgumentNullException(nameof(update));
		_stack = stack ?? throw new ArgumentNullException(nameof(stack));
		_host = host ?? throw new ArgumentNullException(nameof(host));
		_screen = new SceneFlightScreen(stack, host);
	}

	/// <summary>Gets the scheduler that carries foreground/background paint priority.</summary>
	public WorldUpdate Update { get; }

	/// <summary>The presented scene frames held by the most recent spell burst.</summary>
	public int Frames { get; private set; }

	/// <summary>Registers the active scene's transient damage-number entry point.</summary>
	public Action<short, short, ushort>? DamageBubble { get; set; }

	/// <summary>Registers the active scene's transient target-number entry point.</summary>
	public Action<short>? TargetBubble { get; set; }

	/// <summary>Registers the active scene's message-window entry point.</summary>
	public Action<int>? MessageWindow { get; set; }

	/// <summary>Requests one ordinary scene presentation for host-owned deferred effects.</summary>
	public Action? DisplayHold { get; set; }

	/// <summary>Connects both shared sequencers using this presentation.</summary>
	public void Connect()
	{
		// Connect always builds a fresh burst, replacing one that EffectDrawn may have created
		// earlier.
		_world.Powers.Presentation = this;
		_world.Traps.Host = this;
		_burst = new SpellBurst(_world) { View = this };
	}

	/// <summary>Returns the shared interface mode without retaining mutable access.</summary>
	public int Mode => _world.SceneMode;

	/// <summary>Requests one core sound effect through the current sink or logger.</summary>
	public void Sound(int sound)
	{
		// Logging comes first, so the sound is recorded even when no sink is installed.
		_host.Log?.Invoke($"sound {sound}");
		SoundOut?.Invoke(sound);
	}

	/// <summary>The active host's optional presentation-sound channel.</summary>
	public Action<int>? SoundOut { get; set; }

	/// <summary>Does nothing; scheduling begins when an actionless object item is played.</summary>
	public void BeginAnimation()
	{
	}

	/// <summary>Allocates one animated projectile and returns its logical actor handle.</summary>
	public int CreateObject(int image, int x, int y, int z)
	{
		// Without a creation service the handle is -1. Animate ignores it as out of range, but it
		// is still recorded in Created.
		int actor = _world.Creation?.Create(image, -1, x, y, z, 5, 3) ?? -1;
		// Every request is recorded, including one that failed to create an actor.
		Created.Add((image, x, y, z, actor));
		return actor;
	}

	/// <summary>Plays one object's actionless value-three GRAFIX cycle and removes it from its tile.</summary>
	public void PlayObject(int handle)
	{
		// An impact is played by its removing actor scan in the C source, after the
		// projectile's flight and its non-damaging effect descriptor have completed.
		if (!_impacts.Remove(handle))
		{
			// Remove consumes the impact mark, so a handle played a second time is animated like
			// any other object.
			Animate(handle, 2);
		}
		// The object is removed whether or not it was animated. The redraw follows the removal, so
		// the presented frame no longer shows it.
		_world.Removal.Remove(_world.Actors.VisibleIndex(handle), 1, 0x00010001);
		Redraw();
	}

	/// <summary>Moves a projectile in four-pixel steps to an already damaged target point.</summary>
	public void StartImpact(int handle, int x, int y)
	{
		// The mark must exist before the flight starts, because PlayObject checks it afterwards to
		// skip the second animation.
		_impacts.Add(handle);
		Flight.FlyTo(handle, x, y, FlightScale);
	}

	/// <summary>Moves a projectile in four-pixel steps to its authored target actor.</summary>
	public void Missile(int missile, int target) => Flight.FlyToActor(missile, target, FlightScale);

	/// <summary>Returns the scheduler's source-order flight sequencer, creating it on demand.</summary>
	private ObjectFlight Flight => _flight ??= new ObjectFlight(_world, Update.Stepping, _screen);

	/// <summary>Does nothing; the release event's decompiled caller never invoked SCN opcode 38.</summary>
	public void EndAnimation()
	{
	}

	/// <summary>Does nothing; the accepted framebuffer presents its already supplied whole-map cone.</summary>
	public void EffectVisual(int descriptor, int level, int allegiance, int sourceX, int sourceY, int x1, int y1, int x2, int y2)
	{
	}

	/// <summary>Plays a core-drawn SCENE.ASM effect descriptor without timing-gate presentation handling.</summary>
	public void EffectDrawn(EffectVisualDrawing drawing)
	{
		// Style one goes to the spell burst and every other style goes to the trail. The burst is
		// created here if Connect has not run yet.
		if (drawing.Style == 1)
		{
			(_burst ??= new(_world) { View = this }).Play(
				drawing.X, drawing.Y, drawing.Points, (short)drawing.Points.Count, (byte)drawing.Selector);
			return;
		}
		// Counts, frames and selectors are narrowed to short or byte here, so values outside those
		// ranges wrap.
		Trail.Play(drawing.X, drawing.Y, drawing.Points, (short)drawing.Points.Count,
			(short)drawing.Frames, drawing.Damage, (short)drawing.Gate, (byte)drawing.Selector,
			(byte)drawing.Level, (byte)drawing.Allegiance);
	}

	/// <summary>Gets the shared SCENE.ASM moving-effect presenter.</summary>
	private EffectTrail Trail => _trail ??= new(
		_world, Update.Stepping, new TrailHost(this), _world.QueuedVisuals,
		new EffectObjects(_world, _world.QueuedVisuals), new VisualRecords(_world.Actors, _world.Resolver.Visible));

	/// <summary>Does nothing; the immediately preceding effect selector uses its clamped render-time data.</summary>
	public void FlagVisual(int descriptor, int x1, int y1, int allegiance)
	{
	}

	/// <summary>Does nothing, leaving scene queues and canvases exactly as the caller already left them.</summary>
	public void Pump()
	{
	}

	/// <summary>Does nothing after level damage; UPDATECD repeatedly reads those same descriptor bytes.</summary>
	public void AfterDamage(int source, int descriptor)
	{
	}

	/// <summary>Sends the decoded message text identifier to an installed scene window, if any.</summary>
	public void Message(int text)
	{
		// Without a window the text only reaches the log. With neither installed, the message is
		// dropped.
		if (MessageWindow is { } window)
		{
			window(text);
		}
		else
		{
			_host.Log?.Invoke($"power message {text}");
		}
	}

	/// <summary>Sends one ASSESS-coordinate number to a scene bubble, or holds forty frames without one.</summary>
	public void DamageShown(short damage, short target, ushort mask)
	{
		_host.Log?.Invoke($"damage {damage} on {target}");
		if (DamageBubble is { } bubble)
		{
			bubble(damage, target, mask);
			return;
		}
		// Without a bubble, the same pacing is kept by holding forty presented frames, which does
		// not advance game time.
		_host.Hold(40);
	}

	/// <summary>Sends one selected damage receipt to the persistent target-number bubble.</summary>
	public void TargetShown(short target)
	{
		if (TargetBubble is { } bubble)
		{
			bubble(target);
			return;
		}
		// Same forty-frame fallback as a damage number, so pacing does not depend on a bubble
		// being installed.
		_host.Hold(40);
	}

	/// <summary>Schedules an actor's animation cycles, holding and redrawing the active scene on each.</summary>
	public void WaitAnimation(int actor, int cycles)
	{
		Animate(actor, cycles);
	}

	/// <summary>Schedules one raw animation frame repeatedly along the foreground cadence.</summary>
	private void Animate(int actor, int cycles)
	{
		// Only handles 0 to 319 are scheduled, so the -1 from a failed creation does nothing.
		if (actor < 0 || actor >= 320)
		{
			return;
		}
		// The callback runs once per scheduled cycle and presents AnimationTicks held frames
		// before each redraw.
		Update.WaitAnimation((short)actor, (short)cycles, () =>
		{
			_host.Hold(AnimationTicks);
			Redraw();
		});
	}

	/// <summary>Presents the one scene-owned screen whose large-media bitmap cache is world-specific.</summary>
	private void Redraw()
	{
		// The scene must be drawn into the screen before Show, or the previous frame's pixels are
		// presented.
		_host.DrawScene(_stack.Screen);
		_host.Show();
	}

	/// <summary>One spell excludes its producer's ownership and restores page one between row steps.</summary>
	void IBurstView.Begin()
	{
		// Discard the source posture's cursor before row zero and suppress held HOER redraw.
		DisplayHold?.Invoke();
		// FLYSPELL paints its particles on a stored ordinary scene rather than the producer restore page.
		_screen.SaveScene();
	}

	/// <summary>Places one exact particle over the capture and repaints from the stored scene source.</summary>
	void IBurstView.Particle(int pass, int x, int y, int image, int handle)
	{
		// Cone passes exclude the actor whose cached UPDATECD bitmap GRAFIX selected.
		byte frame = _world.Actors.BitmapFrame(handle);
		// A null sprite skips the particle, leaving the restored capture untouched.
		IndexedImage? sprite = _host.Sprite(handle, frame);
		if (sprite is not null)
		{
			_stack.Screen.Draw(sprite, x, y, false);
		}
	}

	/// <summary>Copies the effect member's patched callback into MOVING.ASM's showfram wrapper.</summary>
	void IBurstView.ShowFrame()
	{
		// Shows the composited particles, then restores the capture so the next step draws onto a
		// clean scene.
		Frames++;
		_host.Show();
		_screen.RestoreScene();
	}

	/// <summary>Presents the producer's cached frame and restores FLYSPELL's source page one.</summary>
	void IBurstView.Restore()
	{
		Frames++;
		_host.Show();
		_screen.RestoreScene();
	}

	/// <summary>Adapts the source's initial full redraw to this live scene screen.</summary>
	private sealed class TrailHost(WorldPresentation owner) : IHoverHost
	{
		/// <summary>Leaves the active scene canvases as rendered.</summary>
		public void RestorePanels()
		{
		}

		/// <summary>Restores world pixels and returns the source's zero diagnostic.</summary>
		public int RedrawView(int viewX, int viewY)
		{
			// The view arguments are ignored; the current live scene is redrawn and presented.
			owner.Redraw();
			return 0;
		}

		/// <summary>Leaves the active scene canvases as rendered.</summary>
		public void DrawPanels()
		{
		}
	}

	/// <summary>Immediate-present boundary for ordinary live-scene moving effects.</summary>
private sealed class SceneFlightScreen( GuiStack stack, WorldPresentationHost host ) : IFlightScreen
	{
		/// <summary>Uses the hidden working surface's assigned page number.</summary>
		private const ushort WorkingPage = 1;
		private readonly FlightScreen _screen = new(stack.Surfaces, stack.Canvases, host.Sprite, static () => { });

		/// <summary>Renders the active RGB scene and captures it as FLYSPELL's source page.</summary>
		public void SaveScene()
		{
			host.DrawScene(stack.Screen);
			IndexedCanvas source = stack.Canvases.Canvas(WorkingPage);
			// Both copies use the working page's lengths. The screen must be at least that large
			// or Array.Copy throws; if it is larger, only its leading part is captured.
			Array.Copy(stack.Screen.Pixels, source.Pixels, source.Pixels.Length);
			Array.Copy(stack.Screen.Covered, source.Covered, source.Covered.Length);
		}

		/// <summary>Restores the captured source page without presenting a between-step frame.</summary>
		public void RestoreScene()
		{
			IndexedCanvas source = stack.Canvases.Canvas(WorkingPage);
			// Restoring copies the page lengths back, so it needs the same size match as
			// SaveScene.
			Array.Copy(source.Pixels, stack.Screen.Pixels, source.Pixels.Length);
			Array.Copy(source.Covered, stack.Screen.Covered, source.Covered.Length);
		}

		/// <summary>Presents the active RGB scene GUI canvas.</summary>
		public void Present()
		{
			// Present recaptures first, so a later RestoreScene returns to this presented frame.
			SaveScene();
			host.Show();
		}

		/// <summary>Delegates the shared repaint-priority bracket to the flight transport.</summary>
		public bool Open() => _screen.Open();

		/// <summary>Composites this frame's particles over one restored scene and presents once.</summary>
		public void Frame(FlightFrame frame)
		{
			_screen.Frame(frame);
			// The transport composites the frame without presenting, so Show here presents exactly
			// once per flight frame.
			host.Show();
		}

		/// <summary>Delegates the shared repaint-priority bracket to the flight transport.</summary>
		public void Close() => _screen.Close();
	}
}
