using DarkSun.Content;
using DarkSun.Content.Gff;
using DarkSun.Core.Audio;
using DarkSun.Core.Audio.Fm;

namespace DarkSun.Host.Sdl;

/// <summary>
/// The audio resources of the installation: samples, sequences and music from the GFF archives.
/// </summary>
internal sealed class GffSoundResources : ISoundResources
{
    private readonly GffArchive[] _archives;

    public GffSoundResources(params GffArchive[] archives)
    {
        _archives = archives;
    }

    /// <summary>
    /// Opens the archives the sound code reads, when the installation has them.
    /// </summary>
    public static GffSoundResources Open(string folder)
    {
        List<GffArchive> archives = [];

        // RESOURCE.GFF is searched before CINE.GFF, so a chunk present in both is read from
        // RESOURCE.GFF. A missing archive is skipped, so none at all is allowed.
        foreach (string name in new[] { "RESOURCE.GFF", "CINE.GFF" })
        {
            GffArchive? archive = GameFiles.TryOpen(folder, name);

            if (archive is not null)
            {
                archives.Add(archive);
            }
        }

        return new GffSoundResources([.. archives]);
    }

    public byte[]? Read(string type, int id)
    {
        GffTag tag = GffTag.Parse(type);

        // The first archive holding the chunk wins. Null when none has it, which is always the
        // case with no archives.
        foreach (GffArchive archive in _archives)
        {
            byte[]? bytes = archive.ReadChunk(tag, id);

            if (bytes is not null)
            {
                return bytes;
            }
        }

        return null;
    }
}
