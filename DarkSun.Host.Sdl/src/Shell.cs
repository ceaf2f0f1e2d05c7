/*
 * Defines the launcher's shared vocabulary: the kinds of launcher control, a fixed palette of
 * packed 32-bit colour constants, the two ways the launcher can end, and its three tabs.
 */
namespace DarkSun.Host.Sdl;

enum LauncherKind { Button, Row, Link, Tab, Play }

static class LauncherPalette
{
    /// <summary>
    /// Each colour has FF as its top byte, and only the lower three bytes differ between constants.
    /// </summary>
    public const uint Sand = 0xFF_F2_DD_A8;

    public const uint Ochre = 0xFF_E0_A2_4A;
    public const uint Ink = 0xFF_2E_1B_0E;
    public const uint InkDim = 0xFF_6D_55_35;
    public const uint Rust = 0xFF_8A_24_10;
    public const uint RustHot = 0xFF_B8_39_1A;

    public const uint Good = 0xFF_2F_6A_2A;
    public const uint Bad = 0xFF_A3_2A_1C;

    public const uint CardTop = 0xFF_EB_DA_B0;
    public const uint CardBottom = 0xFF_D8_BE_88;
    public const uint CardEdge = 0xFF_6B_4A_28;
    public const uint PlateEdge = 0xFF_8A_6A_3A;
    public const uint Plate = 0xFF_D7_BD_84;
    public const uint PlateHover = 0xFF_E4_CD_98;
    public const uint PlatePressed = 0xFF_C3_A4_68;

    public const uint Well = 0xFF_F6_EB_CB;

    public const uint Obsidian = 0xFF_2B_18_10;
}

/// <summary>How the launcher ended</summary>
enum LauncherResult { Quit, Play }

enum LauncherTab { General, Sound, Advanced }
