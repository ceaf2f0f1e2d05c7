using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DarkSun.Content.Gff;

namespace DarkSun.Persistence;

/// <summary>
/// A parsed save archive: the mutable banks the root carries as `SAVE` chunks, the caption,
/// and every other root-level chunk kept verbatim.
/// </summary>
public sealed class SaveGame
{
    /// <remarks>
    /// The archive this save was read from, if any — see <see cref="InPlace"/>.
    /// </remarks>
    private readonly GffArchive? _source;

    /// <param name="banks">
    /// The mutable regions, keyed by bank number.
    /// </param>
    /// <param name="caption">
    /// The save's name, `STXT` id `1`, kept as-is; <see cref="CaptionText"/> trims the padding
    /// for display.
    /// </param>
    /// <param name="others">
    /// Every root-level chunk other than `SAVE` and `STXT`.
    /// </param>
    /// <param name="typeOrder">
    /// The root's type list, in order — repacking keeps it.
    /// </param>
    public SaveGame(IReadOnlyDictionary<int, SaveBank> banks, byte[]? caption,
        IReadOnlyList<SaveChunk> others, IReadOnlyList<GffTag> typeOrder,
        uint headerFlags, uint headerExtra, GffArchive? source = null)
    {
        // The collections are held as given, not copied. The With methods build new ones rather
        // than changing these.
        _source = source;
        TypeOrder = typeOrder ?? throw new ArgumentNullException(nameof(typeOrder));
        Banks = banks ?? throw new ArgumentNullException(nameof(banks));
        Caption = caption;
        Others = others ?? throw new ArgumentNullException(nameof(others));
        HeaderFlags = headerFlags;
        HeaderExtra = headerExtra;
    }

    /// <summary>The root-level chunks that are neither banks nor the caption, in file order.</summary>
    public IReadOnlyList<SaveChunk> Others { get; }
    /// <summary>The root's type list, in order — repacking keeps it; see the constructor.</summary>
    public IReadOnlyList<GffTag> TypeOrder { get; }
    /// <summary>The root header's flags.</summary>
    public uint HeaderFlags { get; }
    /// <summary>The root header's extra value.</summary>
    public uint HeaderExtra { get; }
    /// <summary>The mutable regions, by bank number.</summary>
    public IReadOnlyDictionary<int, SaveBank> Banks { get; }
    /// <summary>The save's caption — `STXT` id `1` — kept as-is: what is written back is what the disk said.</summary>
    public byte[]? Caption { get; }

    /// <summary>The caption as text — Latin-1, trailing padding removed; null without one.</summary>
    public string? CaptionText =>
        Caption == null ? null : System.Text.Encoding.Latin1.GetString(Caption).TrimEnd('\0');

    /// <summary>The container identifier the `SAVE` banks live under.</summary>
    public static readonly GffTag SaveType = GffTag.Parse("SAVE");
    /// <summary>The container identifier the caption lives under.</summary>
    public static readonly GffTag CaptionType = GffTag.Parse("STXT");
    /// <summary>The caption's size in bytes.</summary>
    public const int CaptionLength = 45;
    /// <summary>The caption's chunk id in the root.</summary>
    public const int CaptionId = 1;

    /// <summary>Reads a save's archive.</summary>
    /// <param name="archive">A parsed root archive.</param>
    public static SaveGame Read(GffArchive archive)
    {
        ArgumentNullException.ThrowIfNull(archive);
        // Sorted by bank, then block, so the banks come out in ascending order. A repeated chunk
        // id overwrites the earlier block.
        var raw = new SortedDictionary<int, SortedDictionary<int, byte[]>>();
        foreach (var chunk in archive.Chunks(SaveType))
        {
            // Without this check, id 0 would land in bank 0, block 0, because (0 - 1) / 60
            // truncates to 0 and (0 - 1) % 60 is -1.
            if (chunk.Id < 1)
                throw new InvalidDataException($"SAVE chunk id {chunk.Id} is not 60 * bank + block.");
            // Ids count from 1, with sixty blocks per bank. Id 60 is bank 0 block 60, id 61 is
            // bank 1 block 1, and id 125 is bank 2 block 5.
            int bank = (chunk.Id - 1) / 60, block = (chunk.Id - 1) % 60 + 1;
            if (block > SaveBlocks.BlocksIn(bank))
                throw new InvalidDataException($"Bank {bank} has no block {block} (SAVE/{chunk.Id}).");
            if (!raw.TryGetValue(bank, out var blocks))
                raw[bank] = blocks = new SortedDictionary<int, byte[]>();
            blocks[block] = archive.Read(chunk).ToArray();
        }
        // Null where the archive has no caption chunk. Only id 1 is read; other STXT chunks are
        // dropped, since the others below exclude the whole type.
        var caption = archive.ReadChunk(CaptionType, CaptionId);
        // Ordered by offset across all types, so the list follows the file layout rather than the
        // type list.
        var others = archive.Types
            .Where(t => t.Tag != SaveType && t.Tag != CaptionType)
            .SelectMany(t => archive.Chunks(t.Tag))
            .OrderBy(c => c.Offset)                                   // file order
            .Select(c => new SaveChunk(c.Type, c.Id, archive.Read(c).ToArray()))
            .ToList();
        // The type order still lists SAVE and STXT, so a packed rebuild keeps their place among
        // the other types.
        return new SaveGame(
            banks: raw.ToDictionary(b => b.Key, b => new SaveBank(b.Key, b.Value)),
            caption: caption,
            others: others,
            typeOrder: archive.Types.Select(t => t.Tag).ToList(),
            headerFlags: archive.Header.Flags,
            headerExtra: archive.Header.Extra,
            source: archive);
    }

    /// <summary>A copy with one bank replaced — mutation gives a new save; the loaded one is never touched.</summary>
    public SaveGame WithBank(SaveBank bank)
    {
        ArgumentNullException.ThrowIfNull(bank);
        // A bank number not yet present is added rather than replaced.
        var banks = new Dictionary<int, SaveBank>(Banks) { [bank.Number] = bank };
        return new SaveGame(banks, Caption, Others, TypeOrder,
            HeaderFlags, HeaderExtra, _source);
    }

    /// <summary>
    /// A copy with these chunks — a chunk with the same type and id as an existing one
    /// replaces it where it stood, one without is appended at the end, and a type the
    /// type list does not know is added at its end. The receiver is untouched, as
    /// with <see cref="WithBank"/>.
    /// </summary>
    public SaveGame WithOthers(IEnumerable<SaveChunk> chunks)
    {
        ArgumentNullException.ThrowIfNull(chunks);
        // Working copies, so the receiver's lists stay as they were.
        var others = Others.ToList();
        var types = TypeOrder.ToList();
        foreach (var chunk  in chunks)
        {
            // Matched by type and id. If the input repeats a key, the later chunk replaces the
            // earlier one, which is already in the list.
            int at = others.FindIndex(o => o.Type == chunk.Type && o.Id == chunk.Id);
            if (at >= 0) others[at] = chunk; else others.Add(chunk);
            if (!types.Contains(chunk.Type)) types.Add(chunk.Type);
        }
        return new SaveGame(Banks, Caption, others, types,
            HeaderFlags, HeaderExtra, _source);
    }

    /// <summary>
    /// A copy with this caption, stored as `STXT` id <see cref="CaptionId"/>. The receiver is
    /// untouched, as with <see cref="WithBank"/>.
    /// </summary>
    /// <remarks>The length is always <see cref="CaptionLength"/>.</remarks>
    public SaveGame WithCaption(byte[] caption)
    {
        ArgumentNullException.ThrowIfNull(caption);
        // Padded with terminators or cut off — the caption always has its full length.
        var field = new byte[CaptionLength];
        // Math.Min keeps the copy within the source. A 60-byte caption keeps its first 45 bytes,
        // and a 10-byte one is followed by 35 zero bytes.
        caption.AsSpan(0, Math.Min(caption.Length, CaptionLength)).CopyTo(field);
        return new SaveGame(Banks, field, Others, TypeOrder,
            HeaderFlags, HeaderExtra, _source);
    }

    /// <summary>Serializes the whole archive — a parsed one keeps its bytes and the chunks land in place; otherwise the root is packed.</summary>
    public GffArchive ToArchive() => InPlace() ?? Packed();

    /// <summary>
    /// The in-place overlay: where the save was read from an archive that holds exactly the
    /// chunks it carries, each at its original length, the archive's bytes are kept and every
    /// chunk is written over its original position. Null otherwise — then <see cref="Packed"/>.
    /// </summary>
    private GffArchive? InPlace()
    {
        // A save built without a source always packs.
        if (_source == null) return null;
        var wanted = Chunks().ToList();
        var placed = new List<(GffChunk At, byte[] Bytes)>(wanted.Count);
        foreach (var (type, id, bytes) in wanted)
        {
            // Packing is forced by a chunk the source lacks, such as one appended by WithOthers,
            // or by any change in length.
            if (!_source.TryFind(type, id, out var at) || at.Length != bytes.Length) return null;
            placed.Add((at, bytes));
        }
        // Every chunk of the source must be accounted for.
        if (placed.Count != _source.Types.Sum(t => _source.Chunks(t.Tag).Count())) return null;
        // A copy of the source bytes. Only chunk data is overwritten, and no offset or length
        // changes, so the header and index still hold.
        var bytes_ = _source.ToBytes();
        foreach (var (at, replacement) in placed) replacement.CopyTo(bytes_, (int)at.Offset);
        // Reparsed so the result reads the new bytes.
        return GffArchive.Parse(bytes_);
    }

    /// <summary>Every chunk the save carries: the parse's others, one chunk per block, the caption.</summary>
    private IEnumerable<(GffTag Type, int Id, byte[] Bytes)> Chunks()
    {
        foreach (var chunk in Others) yield return (chunk.Type, chunk.Id, chunk.Bytes);
        // Banks by number, then blocks by block number, so the order does not depend on how the
        // dictionaries enumerate.
        foreach (var bank in Banks.Values.OrderBy(b => b.Number))
            foreach (var (block, bytes) in bank.Blocks.OrderBy(b => b.Key))
                yield return (SaveType, SaveBlocks.ChunkId(bank.Number, block), bytes);
        // A save without a caption writes none.
        if (Caption != null) yield return (CaptionType, CaptionId, Caption);
    }

    /// <summary>Packs the archive from nothing, keeping the root's header values and type order.</summary>
    private GffArchive Packed()
    {
        var builder = new GffBuilder();
        foreach (var (type, id, bytes) in Chunks()) builder.Add(type, id, bytes);
        return builder.Build(HeaderFlags, HeaderExtra, TypeOrder);
    }
}
