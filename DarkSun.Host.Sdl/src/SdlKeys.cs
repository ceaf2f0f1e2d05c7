namespace DarkSun.Host.Sdl;

/// <summary>The arrow keys: the scan codes their key words carry in the high byte, and the SDL key symbols the world's keys use.</summary>
internal static class SdlKeys
{
    public const int WordUp = 0x48, WordDown = 0x50, WordLeft = 0x4B, WordRight = 0x4D;
    public const int SdlUp = SdlNative.SdlKeyUp, SdlDown = SdlNative.SdlKeyDown;
    public const int SdlLeft = SdlNative.SdlKeyLeft, SdlRight = SdlNative.SdlKeyRight;
}
