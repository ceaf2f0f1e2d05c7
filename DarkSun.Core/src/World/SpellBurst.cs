using System.Buffers.Binary;
using System.Collections.Generic;

namespace DarkSun.Core.World;

/// <summary>The cast effect pass's drawing surface - the gather draw, the particles and the frame flip, GL-agnostic for the headless worlds.</summary>
public interface IBurstView {
	/// <summary>The gather pass begins.</summary>
	void Begin();
	/// <summary>One particle at a source origin against the world window's zero.</summary>
	/// <param name="pass">The shade pass, 0 black and 1 transparent.</param>
	/// <param name="x">The x.</param>
	/// <param name="y">The y.</param>
	/// <param name="image">The image.</param>
	/// <param name="handle">The handle.</param>
	void Particle(int pass, int x, int y, int image, int handle);
	/// <summary>The frame flip - the per-frame <c>0x27EF3</c>.</summary>
	void ShowFrame();
	/// <summary>The window restore - the dirty mark and region refresh; the caller releases the view.</summary>
	void Restore();
}

/// <summary><c>0x28D19</c>/<c>0x289F8</c>'s burst pass - the gather draw, then the fading frames each followed by a frame flip, before the final restore.</summary>
public sealed class SpellBurst {
	private const int WindowWidth = 320, WindowHeight = 200;
	private const int Frames = 6, FrameDenominator = 8;
	private const int ObjectX = 3, ObjectY = 5, ObjectImage = 15;

	private readonly GameWorld _world;

	/// <summary>Initializes a new instance of the <see cref="SpellBurst"/> class.</summary>
	/// <param name="world">The world.</param>
	public SpellBurst(GameWorld world) {
		_world = world;
		View = NullBurstView.Instance;
	}

	/// <summary>Gets or sets the drawing surface.</summary>
	public IBurstView View { get; set; }

	/// <summary>Plays one burst.</summary>
	/// <param name="x">The x.</param>
	/// <param name="y">The y.</param>
	/// <param name="offsets">The per-particle source offsets.</param>
	/// <param name="count">The particle count.</param>
	/// <param name="kind">The power kind - the <c>dseg:0xF445</c> effect-id table.</param>
	public void Play(short x, short y, IReadOnlyList<(short X, short Y)> offsets, short count, byte kind) {
		ArgumentNullException.ThrowIfNull(offsets);
		Viewport viewport = _world.Engine.View;
		// 0x2A8FE: the camera recentre up front - the comparisons read positions changing only there.
		if (x < viewport.X || (short)(viewport.X + WindowWidth) < x
			|| y < viewport.Y || (short)(viewport.Y + WindowHeight) < y) {
			viewport.SetCamera(x, y, redraw: 1);
		}
		DarkSun.Core.World.Powers.PowerGateTables tables = _world.Powers.GateTables
			?? throw new DarkSun.Core.Scripting.ScriptUnsupportedException("The power gate tables are not loaded.");
		// Visual bytes 3 and 4 form the little-endian view definition, byte 3 low and byte 4 high.
		short definition = (short)(tables.VisualByte(kind, 3) | (tables.VisualByte(kind, 4) << 8));
		// A viewport creator, when set, takes precedence over the engine host's view creation.
		int view = viewport.Creator is { } create
			? create(definition, x, y)
			: _world.Engine.Host.CreateView(definition, x, y);
		// On -1 nothing is drawn: Begin, Restore, the removal and ReleaseView are all skipped.
		if (view == -1) { return; }
		View.Begin();
		Span<byte> record = _world.Actors.RecordBytes(view);
		short image = BinaryPrimitives.ReadInt16LittleEndian(record[ObjectImage..]);
		// The gather pass draws every particle in shade 0 before the fade starts.
		Draw(0, record, viewport, offsets, count, image, view);
		// 0x2A9EF..0x2AAD1: the fade ladder.
		for (int step = Frames; step > 0; step--) {
			// The product is truncated to short before dividing. For count 20, step 6 draws 120 /
			// 8 = 15 particles and step 1 draws 20 / 8 = 2.
			Draw(1, record, viewport, offsets, count: (short)((short)(count * step) / FrameDenominator), image, view);
			View.ShowFrame();
		}
		View.Restore();
		// 0x2AAD4: removal from the visible set
		viewport.Remover?.Invoke(_world.Actors.VisibleIndex(view));
		_world.Engine.Host.ReleaseView();
	}

	private void Draw(int pass, ReadOnlySpan<byte> record, Viewport view, IReadOnlyList<(short X, short Y)> offsets, short count, short image, int handle) {
		short definitionX = BinaryPrimitives.ReadInt16LittleEndian(record[ObjectX..]);
		short definitionY = BinaryPrimitives.ReadInt16LittleEndian(record[ObjectY..]);
		// offsets must hold at least count entries, because each one is indexed directly.
		for (int particle = 0; particle < count; particle++) {
			(short offsetX, short offsetY) = offsets[particle];
			// 0x2AB90..0x2ABC0: the argument order - image, source x, source y, handle.
			View.Particle(pass, (short)(definitionX + offsetX - view.X), (short)(definitionY + offsetY - view.Y), image, handle);
		}
	}
}
