namespace DarkSun.Core.Audio.Fm;

/// <summary>The FM timbre bank a standard MIDI file asks for: per entry a patch and a bank number and the
/// offset of a fourteen-byte voice — its size, transpose, the modulator's five registers, the feedback byte
/// and the carrier's five.</summary>
public sealed class AilTimbreBank
{
    private const int EntryBytes = 6;
    private const int Terminator = 0xFF;
    private const int VoiceBytes = 14;

    private readonly Dictionary<(int Bank, int Patch), FmTimbre> _timbres = [];

    public static AilTimbreBank Parse(byte[] file)
    {
        var bank = new AilTimbreBank();
        // Entries are six bytes: patch, bank, then a four-byte offset to the voice. Reading stops
        // at a bank byte of 0xFF or at the last whole entry.
        for (var offset = 0; offset + EntryBytes <= file.Length; offset += EntryBytes)
        {
            var patch = file[offset];
            var bankNumber = file[offset + 1];
            if (bankNumber == Terminator) break;
            // An offset above int range turns negative here and is skipped by the check below.
            var data = (int)BitConverter.ToUInt32(file, offset + 2);
            if (data < 0 || data + VoiceBytes > file.Length) continue;
            var size = BitConverter.ToUInt16(file, data);
            // Only a size field of exactly fourteen is accepted; other voices are dropped.
            if (size != VoiceBytes) continue;

            var at = data + 2;
            // A repeated bank and patch keeps the last voice read.
            bank._timbres[(bankNumber, patch)] = new FmTimbre(
                (sbyte)file[at],
                [file[at + 1], file[at + 2], file[at + 3], file[at + 4], file[at + 5]],
                file[at + 6],
                [file[at + 7], file[at + 8], file[at + 9], file[at + 10], file[at + 11]]);
        }

        return bank;
    }

    public int Count => _timbres.Count;

    public FmTimbre? Find(int bank, int patch) => _timbres.GetValueOrDefault((bank, patch));
}
