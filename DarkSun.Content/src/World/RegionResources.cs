/*
 * Serves a resource from the base source first, and only on a null result from the current
 * region's archive. That archive is opened through the archives callback and cached until region()
 * returns a different number.
 */
using DarkSun.Core.World;
using DarkSun.Content.Gff;

namespace DarkSun.Content.World;

/// <summary>The base resources, falling back to the selected region's local ones.</summary>
public sealed class RegionResources(IResourceSource baseSource, Func<int> region,
    Func<int, GffArchive> archives) : IResourceSource
{
    private static readonly GffTag Records = GffTag.Parse("RDFF");
    private static readonly GffTag Definition = GffTag.Parse("OJFF");
    private static readonly GffTag Animation = GffTag.Parse("SCMD");
    private int _loaded = -1;
    private GffArchive? _archive;

    public byte[]? Read(ResourceKind kind, int resource)
    {
        byte[]? bytes = baseSource.Read(kind, resource);
        if (bytes is not null)
            return bytes;
        int current = region();
        // _loaded starts at -1, so a region of -1 never opens an archive, and its fallback reads
        // return null.
        if (current != _loaded)
            (_loaded, _archive) = (current, archives(current));
        GffTag type = kind switch
        {
            ResourceKind.Records => Records,
            ResourceKind.Definition => Definition,
            ResourceKind.Animation => Animation,
            _ => default,
        };
        // Resource kinds without a mapped tag fall through to default and return null.
        return type == default ? null : _archive?.ReadChunk(type, resource);
    }
}
