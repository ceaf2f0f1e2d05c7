namespace DarkSun.Core.World;

// The animation cache: references, loaded resource numbers, headers and command streams per slot.
public sealed class AnimationCache
{
    readonly IResourceSource resources;
    readonly IAnimationGates gates;
    public const int Slots = 64;
    public const int HeaderSize = 72;
    public const short Automatic = -32768; // 0x8000
    private const byte Saturated = 255; // reference counts saturate at 0xFF

    public AnimationCache(IResourceSource resources, IAnimationGates gates)
    {
        this.resources = resources;
        this.gates = gates;
        // Attaching itself lets the command walk reach the cache through the animations.
        if (gates is ActorAnimations engine)
            engine.Cache = this;
    }

    readonly byte[] _references = new byte[Slots];
    readonly ushort[] _resource = new ushort[Slots];
    readonly byte[][] _commands = new byte[Slots][];
    readonly ushort[] _commandCount = new ushort[Slots];
    readonly byte[] _headers = new byte[Slots * HeaderSize];

    public byte[] Headers => _headers;
    public int References(int slot) => _references[slot];
    public int Resource(int slot) => _resource[slot];
    public byte[] Commands(int slot) => _commands[slot];
    public int CommandCount(int slot) => _commandCount[slot];
    public ushort Selector(int slot, int entry) =>
        System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(_headers.AsSpan(slot * HeaderSize + entry * 2));

    internal void Set(int slot, byte references, ushort resource, byte[] commands, ushort commandCount)
    {
        _references[slot] = references;
        _resource[slot] = resource;
        _commands[slot] = commands;
        _commandCount[slot] = commandCount;
    }

    // A resource already loaded in a slot gains a reference there; otherwise it loads into a
    // free slot, or into the slot given.
    public short Acquire(ushort resource, short slot = Automatic)
    {
        if (!gates.CommandsEnabled || !gates.ResourcesEnabled)
            return Failure(resource);
        if (slot == Automatic)
        {
            for (int s = 0; s < Slots; s++)
            {
                if (_resource[s] == resource)
                {
                    // A count already at 255 fails rather than wrapping to 0.
                    if (_references[s] == Saturated) return Failure(resource);
                    _references[s]++;
                    // A loaded match anywhere in the table wins over any free slot the scan has
                    // found.
                    return (short)s;
                }
                if (_references[s] == 0) slot = (short)s;   // the last free entry the scan finds
            }
        }
        if (slot == Automatic) return Failure(resource);
        _commands[slot] = null;         // a failed reload leaves null
        var bytes = resources.Read(ResourceKind.Animation, resource);
        if (bytes == null || bytes.Length < HeaderSize)
            return Failure(resource);
        // Resource sizes are limited to 0x7FFF bytes.
        if (bytes.Length > 0x7FFF) throw new Scripting.ScriptFatalException(
            $"Animation resource {resource} has {bytes.Length} bytes, more than the original's 16-bit sizes hold.");
        _resource[slot] = resource;
        // The count is incremented, not reset, so an explicitly given slot keeps any references it
        // already held.
        _references[slot]++;
        // The first 72 bytes are the header; the rest are 8-byte command records.
        bytes.AsSpan(0, HeaderSize).CopyTo(_headers.AsSpan(slot * HeaderSize));
        _commands[slot] = bytes[HeaderSize..];
        // Bytes past the last whole record are dropped; for example, 72 + 85 bytes gives 10
        // commands.
        _commandCount[slot] = (ushort)((bytes.Length - HeaderSize) >> 3);
        return slot;
    }
    // Empties the whole table.
    public void Clear()
    {
        Array.Clear(_references);
        Array.Clear(_resource);
        Array.Clear(_commands);
        Array.Clear(_commandCount);
        Array.Clear(_headers);
    }
    // Releases one reference of the slot; slot 0 keeps its count.
    public void Release(int slot)
    {
        if (slot >= Slots)
            throw new Scripting.ScriptFatalException($"Animation slot {slot} lies outside the cache.");
        // Nothing changes while commands are disabled, and the count never goes below zero here.
        if (gates.CommandsEnabled && slot > 0 && _references[slot] > 0)
            _references[slot]--;
    }
    // One reference less; at zero the slot's resource and commands go.
    public void Drop(int slot)
    {
        if ((uint)slot >= Slots)
            throw new Scripting.ScriptFatalException($"Animation slot {slot} lies outside the cache.");
        // A drop at count 0 wraps to 255, and the slot keeps its resource.
        _references[slot] = unchecked((byte)(_references[slot] - 1));
        if (_references[slot] == 0)
        {
            _resource[slot] = 0;
            _commands[slot] = null;
            _commandCount[slot] = 0;
        }
    }
    // Failure: the negated resource number; no resource: -0x8000.
    private static short Failure(ushort resource) => resource == 0 ? Automatic : (short)-resource;
}
