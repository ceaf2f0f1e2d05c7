namespace DarkSun.Core.Audio;

// The device id the sound system reads from the config file.
public static class SoundConfig
{
    public const int DefaultDeviceId = 0x78;                   // 120, RCI_ADLIB
    private const int MusicDriverRefusal = 0x71;               // 113

    public static int DeviceId(ReadOnlySpan<byte> file)
    {
        if (file.Length < 10) return DefaultDeviceId;
        // A little-endian id in bytes 8 and 9. A short file, 0, 113 and 0xFFFF all give 120.
        int id = file[8] | file[9] << 8;
        bool unusable = id is 0 or MusicDriverRefusal or 0xFFFF;
        return unusable ? DefaultDeviceId : id;
    }
}
