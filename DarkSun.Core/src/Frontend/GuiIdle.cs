/*
 * Paces the caret blink. Idle polls the clock and calls Tick once 24 units have passed. Tick
 * counts calls and blinks when a box holds the caret and the masked count is zero; for example,
 * Mask 3 blinks every fourth tick.
 */
namespace DarkSun.Core.Frontend;

public sealed class GuiIdle(GuiEboxHighlight highlight, HighlightBlink blink, Func<uint> clock)
{
	public const uint ClockInterval = 24;
	private readonly GuiEboxHighlight _highlight = highlight ?? throw new ArgumentNullException(nameof(highlight));
	private readonly HighlightBlink _blink = blink ?? throw new ArgumentNullException(nameof(blink));
	private readonly Func<uint> _clock = clock ?? throw new ArgumentNullException(nameof(clock));

		public uint TickCounter { get; set; }
		public uint Mask { get; set; }
		public uint LastClock { get; set; }

	public void Tick()
	{
		TickCounter++;
		if (_highlight.Box is not null && (TickCounter & Mask) == 0)
		{
			_blink.Tick();
		}
	}

	public void Idle()
	{
		uint now = _clock();
		// Unsigned subtraction handles clock wraparound: a LastClock of 0xFFFFFFF0 and a now of 8
		// differ by 24.
		if (now - LastClock >= ClockInterval)
		{
			Tick();
			LastClock = now;
		}
	}
}
