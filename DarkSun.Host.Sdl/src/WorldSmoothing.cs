namespace DarkSun.Host.Sdl;

/// <summary>Reconstructs movement between the authoritative world ticks, at render time.</summary>
/// <remarks>Every simulation frame is pushed as a keyframe. Named system events and scroll starts share that exact
/// key. Rendering always samples strictly before the newest key; author velocity is queried for the time before its
/// own first frame. So a direction request or a wall reaction remains as late as the source's first visible frame.</remarks>
internal sealed class WorldSmoothing
{
	/// <summary>Teleports rather than swims a normal actor's bounded discontinuity.</summary>
	public const int SnapPixels = 24;

	/// <summary>The viewport's draw centre averages over this many simulation periods.</summary>
	public const int ScrollWindowFrames = 4;

	/// <summary>
	/// The ring keeps 32 keys. LagFrames caps how far render time may trail the ideal, and how long
	/// a scroll keeps animating.
	/// </summary>
	private const int Keys = 32, LagFrames = 4;

	// Simulation keyframes live in a fixed ring indexed by _count % Keys.
	private readonly int[][] _x = new int[Keys][];
	private readonly int[][] _y = new int[Keys][];
	private readonly int[] _viewX = new int[Keys];
	private readonly int[] _viewY = new int[Keys];
	private readonly long[] _time = new long[Keys];
	private int _count;
	private bool _tentative;
	private readonly long _period;
	private long _render, _lastNow, _settle = long.MinValue;
	private double _display;
	private bool _presented, _settled = true;
	private double _viewDrawnX, _viewDrawnY;
	private int _viewIntX, _viewIntY;

	public WorldSmoothing(long period, long displayPeriod = 0)
	{
		// The period is kept at least 1 so later divisions by it stay defined. The default display
		// step is one sixtieth of a second in Stopwatch ticks.
		_period = Math.Max(1, period);
		_display = displayPeriod > 0 ? displayPeriod : System.Diagnostics.Stopwatch.Frequency / 60.0;
		// Each key stores positions for actor indices 0 to 319.
		for (int i = 0; i < Keys; i++) { _x[i] = new int[320]; _y[i] = new int[320]; }
	}

	/// <summary>The presented world lags one authoritative simulation tick, so every frame interpolates.</summary>
	private long Latency => _period;

	/// <summary>The newest recorded keyframe's ring slot.</summary>
	private int Newest => (_count - 1) % Keys;

	/// <summary>Ring slot of the key <paramref name="back"/> simulation frames behind the newest. Valid for back in [0, min(_count,Keys)-1].</summary>
	private int Index(int back) => (_count - 1 - back) % Keys;

	/// <summary>Records a rendered simulation frame or an external replacement of the world.</summary>
	public void Frame(Func<int, (ushort X, ushort Y)> cachedPosition, int viewX, int viewY, long stamp)
	{
		Record(cachedPosition, viewX, viewY, stamp, false);
	}

	/// <summary>Records a command-path replacement, but delays retired power reaction until animation starts.</summary>
	/// <remarks>The reaction is not authored as a target step. It becomes the newer keyframe only when render time
	/// reaches the teleport, preserving the distinction between direct and delayed author feedback.</remarks>
	public void Sync(Func<int, (ushort X, ushort Y)> cachedPosition, int viewX, int viewY, long now)
	{
		if (_count == 0) { Record(cachedPosition, viewX, viewY, now, false); return; }
		int k = Newest; bool unchanged = _viewX[k] == viewX && _viewY[k] == viewY;
		for (int i = 0; unchanged && i < 320; i++)
		{ var (px, py) = cachedPosition(i); unchanged = _x[k][i] == px && _y[k][i] == py; }
		// A sync matching the newest key in view and all 320 positions adds nothing.
		if (unchanged) { return; }
		// A pending tentative key is replaced at its own stamp. Otherwise the key lands one period
		// after the newest, and it stays tentative while that stamp is still ahead of now.
		long stamp = _tentative ? _time[k] : _time[k] + _period;
		Record(cachedPosition, viewX, viewY, stamp, now < stamp);
	}

	/// <summary>Appends a keyframe, replacing one same-stamp tentative, and records an external jump to where it is about to go.</summary>
	private void Record(Func<int, (ushort X, ushort Y)> cachedPosition, int viewX, int viewY, long stamp, bool tentative)
	{
		// A wait or open editor without an actionless GRAFIX member still returns through SCENE.ASM's display
		// tick. Only source-authored POSTWAIT events can retain that distinction; ordinary repeated input stays snapped.
		if (_count > 0 && _tentative) { _count--; }
		// When the previous key was tentative, the decrement above lets the next push overwrite
		// its slot.
		_tentative = tentative;
		if (_count == 0) { Push(stamp, cachedPosition, viewX, viewY); return; }
		int k = Newest;
		// Stamps strictly increase, so interpolation spans are never zero. For example, a repeated
		// stamp 100 after key 100 becomes 101.
		stamp = Math.Max(stamp, _time[k] + 1);
		// Acquiring the controlled actor's serial is an onset, not a long movement tween through the idle keys.
		if (stamp - _time[k] > _period * 3 / 2) { CopyKey(k, stamp - _period); k = Newest; }
		int p = Push(stamp, cachedPosition, viewX, viewY);
		bool moved = false;
		for (int i = 0; i < 320; i++)
		{
			int dx = _x[p][i] - _x[k][i], dy = _y[p][i] - _y[k][i];
			// A jump over 24 pixels on either axis, for example 30, overwrites that actor in every
			// slot, so it appears at once instead of sliding.
			if (Math.Abs(dx) > SnapPixels || Math.Abs(dy) > SnapPixels)
			{ for (int f = 0; f < Keys; f++) { _x[f][i] = _x[p][i]; _y[f][i] = _y[p][i]; } }
			else { moved |= dx != 0 || dy != 0; }
		}
		int vdx = _viewX[p] - _viewX[k], vdy = _viewY[p] - _viewY[k];
		bool scrolled = false;
		// The viewport snaps the same way, filling all slots so the scroll average sees no travel.
		if (Math.Abs(vdx) > SnapPixels || Math.Abs(vdy) > SnapPixels)
		{ Array.Fill(_viewX, _viewX[p]); Array.Fill(_viewY, _viewY[p]); }
		else { scrolled = vdx != 0 || vdy != 0; }
		// Completion is source time, so input queued during animation cannot extend the source's visible delay.
		if (moved) { _settle = Math.Max(_settle, stamp); }
		// A scroll keeps animating LagFrames periods past its key so the viewport average can
		// finish settling.
		if (scrolled) { _settle = Math.Max(_settle, stamp + _period * LagFrames); }
	}

	/// <summary>Appends a new keyframe at the ring's write slot and captures its full world state.</summary>
	private int Push(long stamp, Func<int, (ushort X, ushort Y)> cachedPosition, int viewX, int viewY)
	{
		int slot = _count % Keys;
		_count++; _time[slot] = stamp;
		// This copies only committed movement values.
		for (int i = 0; i < 320; i++) { (_x[slot][i], _y[slot][i]) = cachedPosition(i); }
		_viewX[slot] = viewX; _viewY[slot] = viewY;
		// The first key seeds the drawn and integer origin, so ViewOrigin is valid before the
		// first Present.
		if (_count == 1) {
			(_viewIntX, _viewIntY) = (viewX, viewY);
			(_viewDrawnX, _viewDrawnY) = (viewX, viewY);
		}
		return slot;
	}

	/// <summary>Copies one generating keyframe under a fresh stamp, TK.ASM's second interpolation wall, without reading the world.</summary>
	private void CopyKey(int from, long stamp)
	{
		int slot = _count % Keys; _count++;
		Array.Copy(_x[from], _x[slot], 320);
		Array.Copy(_y[from], _y[slot], 320);
		(_viewX[slot], _viewY[slot], _time[slot]) = (_viewX[from], _viewY[from], stamp);
	}

	/// <summary>
	/// True until the first Present, then while render time, capped at now minus one period, is
	/// before the settle stamp.
	/// </summary>
	public bool Animating(long now) => _count > 0 && (!_presented || Math.Min(_render, now - Latency) < _settle);
	/// <summary>
	/// Fraction from the previous key to the newest. For keys at 100 and 200 with render at 150, it
	/// is 0.5.
	/// </summary>
	public double Alpha => _count >= 2 ? Math.Clamp((double)(_render - _time[Index(1)]) / Math.Max(1L, _time[Newest] - _time[Index(1)]), 0.0, 1.0) : 1.0;

	/// <summary>The current render's fractional distance behind the newest authored position.</summary>
	public double RenderBehind => _count == 0 ? 0.0 : (double)(_render - _time[Newest]) / _period;

	/// <summary>The viewport's draw centre: the time-weighted average of the viewport positions over the scroll window.</summary>
	public (double X, double Y) ViewDrawn => (_viewDrawnX, _viewDrawnY);

	/// <summary>Advances the display clock one adaptive step.</summary>
	public void Present(long now)
	{
		if (_count == 0) { return; }
		long ideal = now - Latency;
		// The first frame, and any frame after settling, jumps straight to the ideal time instead
		// of easing.
		if (!_presented || _settled) { _render = ideal; }
		else {
			long frame = now - _lastNow;
			// Frame gaps of twice the estimate or more, such as stalls, do not change the display
			// step. Other gaps move it by five percent.
			if (frame < _display * 2) { _display = _display * 0.95 + frame * 0.05; }
			double error = ideal - (_render + _display);
			// The correction is limited to a quarter of a step. Render time never passes the ideal
			// and never trails it by more than LagFrames periods.
			_render += (long)(_display + Math.Clamp(error * 0.1, -_display * 0.25, _display * 0.25)); _render = Math.Clamp(_render, ideal - LagFrames * _period, ideal);
		}
		_presented = true; _lastNow = now; _settled = _render >= _settle;
		// The viewport centre averages the last ScrollWindowFrames simulation periods before the render time.
		long scroll = _period * ScrollWindowFrames;
		(_viewDrawnX, _viewDrawnY) = (Average(_viewX, _render - scroll, _render), Average(_viewY, _render - scroll, _render));
		(_viewIntX, _viewIntY) = ((int)Math.Round(_viewDrawnX), (int)Math.Round(_viewDrawnY));
	}

	public (int X, int Y) ActorOffset(int actor, int x, int y)
	{
		if (actor < 0 || actor >= 320 || _count == 0) { return (0, 0); }
		var (dx, dy) = ActorDrawn(actor);
		// Rounding is done relative to the integer origin, so actors stay aligned with the
		// viewport. For example, drawn 10.6 with origin 5 gives round(5.6) + 5 = 11, minus x.
		return ((int)Math.Round(dx - ViewOrigin.X) + ViewOrigin.X - x, (int)Math.Round(dy - ViewOrigin.Y) + ViewOrigin.Y - y);
	}

	/// <summary>The viewport's integer origin — the draw centre's rounding, actor-independent.</summary>
	public (int X, int Y) ViewOrigin => (_viewIntX, _viewIntY);

	/// <summary>An actor's raw key value at render time: exact interpolation inside the retained history window, otherwise the nearest retained key.</summary>
	private double Sample(int[][] values, int actor, long at)
	{
		int n = Math.Min(_count, Keys);
		int k = Index(0);
		// At or after the newest key there is no extrapolation; the newest value holds.
		if (at >= _time[k]) { return values[k][actor]; }
		for (int i = 1; i < n; i++)
		{
			int k0 = Index(i);
			if (at >= _time[k0])
			{
				int k1 = Index(i - 1);
				return values[k0][actor] + (values[k1][actor] - values[k0][actor]) * (double)(at - _time[k0]) / Math.Max(1L, _time[k1] - _time[k0]);
			}
		}
		// Times before the oldest retained key clamp to that key.
		return values[Index(n - 1)][actor];
	}

	/// <summary>The viewport source's time-weighted draw centre.</summary>
	private double Average(int[] view, long from, long to)
	{
		int n = Math.Min(_count, Keys);
		if (to <= from) { return ViewAt(view, to); }
		double sum = 0; long start = from; double previous = ViewAt(view, from);
		// Keys are walked oldest to newest, and the final step with i = -1 closes the last segment
		// at the end time.
		for (int i = n - 1; i >= -1; i--)
		{
			long stamp = i >= 0 ? _time[Index(i)] : to;
			if (i >= 0 && (stamp <= from || stamp >= to)) { continue; }
			double next = i >= 0 ? view[Index(i)] : ViewAt(view, to);
			// Trapezoid area. A value moving from 0 to 8 across the whole window averages 4.
			sum += (previous + next) * .5 * (stamp - start);
			(start, previous) = (stamp, next);
		}
		return sum / (to - from);
	}

	/// <summary>The viewport's accepted source: exact interpolation inside the retained history window, otherwise the
	/// nearest retained key.</summary>
	private double ViewAt(int[] view, long at)
	{
		int n = Math.Min(_count, Keys);
		int k = Index(0);
		if (at >= _time[k]) { return view[k]; }
		for (int i = 1; i < n; i++)
		{
			int k0 = Index(i);
			if (at >= _time[k0])
			{
				int k1 = Index(i - 1);
				return view[k0] + (view[k1] - view[k0]) * (double)(at - _time[k0]) / Math.Max(1L, _time[k1] - _time[k0]);
			}
		}
		return view[Index(n - 1)];
	}

	/// <summary>One actor's sub-pixel position at the current render time.</summary>
	public (double X, double Y) ActorDrawn(int actor)
	{
		if (actor < 0 || actor >= 320 || _count == 0) { return (0, 0); }
		return (Sample(_x, actor, _render), Sample(_y, actor, _render));
	}
}
