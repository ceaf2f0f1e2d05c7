namespace DarkSun.Presentation;

/// <summary>
/// The fixed chrome of a switch: the frame bitmap and the name plate, and
/// nothing else. The screen-specific art and text stays on the engine side.
/// </summary>
public sealed class InterfacePanelDraw(InterfaceFrame frame, NamePlate plate, InterfacePanels panels)
{
	/// <summary>
	/// ASM:2B21:0A20-0A39 (code.txt:219369-219375): DrawBitmap(frame, 10,
	/// 10, both), then the name plate when bmpPartyMode is neither 0 nor 1;
	/// no transition, no remaining-time read-out.
	/// </summary>
	public void Draw(short surface, short both)
	{
		// Redraws the frame InterfaceFrame last recorded, which is 0 before any draw.
		frame.Draw(surface, (short)frame.Frame, both);
		// The plate follows PartyMode, which comes from PartyModeSource when that is set.
		if (panels.PartyMode is not 0 and not 1)
			plate.Draw(surface, both);
	}
}
