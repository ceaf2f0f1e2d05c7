using DarkSun.Core.Frontend;

namespace DarkSun.Presentation;

/// <summary>
/// BmpPartyMode's palette table applied to a runtime: ASM 1F46, rows of
/// eleven indexes: modes 0..N, slot +0 colour 5, +1 colour 4, +2 colour 6,
/// +3 the text remap, +4 RGBTBL[19]. The rows are guarded at their zero
/// block (ASM 1F6A), modes 7-10, the sensitivity screens. The remap is
/// expressed against the original table's row 0 text colour 20, so it must
/// be applied once per switch, not on top of an earlier mode.
/// </summary>
public static class InterfaceModes
{
	/// <summary>The byte the remap moves: the engine's default text colour.</summary>
	private const byte BodyColour = 20;

	/// <summary>
	/// The table's fixed columns (ASM 1F46, code.txt 218781): colours 7, 8,
	/// 3, 2, 0, 1. Row 0 is later overridden by the engine's SetFontColors
	/// (88F4) with colour 5 = 254, 2B84 = 179, 6 = 32; the one visible user
	/// is the outer rim of the shrunken "AL" safety icon.
	/// </summary>
	private static readonly (short Colour, short Palette)[] Common =
	[
		(7, 0), (8, 52), (3, 29), (2, 24), (0, 18), (1, 20)
	];

	/// <summary>
	/// The per-mode columns (colours 5, 4, 6, 9, 19).
	/// </summary>
	private static readonly short[][] Modes =
	[
		[45,  77,  22,  47,  17],   // 0 main menu
		[19,  77,  23,  16,  26],   // 1 commands
		[254, 17,  17,  17,  25],   // 2 party
		[27,  47,  25,  77,  17],   // 3 inventory
		[17,  77,  22,  77,  29],   // 4 spells
		[129, 77,  187, 47,  150]   // 5 PSI, PSI grid
	];

	public static void Apply(int mode, GuiColors colours, TextContext text)
	{
		ArgumentNullException.ThrowIfNull(colours);
		ArgumentNullException.ThrowIfNull(text);

		// Mode 0 sets only colour 5; the fixed columns and the font remap are left as they were.
		if (mode == 0)
		{
			// SwitchInterface (code.txt 271042-271060): "if (bmpPartyMode ==
			// 0) SetTextColour(254)" runs before the BmpPartyMode(0) call at
			// 271128, so it wins and the chrome's numbers and filenames are
			// colour 254.
			colours.Set(5, 254);
			return;
		}

		// Modes outside 1..6 change nothing.
		if (mode is < 1 or > 6)
			return;

		foreach (var (colour, palette) in Common)
			colours.Set(colour, palette);

		// The row is mode - 1, so mode 3 uses the row labelled 2.
		short[] row = Modes[mode - 1];
		colours.Set(5, row[0]);
		colours.Set(4, row[1]);
		colours.Set(6, row[2]);
		colours.Set(9, row[3]);
		// Replaces the context's font with one remapping colour 20 to the row's fifth column.
		text.Font = text.Font.Remap(BodyColour, (byte)row[4]);
	}
}
