using DarkSun.Core;

namespace DarkSun.Content.Gff;

/// <summary>
/// The set of archives in play: the head of the list, the active archive,
/// the traversal mode and the last error.
/// </summary>
/// <remarks>
/// The active archive starts unset: a fresh manager holds nothing.
/// </remarks>
public sealed class GffArchiveSet
{
    /// <summary>
    /// These codes are stored in LastError; the method itself returns -1 on any failure.
    /// </summary>
    public const int ErrorNoActiveArchive = 12;
    public const int ErrorReadOnly = 30;
    public const int ErrorNoType = 4;
    public const int ErrorSegmentedType = 31;
    public const int ErrorNoChunk = 6;
    public const int ErrorRangeRelease = 8;
    public const int ErrorNoDirectoryRoom = 10;
    public const int ErrorNoRoom = 15;
    public const int ErrorDuplicateId = 29;
    private const int ErrorWrite = 21;

    /// <summary>How a list is walked: overlay-first, master-first or active-only.</summary>
    public int TraversalMode { get; set; } = 1;

    /// <summary>The overlay-most archive; every archive is reachable through previous from it.</summary>
    public OpenGffArchive Head { get; set; }

    /// <summary>The single writable archive.</summary>
    public OpenGffArchive Active { get; set; }

    /// <summary>Error cleared at each operation's start.</summary>
    public int LastError { get; private set; }

    /// <summary>
    /// The next archive to search from <paramref name="cursor"/>, null when
    /// the walk is done.
    /// </summary>
    public OpenGffArchive NextArchive(OpenGffArchive cursor)
    {
        if (cursor == null || TraversalMode == 0)
        {
            return null;
        }
        // Mode 1 follows Previous to the end of the list. Other nonzero modes also follow
        // Previous, but wrap from the end to Head and stop before reaching Active.
        if (TraversalMode == 1)
        {
            return cursor.Previous;
        }
        if (cursor.Previous != null)
        {
            return ReferenceEquals(cursor.Previous, Active) ? null : cursor.Previous;
        }
        return Active == null || ReferenceEquals(Head, Active) ? null : Head;
    }

    /// <summary>
    /// Frees a chunk of the active archive; the bytes are not reclaimed.
    /// </summary>
    public int DeleteChunk(GffTag tag, int id)
    {
        LastError = 0;
        OpenGffArchive active = Active;
        if (active == null)
        {
            return Fail(ErrorNoActiveArchive);
        }
        // Bit value 2 of the archive flags marks it writable.
        if ((active.Flags & 2) == 0)
        {
            return Fail(ErrorReadOnly);
        }
        int type = active.FindType(tag);
        if (type < 0)
        {
            return Fail(ErrorNoType);
        }
        if (active.IsSegmentedType(type))
        {
            return Fail(ErrorSegmentedType);
        }
        int index = active.FindChunk(type, id);
        if (index < 0)
        {
            return Fail(ErrorNoChunk);
        }
        var (offset, length) = active.ChunkRecord(index);
        // The range is released before the record is removed. If the release fails, the chunk
        // keeps its record and can still be found.
        if (active.ReleaseRange(offset, length) != 0)
        {
            return Fail(ErrorRangeRelease);
        }
        active.RemoveChunkRecord(type, index);
        // Header flag 8 makes each change flush at once; without it, changes stay in memory.
        if ((active.Header.Flags & 8u) != 0)
        {
            return active.Flush() ? 0 : Fail(ErrorWrite);
        }
        return 0;
    }

    /// <summary>
    /// Writes a chunk into the active archive.
    /// </summary>
    public int WriteChunk(GffTag tag, int id, ReadOnlySpan<byte> bytes)
    {
        LastError = 0;
        OpenGffArchive active = Active;
        if (active == null)
        {
            return Fail(ErrorNoActiveArchive);
        }
        if ((active.Flags & 2) == 0)
        {
            return Fail(ErrorReadOnly);
        }
        uint need = (uint)bytes.Length;
        // Directory room needed: 12 bytes for a chunk record, plus 8 more below for a new type's
        // tag and count. These match the record sizes the directory encodes.
        uint growth;
        while (true)
        {
            growth = 12;
            int type = active.FindType(tag);
            if (type < 0)
            {
                growth += 8;
            }
            else if (active.IsSegmentedType(type))
            {
                return Fail(ErrorSegmentedType);
            }
            // When the directory is short of room, it is reloaded and the whole check runs again.
            // If the reload fails, this ends with ErrorNoDirectoryRoom.
            if ((uint)active.Capacity < growth)
            {
                if (ReloadDirectory(active) == 0)
                {
                    continue;
                }
                active.MarkChanged();
                return Fail(ErrorNoDirectoryRoom);
            }
            FreeFit fit = active.FindFreeRange(need);
            // Offset 0 means no free range fits; data never starts at 0 because the header sits
            // there.
            if (fit.Offset == 0)
            {
                return Fail(ErrorNoRoom);
            }
            long position = type < 0 ? 0 : active.FindInsertPosition(type, id);
            if (position < 0)
            {
                return Fail(ErrorDuplicateId);
            }
            if (!active.WriteData(fit.Offset, bytes))
            {
                return Fail(ErrorWrite);
            }
            if (type < 0)
            {
                active.InsertTypeRecord(tag, id, fit.Offset, need);
            }
            else
            {
                active.InsertChunkRecord(type, position, id, fit.Offset, need);
            }
            active.MarkChanged();
            // The range leaves the free list only after the data has been written.
            active.TakeRange(fit, need);
            if ((active.Header.Flags & 8u) != 0)
            {
                return active.Flush() ? 0 : Fail(ErrorWrite);
            }
            return 0;
        }
    }

    /// <summary>
    /// Reloads the active archive's directory.
    /// </summary>
    public int ReloadDirectory(OpenGffArchive archive)
    {
        int result = archive.Reload();
        return result != 0 ? Fail(result) : 0;
    }

    private int Fail(int error)
    {
        LastError = error;
        return -1;
    }
}
