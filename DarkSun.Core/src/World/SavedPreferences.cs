/*
 * Packs the difficulty, the audio settings and the combat animation mode into an 11-byte
 * little-endian block, and unpacks them again.
 */
using System;
using System.Buffers.Binary;

using DarkSun.Core.Audio;

namespace DarkSun.Core.World;

/// <summary>
/// The player preferences a save file records - difficulty, the sound's and the music's volume, their settings and the
/// animation mode - laid out exactly as the file carries them.
/// </summary>
public static class SavedPreferences
{
    /// <summary>
    /// The difficulty is a word at bytes 0 and 1. The volume, effects volume and slider take single
    /// bytes 2 to 4, the sound and music settings are words at 5 and 7, and the animation mode
    /// fills bytes 9 and 10.
    /// </summary>
    public const int Length = 11;
    private const int DifficultyAt = 0x00;
    private const int VolumeAt = 0x02, EffectsVolumeAt = 0x03, SliderAt = 0x04, EffectsAt = 0x05, MusicAt = 0x07, AnimationsAt = 0x09;

    public static byte[] Build(GameWorld world, AudioSettings? audio = null)
    {
        ArgumentNullException.ThrowIfNull(world);
        var bytes = new byte[Length];
        BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(DifficultyAt), (short)world.Difficulty);
        // Without audio settings, bytes 2 to 8 stay zero.
        if (audio is not null)
        {
            bytes[VolumeAt] = audio.Volume;
            bytes[EffectsVolumeAt] = audio.EffectsVolume;
            bytes[SliderAt] = audio.SliderPosition;
            BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(EffectsAt), audio.SoundSetting);
            BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(MusicAt), audio.MusicSetting);
        }
        BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(AnimationsAt), world.CombatState.AnimationMode);
        return bytes;
    }

    public static void Apply(GameWorld world, ReadOnlySpan<byte> frame, AudioSettings? audio = null)
    {
        ArgumentNullException.ThrowIfNull(world);
        if (frame.Length < Length)
        {
            // A frame shorter than 11 bytes changes nothing at all.
            return;
        }
        world.Difficulty = BinaryPrimitives.ReadInt16LittleEndian(frame[DifficultyAt..]);
        world.CombatState.AnimationMode = BinaryPrimitives.ReadInt16LittleEndian(frame[AnimationsAt..]);
        // With no audio settings, only the difficulty and the animation mode are restored.
        audio?.Restore(frame[VolumeAt], frame[EffectsVolumeAt], frame[SliderAt],
            BinaryPrimitives.ReadInt16LittleEndian(frame[EffectsAt..]),
            BinaryPrimitives.ReadInt16LittleEndian(frame[MusicAt..]));
    }
}
