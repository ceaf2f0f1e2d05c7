using DarkSun.Core.Objects;
using DarkSun.Core.Text;
using DarkSun.Core.World;

namespace DarkSun.Core.Scripting;

/// <summary>
/// The original message and item-use scripts: everything short of spells and of the calls that
/// reach into objects, text, and the world. Fatal conditions quit the script, or abandon the
/// whole run when there is no script to return to.
/// </summary>
public sealed class ScriptMachine : IScriptEvaluation, IInstructionStream
{
    public const int Gpl = 1;
    public const int Mas = 2;

    /// <summary>The IP ring is deep enough for this build's recursion.</summary>
    public const int RingSize = 50;

    /// <summary>Global calls nest at most this deep: 16 chunk numbers are saved.</summary>
    public const int MaxContexts = 16;

    /// <summary>
    /// Block depths rise before their checks, so If levels run 1 to 31 and Compare levels 1 to 7.
    /// </summary>
    internal const int MaxIfDepth = 32;
    internal const int MaxCompareDepth = 8;
    /// <summary>
    /// GetParams takes at most this many operands, and BoxTrigger uses seven.
    /// </summary>
    internal const int ParamCount = 8;

    /// <summary>One reentrant call may ride on top of the one in progress.</summary>
    private const int ParamFrames = 2;

    /// <summary>The highest opcode the handler table holds.</summary>
    private const byte LastOpcodeNumber = 128;

    private const byte MenuEnd = 74;
    private const int MaxMenuItems = 25;
    private const int MasterScript = 99;
    private const int MaxFields = 32;
    private const int LastReservedObject = 3;

    private const int NoDamage = 32767;
    private const int InputBytes = 40;
    private const int NumberBytes = 79;
    private const int NameSlotReferences = 32768;
    private const int NoAward = 32767;
    private const int AllItems = 32767;
    private const int NoDrop = 32767;
    private const byte SearchNext = 83;
    private const int SearchPathWords = 16;
    private const int SetvarStringBytes = 10;

    private static readonly byte[] UnimplementedOpcodes =
    {
        0x26, 0x4A, 0x4C, 0x4D, 0x4E, 0x53, 0x55, 0x56, 0x57, 0x60, 0x71, 0x72, 0x73, 0x74, 0x75
    };

    private readonly IScriptLibrary _library;
    private readonly IScriptObjects _objects;
    private readonly IScriptText _text;
    private readonly IScriptWorld _world;
    private readonly Func<int> _rand;
    private int _slot;
    private int _ifDepth;
    private int _compareDepth;
    private int _contextDepth;
    private ScriptCode? _code;
    private (int Chunk, int Type) _active;
    private long _executed;
    /// <summary>
    /// One entry per opcode from 0 to 128, and Dispatch keeps bytes above 128 out of the table.
    /// </summary>
    private readonly Action?[] _handlers = new Action?[LastOpcodeNumber + 1];
    private readonly int[] _ring = new int[RingSize];
    private readonly int[] _savedIfDepth = new int[RingSize];
    private readonly int[] _savedCompareDepth = new int[RingSize];
    private readonly int[] _contextChunks = new int[MaxContexts];
    private readonly int[] _contextTypes = new int[MaxContexts];

    /// <summary>One byte per nesting level; the original stored longs in the frame.</summary>
    private readonly byte[] _ifTruth = new byte[MaxIfDepth];
    private readonly bool[] _caseMatched = new bool[MaxCompareDepth];

    /// <summary>Saved value per Compare nesting level; one global in the original.</summary>
    private readonly int[] _compareValues = new int[MaxCompareDepth];

    private readonly int[] _params = new int[ParamCount];
    private readonly ScriptCell[] _parameterCells = new ScriptCell[ParamCount];
    private readonly Stack<(int[] Params, ScriptCell[] Cells)> _paramFrames = new();
    private ScriptCell _resultCell = ScriptCell.Accumulator;

    public ScriptMachine(IScriptLibrary library, ScriptHost host, ScriptVariables? variables = null)
    {
        _library = library ?? throw new ArgumentNullException(nameof(library));
        ArgumentNullException.ThrowIfNull(host);
        _objects = host.Objects;
        _text = host.Text;
        _world = host.World;
        _rand = host.Rand;
        Memory = new ScriptMemory(host.Names, variables ?? new ScriptVariables())
        {
            InlineText = _objects.InlineText,
            InlineMemory = _objects.InlineMemory
        };
        RegisterHandlers();
    }

    public ScriptMemory Memory { get; }
    public ScriptVariables Variables => Memory.Variables;
    public IScriptNames Names => Memory.Names;
    public int Accumulator => Memory.Accumulator;
    public bool Stopped { get; private set; }
    public int InScript { get; private set; }
    public bool Traced { get; private set; }
    public bool ZeroFollowsString { get; set; }
    public bool LockDoor { get; private set; }
    public byte LastOpcode { get; private set; }

    public int Ip
    {
        get => _ring[_slot];
        // Stored as an unsigned 16-bit value, so IPs wrap: -1 is kept as 65535, and 65535 + 1
        // becomes 0.
        set => _ring[_slot] = (ushort)value;
    }

    /// <summary>
    /// One byte of this script's code, advancing the IP: the instruction stream,
    /// for native hosts.
    /// </summary>
    public byte ReadByte()
    {
        byte value = Peek(0);
        AdvanceIp();
        return value;
    }

    /// <summary>One byte of this script's code, without advancing: the work buffer, for a
    /// dedicated handler's shape checks.</summary>
    public byte Peek(int ahead) =>
        (_code ?? throw new ScriptFatalException("No script chunk is loaded.")).At(Ip + ahead);

    /// <summary>How far one run of this machine may go before it is abandoned; null means no
    /// limit. The original trusted its bytecode; a test does not.</summary>
    public long? InstructionLimit { get; set; }
    public long Executed => _executed;

    /// <summary>Runs entered while this one was running: calls reentered from a handler, such as
    /// a check firing an attack menu that fires a check.</summary>
    public int RunDepth { get; private set; }

    /// <summary>The reentered run's script, and where control had reached when it began: the
    /// script the caller is suspended in.</summary>
    public Action<NestedRun>? NestedRunStarted { get; set; }

    public void Run(int chunk, int entry, int type)
    {
        bool nested = RunDepth > 0;
        // The caller's chunk, context depth, slot and IP are reported before the resets below
        // overwrite them.
        if (nested)
            NestedRunStarted?.Invoke(new NestedRun(
                chunk, entry, type, _code is null ? 0 : _active.Chunk, _contextDepth, _slot, _ring[_slot]));

        RunDepth++;
        try
        {
            Memory.ClearLocals();
            Stopped = false;
            InScript = Gpl;
            Traced = false;
            LockDoor = false;
            _contextDepth = 0;
            _slot = 0;
            _ifDepth = 0;
            _compareDepth = 0;
            // A reentered run keeps counting from the outer run's total, so one limit covers the
            // outer run and every run it reenters.
            if (!nested)
                _executed = 0;

            Execute(chunk, entry, type, _slot);
            // Cleared again on return, so a run reentered from a handler hands control back to its
            // caller's loop without stopping it.
            Stopped = false;
        }
        finally
        {
            // Runs even when a fatal or limit exception leaves the run, so RunDepth stays
            // balanced.
            RunDepth--;
        }
    }

    /// <summary>
    /// Runs until the callee that entered this context finishes: the callee's ReturnLocal has
    /// brought _slot back to depth, or the script stops. The callee's context is set here.
    /// A fatal SetContext, whose Fatal handler declines to stop, must not run the code the
    /// failed load left behind.
    /// </summary>
    public void Execute(int chunk, int entry, int type, int depth)
    {
        if (chunk == 0 || Stopped)
            return;

        SetContext(chunk, entry, type);
        // The loop ends only once _slot falls below depth or the script stops. A ReturnLocal that
        // lands exactly on depth keeps it going.
        while (_slot >= depth && !Stopped)
        {
            // When InstructionLimit is null the lifted comparison is false, so the count never
            // trips. With a limit of N, exactly N instructions run and the next one throws before
            // it is dispatched.
            if (++_executed > InstructionLimit)
                throw new ScriptLimitException(
                    $"The script ran past its limit of {InstructionLimit} instructions.");

            Dispatch(LatchByte());
        }
    }

    /// <summary>
    /// A predicate reaching its handler. The parameters in progress are saved around the
    /// call and restored on return.
    /// </summary>
    public void RunForResult(byte opcode)
    {
        // Only two saved frames are allowed, so a third nested predicate call is fatal.
        SaveParams();
        LastOpcode = opcode;
        Dispatch(opcode);
        RestoreParams();
    }

    /// <summary>The parameter frames CheckParams uses: the evaluated operands and their cells,
    /// copied aside when a nested run would clobber them and restored when this run returns.</summary>
    internal void SaveParams()
    {
        if (_paramFrames.Count >= ParamFrames)
            throw new ScriptFatalException("Script parameter frames overflow.");
        // Cloned so that the nested call's GetParams writes into the live buffers without touching
        // the saved copy.
        _paramFrames.Push(((int[])_params.Clone(), (ScriptCell[])_parameterCells.Clone()));
    }

    internal void RestoreParams()
    {
        if (_paramFrames.Count is 0)
            throw new ScriptFatalException("Script parameter frames underflow.");
        var (saved, cells) = _paramFrames.Pop();
        saved.CopyTo(_params, 0);
        cells.CopyTo(_parameterCells, 0);
    }

    /// <summary>
    /// An inline string: the party leader's name string, raw bytes, or packed text.
    /// </summary>
    public void ReadString()
    {
        byte[] into = Memory.StringBuffer;
        // Any other tag byte leaves both the IP and the buffer untouched.
        switch (Peek(0))
        {
            case 1:
            {
                Ip++;
                byte[] prefix = System.Text.Encoding.Latin1.GetBytes(
                    OriginalText.Get(OriginalMessage.NameStringPrefix));
                byte[] name = _objects.NameString(Names.Read(ScriptNameSlot.SelectedObject));
                byte[] joined = new byte[prefix.Length + name.Length];
                int at = 0;
                prefix.CopyTo(joined.AsSpan(at));
                at += prefix.Length;
                name.CopyTo(joined.AsSpan(at));
                // The overflow test below is >= because the terminator needs one byte past the
                // text, so a joined string as long as the buffer is refused.
                // A name that does not fit would silently replace a neighbour -- refused.
                if (joined.Length >= into.Length)
                    throw new ScriptFatalException("Script name string overflows the string buffer.");
                joined.CopyTo(into, 0);
                into[joined.Length] = 0;
                return;
            }
            case 2:
                Ip++;
                ScriptText.ReadBytes(this, into);
                return;

            case 5:
                Ip++;
                // When Unpack returns false, the flag records whether a zero byte follows. The
                // Zero handler then passes over that one byte as the string's end instead of
                // stopping.
                if (!ScriptText.Unpack(this, into))
                    ZeroFollowsString = Peek(0) is 0;
                return;
        }
    }

    /// <summary>
    /// A complex reference -- name slot or object search -- to its value, and to the cell
    /// it names when the field is a mor value.
    /// </summary>
    public (int Value, ScriptCell? Cell) ReadComplex()
    {
        (int Object, byte[] Fields)? reference = ReadComplexReference();
        byte[] fields = reference?.Fields ?? Array.Empty<byte>();
        // Read before the field-address check below, which therefore sees the state this read
        // leaves. A missing reference reads nothing and still faces that check.
        int value =
                   reference is var (obj, _)
                       ? _objects.Read(obj, fields)
                       : 0;

        // Without a field address the script stops and the read has no destination.
        if (!_objects.FieldAddressSet)
        {
            if (Fatal is null)
                throw new ScriptFatalException(
                    "Script read an object field before any field access succeeded.");
            Fatal(SetStop);
            return (value, null);
        }

        if (reference is null)
            return (0, null);

        // A word field of kind 0x80 or above -- object names, inventory references, objects
        // in the world -- is a mor value: a destination for a later Set or Search.
        if (value is 0 || fields.Length is 0 ||
            _objects.FieldType(fields[^1]) < 0x80)
            return (value, null);

        return (value, new ScriptCell(CellKind.ObjectText, value));
    }

    /// <summary>
    /// The reference itself: the object it names and the field path.
    /// </summary>
    private (int Object, byte[] Fields)? ReadComplexReference()
    {
        // Below 0x8000 the word is an external id, searched as its negative, so word 5 looks up
        // -5. From 0x8000 up, the low 15 bits name a name slot, so 0x8002 is slot 2.
        int tag = ((IInstructionStream)this).ReadWordBe();
        int obj;
        if (tag < NameSlotReferences)
            obj = _objects.Find(-tag);
        else if (ScriptNameSlot.HoldsObject(tag & 0x7FFF))
            obj = (short)Names.Read(tag & 0x7FFF);
        else
            return null;
        // Reached only with an object. A name slot that holds no object returns before this count,
        // leaving the path bytes unread.
        byte n = ReadByte();
        // A count of zero is allowed and gives an empty path.
        if (n > MaxFields)
            throw new ScriptFatalException($"Script field path of {n} fields is longer than {MaxFields}.");
        var fields = new byte[n];
        for (int i = 0; i < n; i++)
            fields[i] = ReadByte();
        return (obj, fields);
    }

    private void Dispatch(byte opcode)
    {
        // Bytes past the table stop the script as unimplemented, while a table slot with no
        // handler throws instead.
        if (opcode > LastOpcodeNumber)
        {
            Unimplemented();
            return;
        }

        // Traced before the handler lookup, so an opcode without a handler is still reported.
        _world.TraceOpcode(opcode);
        (_handlers[opcode] ?? throw new ScriptUnsupportedException(
            $"Script opcode 0x{opcode:X2} is not ported yet.")).Invoke();
    }

    private int Eval() => Evaluate().Value;

    internal (int Value, ScriptCell Cell) Evaluate()
    {
        var result = ExpressionEvaluator.Evaluate(this, this);
        // Every evaluation replaces the remembered result cell.
        _resultCell = result.Cell;
        return result;
    }

    /// <summary>
    /// CheckParams: evaluates the operands into the parameter buffer, saving each value's
    /// cell beside it -- the destination a mor at the end of an assignment's expression names.
    /// </summary>
    internal void GetParams(int count)
    {
        // Operands are evaluated left to right, each value and cell stored at its index.
        for (int i = 0; i < count; i++)
            (_params[i], _parameterCells[i]) = Evaluate();
    }

    internal void PushIp(int ip)
    {
        // The slot rises before the check. On overflow it is put back to 0 before throwing, so the
        // ring index stays in bounds; calls occupy slots 1 to 49.
        if (++_slot >= RingSize)
        {
            _slot = 0;
            throw new ScriptFatalException("Script calls nest deeper than the IP ring.");
        }
        // The block depths at the call are saved in the callee's slot. ReturnLocal reads them back
        // from that slot, dropping any If or Compare block the callee left open.
        _savedIfDepth[_slot] = _ifDepth;
        _savedCompareDepth[_slot] = _compareDepth;
        // The new slot holds the callee's IP. The caller's IP stays in the slot below, already
        // past the call's operands, and the return resumes there.
        _ring[_slot] = (ushort)ip;
    }

    internal void ReturnLocal()
    {
        // Restored before the decrement, from the slot being left.
        _ifDepth = _savedIfDepth[_slot];
        _compareDepth = _savedCompareDepth[_slot];
        if (--_slot < 0)
            throw new ScriptFatalException("Script returns with nothing to return to.");
    }

    // ---- global calls and chunks ------------------------------------------

    internal void SetContext(int chunk, int ip, int type)
    {
        if (Stopped)
            return;

        InScript = Gpl;

        // The depth rises before the check, so entry 0 is never written and contexts use entries 1
        // to 15.
        if (++_contextDepth >= MaxContexts)
            throw new ScriptFatalException("Script global calls nest deeper than 16 contexts.");
        // Recorded before the load, so PopContext reloads from these entries whether or not this
        // load succeeded.
        _contextChunks[_contextDepth] = chunk;
        _contextTypes[_contextDepth] = type;
        if (!LoadChunk(chunk, type))
        {
            if (Fatal is null)
                throw new ScriptFatalException($"Script chunk {chunk} (type {type}) does not exist.");
            Fatal(SetStop);
        }
        if (!Stopped)
            PushIp(ip);
    }

    internal void PopContext()
    {
        // Leaving the outermost context stops the script instead of returning, so no ReturnLocal
        // runs at slot 0.
        if (--_contextDepth > 0)
        {
            // The shallower context's code is reloaded, though the IP popped below belongs
            // to the slot now at the top of the ring -- preserved as written.
            if (!LoadChunk(_contextChunks[_contextDepth], _contextTypes[_contextDepth]))
                throw new ScriptFatalException(
                    $"Script chunk {_contextChunks[_contextDepth]} could not be reloaded.");
        }
        else
            Stopped = true;

        if (!Stopped)
            ReturnLocal();
    }

    public Action<Action>? Fatal { get; set; }

    /// <summary>
    /// A script chunk from the library, for either interpreter. A chunk the library does not
    /// hold hands control to the Fatal handler.
    /// </summary>
    internal bool LoadChunk(int chunk, int type)
    {
        if (Stopped)
            return false;

        // A repeat load of the active chunk returns before ClearLocals. Locals therefore survive a
        // global call into the chunk already running and are cleared on any real switch.
        if (_active == (chunk, type) && _code is not null)
            return true;

        Memory.ClearLocals();
        // Chunk -1 and types other than Gpl and Mas fail here without invoking Fatal. Only a chunk
        // the library lacks reaches the handler below.
        if (chunk is -1 || type is not (Gpl or Mas))
            return false;

        var code = _library.Load(chunk, type);
        if (code is null)
        {
            Fatal?.Invoke(SetStop);
            return false;
        }

        _code = new ScriptCode(code);
        _active = (chunk, type);

        // Observed only on a real load, never on the cached path above.
        Exercise.Observer?.Invoke("script", $"{type}:{chunk}");
        return true;
    }

    private void RegisterHandlers()
    {
        void On(ScriptOpcode opcode, Action handler) =>
            _handlers[(byte)opcode] = handler;

        On(ScriptOpcode.ClearCell, Zero);
        On(ScriptOpcode.DivideLong, () => Divide(CellWidth.Long));
        On(ScriptOpcode.DecrementByte, () => Step(CellWidth.Byte, -1));
        On(ScriptOpcode.DecrementWord, () => Step(CellWidth.Word, -1));
        On(ScriptOpcode.DecrementLong, () => Step(CellWidth.Long, -1));
        On(ScriptOpcode.IncrementByte, () => Step(CellWidth.Byte, +1));
        On(ScriptOpcode.IncrementWord, () => Step(CellWidth.Word, +1));
        On(ScriptOpcode.IncrementLong, () => Step(CellWidth.Long, +1));
        On(ScriptOpcode.CopyText, () =>
        {
            // CheckParams yields both cells; Write then refuses any cell that is not writable.
            GetParams(2);
            Memory.CopyText(_parameterCells[0], _parameterCells[1]);
        });
        On(ScriptOpcode.StoryStatus, GetStatus);
        On(ScriptOpcode.LineOfSight, GetLos);
        // Any nonzero accumulator becomes 0, and zero becomes 1.
        On(ScriptOpcode.NotAccumulator, () => Memory.Accumulator = Memory.Accumulator is 0 ? 1 : 0);
        On(ScriptOpcode.MultiplyLong, () => Combine(CellWidth.Long, static (a, b) => a * b));
        On(ScriptOpcode.BranchTo, () => Ip = Eval());
        On(ScriptOpcode.CallLocal, () => PushIp(Eval()));
        On(ScriptOpcode.CallGlobal, CallGlobal);
        On(ScriptOpcode.ReturnLocal, ReturnLocal);
        On(ScriptOpcode.LoadCell, LoadCell);
        On(ScriptOpcode.CompareValues, Compare);
        On(ScriptOpcode.SetAccumulator, () => Memory.Accumulator = Eval());
        On(ScriptOpcode.ReturnGlobal, PopContext);
        On(ScriptOpcode.NegateNameId, () => Memory.Accumulator = -Eval());
        On(ScriptOpcode.NegateIdName, () => Memory.Accumulator = -Eval());
        On(ScriptOpcode.VisibleTrigger, () => VisibilityTrigger(1));
        On(ScriptOpcode.HiddenTrigger, () => VisibilityTrigger(2));
        On(ScriptOpcode.ClearVisibility, () => _world.ClearVisibility((short)Eval()));
        On(ScriptOpcode.TestBits, TestBits);
        On(ScriptOpcode.GrantExperience, Award);
        On(ScriptOpcode.GameRequest, Request);
        On(ScriptOpcode.OpenShop, () => _world.Shop(Eval()));
        On(ScriptOpcode.SpawnActors, Clone);
        On(ScriptOpcode.TraceSource, () => { Traced = true; ReadString(); });
        On(ScriptOpcode.CompareIf, IfCompare);
        On(ScriptOpcode.TraceVariable, TraceVariable);
        On(ScriptOpcode.CompareOr, OrElse);
        // ClearPicture and PauseText take no operands: the 0x2A,0x64 of a picture break is
        // 0x2A with nothing after it -- not an operand byte of 0x64.
        On((ScriptOpcode)0x2A, _text.ClearPicture);
        On((ScriptOpcode)0x2B, _text.Continue);
        On(ScriptOpcode.TraceLine, () => { Traced = true; Eval(); });
        On(ScriptOpcode.PassTime, () => _world.PassTime(Eval()));
        On(ScriptOpcode.ExitScript, SetStop);
        On(ScriptOpcode.SearchObjects, Search);
        // The script always stops once a fight begins.
        On(ScriptOpcode.StartFight, () => { Exercise.Observer?.Invoke("fight", $"{_active.Type}:{_active.Chunk}"); _world.Fight(); Stopped = true; });
        // Only the low byte of the answer is kept.
        On(ScriptOpcode.AskYesNo, () => Memory.Accumulator = _text.YesNo() & 0xFF);
        On(ScriptOpcode.BeginIf, If);
        On(ScriptOpcode.BeginElse, Else);
        On(ScriptOpcode.LockDoorFlag, () => LockDoor = true);
        On(ScriptOpcode.ShowMenu, Menu);
        On(ScriptOpcode.TraceParams, () => { GetParams(3); Traced = true; });
        On(ScriptOpcode.PrintText, PrintText);
        On(ScriptOpcode.PrintValue, PrintValue);
        On((ScriptOpcode)0x51, _text.NewLine);
        On(ScriptOpcode.RandomNumber, Rand);
        On(ScriptOpcode.ShowPicture, () => _text.ShowPicture(Eval()));
        On(ScriptOpcode.PlaySound, () => _world.Sound(Eval()));
        On(ScriptOpcode.PlayMusic, () => _world.Music(Eval()));
        On(ScriptOpcode.EndCompare, () => _compareDepth = Leave(_compareDepth, "EndCompare"));
        On(ScriptOpcode.BeginWhile, While);
        // Unconditional: the operand leads back to the While, which tests again.
        On(ScriptOpcode.EndWhile, () => Ip = Eval());
        On(ScriptOpcode.EndIf, () => _ifDepth = Leave(_ifDepth, "EndIf"));
        On(ScriptOpcode.AddByte, () => Combine(CellWidth.Byte, static (a, b) => a + b));
        On(ScriptOpcode.SubtractByte, () => Combine(CellWidth.Byte, static (a, b) => a - b));
        On(ScriptOpcode.MultiplyByte, () => Combine(CellWidth.Byte, static (a, b) => a * b));
        On(ScriptOpcode.DivideByte, () => Divide(CellWidth.Byte));
        On(ScriptOpcode.AddWord, () => Combine(CellWidth.Word, static (a, b) => a + b));
        On(ScriptOpcode.SubtractWord, () => Combine(CellWidth.Word, static (a, b) => a - b));
        On(ScriptOpcode.MultiplyWord, () => Combine(CellWidth.Word, static (a, b) => a * b));
        On(ScriptOpcode.DivideWord, () => Divide(CellWidth.Word));
        On(ScriptOpcode.AddLong, () => Combine(CellWidth.Long, static (a, b) => a + b));
        On(ScriptOpcode.SubtractLong, () => Combine(CellWidth.Long, static (a, b) => a - b));
        On(ScriptOpcode.RangeBetween, GetRange);
        On(ScriptOpcode.BindEventTile, () => _world.BindEventTile((short)Eval()));
        On(ScriptOpcode.NextPartyMember, GetParty);
        On(ScriptOpcode.GiveItems, Give);
        On(ScriptOpcode.SetRecordField, SetRecord);
        On(ScriptOpcode.SetOtherObject, SetOther);
        On(ScriptOpcode.ReadText, ReadText);
        On(ScriptOpcode.NextHeldItem, NextHeldItem);
        On(ScriptOpcode.AttackList, () => KeyTrigger(TriggerList.Attack));
        On(ScriptOpcode.LookList, () => KeyTrigger(TriggerList.Look));
        On(ScriptOpcode.MoveTileList, () => TileTrigger(TriggerList.MoveTile));
        On(ScriptOpcode.DoorTileList, () => TileTrigger(TriggerList.DoorTile));
        On(ScriptOpcode.MoveBoxList, () => BoxTrigger(TriggerList.MoveBox));
        On(ScriptOpcode.DoorBoxList, () => BoxTrigger(TriggerList.DoorBox));
        On(ScriptOpcode.PickupList, () => KeyTrigger(TriggerList.Use));
        On(ScriptOpcode.UseList, () => KeyTrigger(TriggerList.DoorAction));
        On(ScriptOpcode.TalkList, () => KeyTrigger(TriggerList.Talk));
        On(ScriptOpcode.NoOrdersList, NoOrdersTrigger);
        On(ScriptOpcode.UseWithList, UseWithTrigger);

        // Exactly the slots the original's jump table leaves empty.
        foreach (byte opcode in UnimplementedOpcodes)
            On((ScriptOpcode)opcode, Unimplemented);

        // These run after the main table and the unimplemented list, so any entry they set
        // replaces one made above.
        RegisterMovementHandlers();
        RegisterRollHandlers();
        RegisterTextHandlers();
        RegisterPartyHandlers();
        RegisterDamageHandlers();
        RegisterInputHandlers();
        RegisterSetvarHandler();
        RegisterTakeHandler();
    }
    private void Unimplemented()
    {
        InScript = -1;
        Stopped = true;
    }
    private void Zero()  // the 0 that followed a string on an empty mor
    {
        if (ZeroFollowsString)
            ZeroFollowsString = false;
        else // any other use of a zero opcode is a decay the original never makes
            Unimplemented();
    }
    private enum SetvarKind : short { Word = 1, Long = 2, Flag = 3, String = 4 }

    // ---- the handlers --------------------------------------------------------

    private void Step(CellWidth width, int by)
    {
        GetParams(1);
        // Read and written back at the same width through the operand's own cell.
        Memory.Write(_parameterCells[0], width, Memory.Read(_parameterCells[0], width) + by);
    }

    private void Combine(CellWidth width, Func<int, int, int> op)
    {
        GetParams(2);
        // Operand 0 names the cell and supplies the left side, while operand 1 is used only as a
        // value.
        Memory.Write(
            _parameterCells[0], width, op(Memory.Read(_parameterCells[0], width), _params[1]));
    }

    private void Divide(CellWidth width)
    {
        GetParams(2);
        int dividend = Memory.Read(_parameterCells[0], width);
        int divisor = _params[1];
        // int.MinValue / -1 overflows in .NET, so it is refused along with a zero divisor.
        // Division truncates toward zero: -7 / 2 gives -3.
        if (divisor is 0 || dividend is int.MinValue && divisor is -1)
            throw new ScriptFatalException("Script divides by zero.");
        Memory.Write(_parameterCells[0], width, dividend / divisor);
    }

    private void CallGlobal()
    {
        // target IP, chunk number -- in that order
        GetParams(2);
        // The chunk is sign-extended from 16 bits, so 0xFFFF becomes -1, which LoadChunk rejects.
        SetContext((short)_params[1], _params[0], Gpl);
    }

    private void LoadCell()
    {
        Memory.Accumulator = Eval();
        StoreDestination();
    }

    /// <summary>
    /// A mor's destination, negative-prefixed through its high bit: the remaining
    /// byte names a variable, or a complex reference.
    /// </summary>
    internal void StoreDestination()
    {
        // The high bit is the destination prefix and is dropped, and 0x40 then marks a two-byte
        // index. For example, 0x85 is variable 5 with a one-byte index, 0xC3 is variable 3 with a
        // two-byte index, and 0x90 or 0xD0 is a complex reference.
        int id = ReadByte() & 0x7F;
        bool nested = (id & 0x40) != 0;
        if (nested)
            id -= 0x40;
        if (id >= 16)
        {
            StoreComplex(Memory.Accumulator);
            return;
        }
        int index = ReadByte();
        if (nested)
            index = (ushort)(index * 256 + ReadByte());
        Memory.Store(id, index, Memory.Accumulator);
    }

    /// <summary>
    /// Writes the accumulator through a complex reference -- the mor over a name slot or an
    /// object search.
    /// </summary>
    private void StoreComplex(int value)
    {
        (int Object, byte[] Fields)? reference = ReadComplexReference();
        if (reference is var (obj, fields))
            StoreObject(obj, fields, value);
    }

    /// <summary>
    /// As unsigned, any negative object is 32768 or more and is skipped, as are objects 0 to 3; -1
    /// reads as 65535.
    /// </summary>
    private void StoreObject(int obj, byte[] fields, int value)
    {
        // An object past ten thousand in the map area is the original's no destination
        // (cmp 270F); low values index the reserved objects.
        if ((ushort)obj < 9999 && obj > LastReservedObject)
            _objects.Write(obj, fields, value);
    }

    private void Compare()
    {
        // The subject is stored once, by the operand the Case/If conditions are compared
        // against; a nested Compare pushes the frame it interrupted.
        Memory.Accumulator = Eval();
        // Depth rises before the check, so levels 1 to 7 are usable. Level 0 is what a Case sees
        // with no Compare open.
        if (++_compareDepth >= MaxCompareDepth)
            throw new ScriptFatalException("Script Compare blocks nest deeper than 8.");
        _caseMatched[_compareDepth] = false;
        _compareValues[_compareDepth] = Memory.Accumulator;
    }

    private void IfCompare()
    {
        GetParams(2);
        // The destination cell of a mor operand is not part of the comparison.
        if (_compareValues[_compareDepth] != _params[0])
        {
            // A failed case jumps to its second operand.
            Ip = _params[1];
            return;
        }
        _caseMatched[_compareDepth] = true;
    }

    private void OrElse()
    {
        int target = Eval();
        // Once a case at this level has matched, each later Or jumps to its target without
        // comparing.
        if (_caseMatched[_compareDepth])
            Ip = target;
    }

    private void If()
    {
        // The single operand is the skip target. The condition is the accumulator as it stands
        // once that operand is evaluated.
        GetParams(1);
        if (++_ifDepth >= MaxIfDepth)
            throw new ScriptFatalException("Script If blocks nest deeper than 32.");
        // Only the low byte is kept, and Else tests that byte rather than the accumulator. An
        // accumulator of 256 runs the If body yet is stored as 0.
        _ifTruth[_ifDepth] = (byte)Memory.Accumulator;
        if (Memory.Accumulator is 0)
            Ip = _params[0];
    }

    private void Else()
    {
        GetParams(1);
        // A true If jumps past the Else body.
        if (_ifTruth[_ifDepth] is not 0)
            Ip = _params[0];
    }

    private void While()
    {
        GetParams(1);
        if (Memory.Accumulator is 0)
            Ip = _params[0]; // the While's condition, falsified: past the EndWhile
    }

    private int Leave(int depth, string what)
    {
        if (--depth < 0)
        {
            // Closing a block that was never opened stops the script; without a Fatal
            // handler it is a port gap.
            if (Fatal is null)
                throw new ScriptFatalException(
                    "Script " + what + " closes a block it did not open.");
            Fatal(SetStop);
        }
        return depth;
    }

    private void TestBits()
    {
        // Every bit of the second operand must be set in the first. With 0x0E and 0x06 the result
        // is 1; with 0x0E and 0x11 it is 0.
        GetParams(2);
        // mask and value -- in that order;
        // (A & B) == B
        Memory.Accumulator = (_params[0] & _params[1]) == _params[1] ? 1 : 0;
    }

    private void TraceVariable()
    {
        Traced = true;
        // The two expressions and the string are read only to step past them, and their values are
        // dropped.
        Eval();
        Eval();
        ReadString();
    }

    private void Request()
    {
        GetParams(4);
        // A negative result is kept unsigned, so -1 is stored as 65535.
        Memory.Accumulator = (ushort)_world.Request(
            (short)_params[0], (short)_params[1], _params[2], _params[3]);
    }

    private void Clone()
    {
        // The six parameters in operand order.
        GetParams(6);
        Memory.Accumulator = (byte)_world.Clone(
            (short)_params[0], (short)_params[1], (short)_params[2],
            (short)_params[3], (byte)_params[4], (byte)_params[5]);
    }

    /// <summary>The trace opcodes that may precede a menu's parts: run before the part
    /// itself is read.</summary>
    internal void TracePrefix()
    {
        // Each one is dispatched in place, so a trace sets Traced and LastOpcode before the menu
        // part that follows it.
        while (Peek(0) is 0x23 or 0x28 or 0x2E or 0x4B)
        {
            LastOpcode = ReadByte();
            Dispatch(LastOpcode);
        }
    }

    /// <summary>NextPartyMember: the party member after the given one, or 9999.
    /// The value also lands in a NamesTable slot.</summary>
    private void GetParty()
    {
        short found = (short)_world.NextPartyMember((short)Eval());
        Names.Write(ScriptNameSlot.PartyMember, found);
        Memory.Accumulator = found;
    }

    private void SetOther()
    {
        int id = Eval();
        // Negative ids and None are resolved through Find first. A non-negative id other than None
        // is written as given.
        if (id < 0 || id is ScriptObjectReference.None)
        {
            // The external-id argument is resolved before the slot is written.
            id = (short)_objects.Find((short)id);
            // When nothing is found, the slot keeps its previous object and the accumulator
            // reports 0.
            if (id is ScriptObjectReference.None)
            {
                Memory.Accumulator = 0;
                return;
            }
        }

        Names.Write(ScriptNameSlot.OtherObject, (short)id);
        Memory.Accumulator = 1;
    }

    private void GetStatus()
    {
        // The status cycle's record, recomputed from its argument: never cached.
        Memory.Accumulator = _world.RecordedStatus((short)Eval());
    }

    private void GetLos()
    {
        GetParams(3);
        Memory.Accumulator = (byte)_world.LineOfSight((short)_params[0], (short)_params[1], (byte)_params[2]);
    }

    private void GetRange()
    {
        GetParams(2);
        // Range to another object, by object-id parameter or name-slot reference;
        // the value comes back as an unsigned short.
        Memory.Accumulator = (ushort)_world.GetRange((short)_params[0], (short)_params[1]);
    }

    private void PrintText()
    {
        GetParams(2);
        // Operand order: color, then text; Print returns nothing.
        _text.Print(Memory.Text(_parameterCells[1]), (byte)_params[0]);
    }

    private void PrintValue()
    {
        GetParams(2);
        _text.PrintValue(_params[1], (byte)_params[0]);
    }

    private void Rand()
    {
        // random(n) = rand() * (n + 1) / 32768
        int roll = _rand();
        // For a roll in 0..32767 the result lies in 0..n. For example, roll 16384 with n = 5 gives
        // 16384 * 6 / 32768 = 3.
        Memory.Accumulator = (short)(roll * (Eval() + 1) / NameSlotReferences);
    }

    private void RegisterDamageHandlers()
    {
        _handlers[(byte)ScriptOpcode.DamagePercent] = DamagePercent;
        _handlers[(byte)ScriptOpcode.DamageObject] = Damage;
    }

    private void DamagePercent() { DamageSelected(percent: true); }
    private void Damage() { DamageSelected(percent: false); }

    /// <summary>Party members in slot order, after a member; 9999 for the first one.</summary>
    private IEnumerable<int> PartyMembers(int after = 9999)
    {
        // Lazy: each NextPartyMember call happens as the caller's loop advances, and 9999 ends the
        // walk.
        for (var member = _world.NextPartyMember(after); member is not 9999; member = _world.NextPartyMember(member))
            yield return member;
    }

    /// <summary>
    /// Damage / PercentageDamage. Parameter 1 is the amount, parameter 0 the target:
    /// the self id does nothing, the party id hurts every member, any other non-negative
    /// value names one object, and a negative one is an external id whose objects are hurt.
    /// </summary>
    internal void DamageSelected(bool percent)
    {
        GetParams(2);
        short amount = (short)_params[1];
        // Self and Party are matched before the range patterns.
        switch (_params[0])
        {
            case ScriptObjectReference.Self:
                break;
            case ScriptObjectReference.Party:
                foreach (int member in PartyMembers())
                    HurtObject(percent, member, amount);
                break;
            case >= 0:
                HurtObject(percent, (short)_params[0], amount);
                break;
            default:
                // The walk starts from None and resumes one past each object found.
                for (int member = _objects.NextWithExternalId(ScriptObjectReference.None,
                         (short)_params[0]);
                     member is not ScriptObjectReference.None;
                     member = _objects.NextWithExternalId(member + 1, (short)_params[0]))
                    HurtObject(percent, member, amount);
                break;
        }
    }

    private void HurtObject(bool percent, int target, short amount)
    {
        if (percent)
            _world.PercentDamage(target, amount);
        else
            _world.Damage(target, amount);
    }

    /// <summary>
    /// Text typed into the parameter's cell. An accumulator destination takes no input.
    /// </summary>
    private void ReadText()
    {
        GetParams(1);
        // An accumulator operand reads no line at all.
        if (_parameterCells[0] == ScriptCell.Accumulator)
            return;
        ReadLineInto(_parameterCells[0], InputBytes);
    }

    /// <summary>
    /// Gives items from one object to another.
    /// </summary>
    private void Give()
    {
        GetParams(4);
        Memory.Accumulator = (short)_world.Give(
            (short)_params[0], (short)_params[1], (short)_params[2], (short)_params[3]);
    }

    private void NextHeldItem()
    {
        GetParams(2);
        Memory.Accumulator =
            _world.NextThing((short)_params[0], (short)_params[1]) is not ScriptObjectReference.None ? 1 : 0;
    }

    private void Award()
    {
        GetParams(2);
        switch (_params[0])
        {
            case ScriptObjectReference.Party:
                foreach (int member in PartyMembers())
                    _world.AwardExperience(member, (short)_params[1]);
                break;
            // A target of 32767 awards nothing.
            case NoAward:
                break;
            default:
                _world.AwardExperience((short)_params[0], (short)_params[1]);
                break;
        }
    }

    private void RegisterPartyHandlers()
    {
        void On(ScriptOpcode opcode, Action handler) =>
            _handlers[(byte)opcode] = handler;

        On(ScriptOpcode.AdjustMoney, AdjustMoney);
        On(ScriptOpcode.PartyJoin, PartyJoin);
        On(ScriptOpcode.PartyLeave, PartyLeave);
    }

    private void AdjustMoney()
    {
        _world.ChangeMoney(Eval());
    }

    private void PartyJoin()
    {
        Memory.Accumulator = (byte)PartyMembership.Join((short)Eval());
    }

    private void PartyLeave()
    {
        Memory.Accumulator = (byte)PartyMembership.Leave((short)Eval());
    }

    private void RegisterRollHandlers()
    {
        void On(ScriptOpcode opcode, Action handler) =>
            _handlers[(byte)opcode] = handler;

        On(ScriptOpcode.NearestObject, NearestObject);
        On(ScriptOpcode.DropItems, Drop);
        On(ScriptOpcode.RollSkill, RollSkill);
        On(ScriptOpcode.RollAbility, RollAbility);
    }

    private void NearestObject()
    {
        GetParams(2);
        Memory.Accumulator = NextTo((short)_params[0], (short)_params[1]) ? 1 : 0;
    }

    /// <summary>
    /// Compared unsigned, so only a range of 0 or 1 counts; -1 reads as 65535.
    /// </summary>
    internal bool NextTo(int source, int selector) =>
        (ushort)_world.GetRange(source, selector) <= 1;

    /// <summary>
    /// RollSkill / RollAbility: a skill or ability roll for a member or the party.
    /// </summary>
    private void RollSkill() { Roll(_world.SkillRoll); }

    private void RollAbility() { Roll(_world.StatRoll); }

    /// <summary>
    /// One evaluation: the named member, or the whole party with the accumulator zeroed first
    /// and every member evaluated until the first one earns a score.
    /// </summary>
    private void Roll(Func<int, int, int, int> roll)
    {
        // Zeroed before the operands are evaluated, so an operand that reads the accumulator sees
        // 0. The party loop below also needs it at 0 to start.
        Memory.Accumulator = 0;
        GetParams(3);
        if (_params[0] is not ScriptObjectReference.Party)
        {
            Memory.Accumulator = (byte)roll((short)_params[0], (short)_params[1], (short)_params[2]);
            return;
        }

        int member = ScriptObjectReference.None;
        // Stops at the first member whose roll's low byte is nonzero. A roll of 256 counts as 0,
        // and the next member rolls.
        while (Memory.Accumulator is 0 &&
               (member = _world.NextPartyMember(member)) is not ScriptObjectReference.None)
            Memory.Accumulator = (byte)roll(member, (short)_params[1], (short)_params[2]);
    }

    /// <summary>
    /// Drops items: for one object, or for the party member by member.
    /// </summary>
    private void Drop()
    {
        // Zeroed before the operands, as in Roll.
        Memory.Accumulator = 0;
        GetParams(3);
        switch (_params[2])
        {
            case ScriptObjectReference.Party:
                foreach (int member in PartyMembers())
                {
                    // The walk stops once a member has dropped something, except when the first
                    // operand is 32767. Then every member is asked and the accumulator keeps the
                    // last answer.
                    if (Memory.Accumulator is not 0 && _params[0] is not NoDrop)
                        break;
                    Memory.Accumulator = (byte)_world.Drop(
                        (short)_params[0], (short)_params[1], member);
                }
                break;

            case ScriptObjectReference.Self:
                break;

            default:
                Memory.Accumulator = (byte)_world.Drop(
                    (short)_params[0], (short)_params[1], (short)_params[2]);
                break;
        }
    }

    /// <summary>
    /// The object search: start, selector bytes, then path words -- with an expression
    /// after a value test.
    /// </summary>
    private void Search()
    {
        Memory.Accumulator = _objects.Search(ReadSearchQuery());
    }

    /// <summary>The query the script bytes request.</summary>
    private ObjectSearchQuery ReadSearchQuery()
    {
        // Start int, startExternal byte, startIndex byte.
        short start = (short)Eval();
        // These two are raw bytes, not expressions.
        byte startExternal = ReadByte();
        byte startIndex = ReadByte();

        var path = new List<ushort>();
        int push = 0;   // pushPath expression at path[0], the first word's kind
        int ahead = 0;  // expression after a value test
        int level = 0;  // prefix levels consumed
        byte word;
        do
        {
            // Each segment after the first starts with the SearchNext byte, skipped here.
            if (Peek(0) is SearchNext)
                Ip++;
            path.Add(ReadByte());            // a field kind (0x80..0xFF) or an even argument
            word = ReadByte();
            if (ScriptSearchSyntax.IsValueTest(word))
            {
                // When this test reads no expression, ahead keeps the value of an earlier test, or
                // 0.
                if (ScriptSearchSyntax.ReadsExpression(_objects.FieldType(path[^1])))
                    ahead = Eval();
                // The first segment's value goes to push. Later ones become a path word after
                // their field kind.
                if (level is 0)
                    push = ahead;
                else
                    path.Add((ushort)ahead);
            }
            level++;
            // Checked after the words are added, so 16 is allowed and 17 throws. A segment adds
            // one word, or two for a value test past the first segment.
            if (path.Count > SearchPathWords)
                throw new ScriptFatalException("Script Search has more than 16 path words.");
        }
        while (Peek(0) is SearchNext);

        // One segment gives 1 - level = 0, and three give -2. The word passed is the last
        // segment's second byte.
        return new ObjectSearchQuery(start, startExternal, startIndex, path,
            1 - level, word, push);
    }

    private void RegisterSetvarHandler()
    {
        _handlers[(byte)ScriptOpcode.AssignVariable] = Setvar;
    }

    /// <summary>
    /// Setvar: typed-in writes to global variables (type, variable, value) while the script
    /// runs.
    /// </summary>
    private void Setvar()
    {
        // Loops until something stops the script. A type of 0 asks again without reading an index,
        // and an unknown type reads its index and ignores it.
        while (!Stopped)
        {
            short type = (short)AskNumber();
            if (type is 0)
                continue;
            short index = (short)AskNumber();
            switch ((SetvarKind)type)
            {
                case SetvarKind.Word:
                    ReadNumber(new ScriptCell(CellKind.GlobalWord, CheckedIndex(index)));
                    break;
                case SetvarKind.Long:
                    ReadBigNumber(new ScriptCell(CellKind.GlobalLong, CheckedIndex(index)));
                    break;
                case SetvarKind.Flag:
                    short number = (short)AskNumber();
                    Memory.Store(13, CheckedIndex(index), number);
                    break;
                case SetvarKind.String:
                    ReadLineInto(new ScriptCell(CellKind.GlobalString, CheckedIndex(index)), SetvarStringBytes);
                    break;
            }
        }
    }

    private static int CheckedIndex(short index)
    {
        // Index 0 is accepted.
        if (index < 0)
            throw new ScriptFatalException($"Script Setvar names the variable {index}.");
        return index;
    }

    /// <summary>
    /// The ring is cloned, so later calls leave the snapshot as taken.
    /// </summary>
    public ScriptControl Control => new(
        (int[])_ring.Clone(), _slot, _ifDepth, _compareDepth, _contextDepth,
        _paramFrames.Count, Stopped, InScript, Traced, LastOpcode, LockDoor,
        _code is null ? 0 : _active.Chunk, _code is null ? 0 : _active.Type,
        Memory.LocalsChanged);

    /// <summary>
    /// A Stack enumerates from the top, so the frames are reversed to bottom-first below. Import
    /// pushes them in list order and rebuilds the same stack.
    /// </summary>
    internal ScriptMachineState Export() => new()
    {
        IpRing = (int[])_ring.Clone(),
        Slot = _slot,
        SavedIfDepths = (int[])_savedIfDepth.Clone(),
        SavedCompareDepths = (int[])_savedCompareDepth.Clone(),
        IfDepth = _ifDepth,
        CompareDepth = _compareDepth,
        IfTruth = (byte[])_ifTruth.Clone(),
        CaseMatched = (bool[])_caseMatched.Clone(),
        CompareValues = (int[])_compareValues.Clone(),
        ContextChunks = (int[])_contextChunks.Clone(),
        ContextTypes = (int[])_contextTypes.Clone(),
        ContextDepth = _contextDepth,
        Parameters = (int[])_params.Clone(),
        ParameterCells = (ScriptCell[])_parameterCells.Clone(),
        ParameterFrames = _paramFrames.Reverse().Select(
            f => ((int[])f.Params.Clone(), (ScriptCell[])f.Cells.Clone())).ToList(),
        ResultCell = _resultCell,
        Stopped = Stopped,
        InScript = InScript,
        Traced = Traced,
        LastOpcode = LastOpcode,
        ZeroFollowsString = ZeroFollowsString,
        LockDoor = LockDoor,
        ActiveChunk = _code is null ? 0 : _active.Chunk,
        ActiveType = _code is null ? 0 : _active.Type,
    };

    internal void Import(ScriptMachineState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Array.CopyTo throws when a saved array is longer than its field. A shorter one leaves
        // the tail entries as they were.
        state.IpRing.CopyTo(_ring, 0);
        _slot = state.Slot;
        state.SavedIfDepths.CopyTo(_savedIfDepth, 0);
        state.SavedCompareDepths.CopyTo(_savedCompareDepth, 0);
        _ifDepth = state.IfDepth;
        _compareDepth = state.CompareDepth;
        state.IfTruth.CopyTo(_ifTruth, 0);
        state.CaseMatched.CopyTo(_caseMatched, 0);
        state.CompareValues.CopyTo(_compareValues, 0);
        state.ContextChunks.CopyTo(_contextChunks, 0);
        state.ContextTypes.CopyTo(_contextTypes, 0);
        _contextDepth = state.ContextDepth;
        state.Parameters.CopyTo(_params, 0);
        state.ParameterCells.CopyTo(_parameterCells, 0);
        _paramFrames.Clear();
        foreach (var frame in state.ParameterFrames)
            _paramFrames.Push(((int[])frame.Parameters.Clone(), (ScriptCell[])frame.Cells.Clone()));
        _resultCell = state.ResultCell;
        Stopped = state.Stopped;
        InScript = state.InScript;
        Traced = state.Traced;
        LastOpcode = state.LastOpcode;
        ZeroFollowsString = state.ZeroFollowsString;
        LockDoor = state.LockDoor;
        // Chunk 0 stands for no loaded code, as Export writes it. Any other pair is reloaded from
        // the library, not taken from the state.
        _code = state.ActiveChunk is 0
            ? null
            : new ScriptCode(_library.Load(state.ActiveChunk, state.ActiveType)
                ?? throw new InvalidOperationException(
                    $"Chunk {state.ActiveChunk} (type {state.ActiveType}) is not in the library."));
        _active = (state.ActiveChunk, state.ActiveType);
    }

    // ---- the program counter -----------------------------------------------

    internal void AdvanceIp()
    {
        // Goes through the Ip setter, so the IP wraps at 65536.
        Ip += 1;
    }

    internal byte LatchByte()
    {
        // Latched before dispatch, so a handler sees its own opcode in LastOpcode.
        LastOpcode = ReadByte();
        return LastOpcode;
    }

    internal void SetStop() => Stopped = true;

    internal void Invoke(byte opcode) => Dispatch(opcode);

    // ---- variables ----------------------------------------------------------

    internal int ResolveVariable(int tag)
    {
        var (value, cell) = VariableResolver.Resolve(this, tag, Variables, Names);
        // A tag that resolves to no cell keeps the previous result cell.
        _resultCell = cell ?? _resultCell;
        return value;
    }

    private void RegisterTakeHandler()
    {
        _handlers[(byte)ScriptOpcode.TakeItems] = Take;
    }

    private void Take()
    {
        GetParams(4);
        // CheckParams then the world's inventory take.
        if (_params[2] is not ScriptObjectReference.Party)
        {
            Memory.Accumulator = (short)_world.Take(
                (short)_params[0], (short)_params[1], (short)_params[2], (short)_params[3]);
            return;
        }
        // The party: members in slot order, counts summed, stopping once the quantity is met.
        Memory.Accumulator = 0;
        foreach (int member in PartyMembers())
        {
            // Every member is asked with the full quantity operand, not what remains, so the
            // summed count can exceed it.
            if (Memory.Accumulator >= _params[0])
                break;
            Memory.Accumulator += (short)_world.Take(
                (short)_params[0], (short)_params[1], member, (short)_params[3]);
        }
    }

    /// <summary>
    /// True only for chunk 99 loaded as a Mas script.
    /// </summary>
    private bool FromMasterScript =>
        _code is not null && _active == (MasterScript, Mas);

    /// <summary>
    /// The trigger handlers' shared shape: read the key and query and register the entry
    /// with the world.
    /// </summary>
    private void KeyTrigger(TriggerList list)
    {
        GetParams(3);
        _world.RegisterTrigger(list, new TriggerRegistration(
            (ushort)_params[0], (short)_params[1], (short)_params[2],
            0, 0, 0, 0, FromMasterScript));
    }

    /// <summary>NoOrdersList: the script run when an object has no orders.</summary>
    private void NoOrdersTrigger()
    {
        GetParams(3);
        // Only the first three operands build the packet.
        _world.WriteOrderScript(OrderPacket(), OrderScriptMode.Idle, 0, 0);
    }

    /// <summary>
    /// CreatureVisible/Hidden: four parameters, the visibility mode and the named message.
    /// </summary>
    private void VisibilityTrigger(int visibilityMode)
    {
        GetParams(4);
        // Operand 3's low byte is the message, and operands 0 to 2 build the packet.
        _world.WriteOrderScript(
            OrderPacket(), OrderScriptMode.Visibility, visibilityMode, (byte)_params[3]);
    }

    private OrderScriptPacket OrderPacket() =>
        new((ushort)_params[0], (short)_params[1], (short)_params[2], FromMasterScript);

    private void UseWithTrigger()
    {
        GetParams(4);
        // Operands 2 and 3 lead the registration and 0 and 1 follow, unlike KeyTrigger's order.
        _world.RegisterTrigger(TriggerList.UseWith, UseWithPacket());
    }

    /// <summary>UseWithList's registration packet.</summary>
    internal TriggerRegistration UseWithPacket() =>
        new((ushort)_params[2], (short)_params[3], (short)_params[0], (short)_params[1],
            0, 0, 0, FromMasterScript);

    private void TileTrigger(TriggerList list)
    {
        GetParams(5);
        // Tile and box registrations always pass false for the master-script flag, while key and
        // use-with ones pass FromMasterScript.
        _world.RegisterTrigger(list, new TriggerRegistration(
            (ushort)_params[2], (short)_params[3], (short)_params[0], (short)_params[1],
            0, 0, (byte)_params[4], false));
    }

    private void BoxTrigger(TriggerList list)
    {
        GetParams(7);
        _world.RegisterTrigger(list, new TriggerRegistration(
            (ushort)_params[4], (short)_params[5], (short)_params[0], (short)_params[1],
            (byte)_params[2], (byte)_params[3], (byte)_params[6], false));
    }

    private void RegisterTextHandlers()
    {
        _handlers[(byte)ScriptOpcode.CompareText] = CompareText;
        _handlers[(byte)ScriptOpcode.MatchText] = MatchText;
    }

    private void CompareText()
    {
        Memory.Accumulator = 0;
        GetParams(2);
        // If either operand is the accumulator rather than a text cell, the result stays 0.
        if (_parameterCells[0] == ScriptCell.Accumulator ||
            _parameterCells[1] == ScriptCell.Accumulator)
            return;
        // Byte-for-byte equality, length included.
        if (Memory.Text(_parameterCells[0]).SequenceEqual(Memory.Text(_parameterCells[1])))
            Memory.Accumulator = 1;
    }

    private void MatchText()
    {
        Memory.Accumulator = 0;
        GetParams(2);
        if (_parameterCells[0] == ScriptCell.Accumulator ||
            _parameterCells[1] == ScriptCell.Accumulator)
            return;
        // True when operand 1 occurs anywhere within operand 0.
        if (Memory.Text(_parameterCells[0]).IndexOf(Memory.Text(_parameterCells[1]))
            is >= 0)
            Memory.Accumulator = 1;
    }

    /// <summary>
    /// Reads one line of input, lowercased, up to the buffer's limit.
    /// </summary>
    private void ReadLineInto(ScriptCell cell, int limit)
    {
        // The limit is capped at 80. Bytes past the typed line stay zero, and a longer line is cut
        // at the limit.
        var answer = new byte[Math.Min(limit, 80)];
        foreach (var (value, at) in _text.ReadLine().Take(answer.Length).Select((b, i) => (b, i)))
            answer[at] = value is >= (byte)'A' and <= (byte)'Z' ? (byte)(value + 32) : value;
        Memory.CopyBytes(cell, answer);
    }

    public void ReadBigNumber(ScriptCell cell) =>
        Memory.Write(cell, CellWidth.Long, AskNumber());

    public void ReadNumber(ScriptCell cell) =>
        Memory.Write(cell, CellWidth.Word, AskNumber());

    public void ReadMoney(ScriptCell cell)
    {
        // Until written with the current balance or less.
        do
        {
            // Asked again while the value read back, as a signed word, exceeds name slot 42.
            Memory.Write(cell, CellWidth.Word, AskNumber());
        }
        while ((short)Memory.Read(cell, CellWidth.Word) > Memory.Names.Read(42));
    }

    public static void Log(ReadOnlySpan<byte> text) { }

    private int AskNumber()
    {
        byte[] answer = _text.ReadLine();
        // Only the first 79 bytes of the line are parsed.
        return LegacyNumber.ParseLong(answer.AsSpan(0, Math.Min(answer.Length, NumberBytes)));
    }

    // LogText and the numeric input opcodes.
    private void RegisterInputHandlers()
    {
        _handlers[(byte)ScriptOpcode.WriteLog] = LogText;
        _handlers[(byte)ScriptOpcode.ReadBigNumber] = ReadBigNumberOpcode;
        _handlers[(byte)ScriptOpcode.ReadNumber] = ReadNumberOpcode;
        _handlers[(byte)ScriptOpcode.ReadMoney] = ReadMoneyOpcode;
    }

    private void LogText()
    {
        ReadString();
        Log(Memory.StringBuffer);
    }

    private void ReadBigNumberOpcode()
    {
        GetParams(1);
        // An accumulator operand reads no number.
        if (_parameterCells[0] != ScriptCell.Accumulator)
            ReadBigNumber(_parameterCells[0]);
    }

    private void ReadNumberOpcode()
    {
        GetParams(1);
        ReadNumber(_parameterCells[0]);
    }

    private void ReadMoneyOpcode()
    {
        GetParams(1);
        ReadMoney(_parameterCells[0]);
    }

    /// <summary>
    /// Show a menu: the question, then items until the end marker: each item a text, its
    /// target IP, and the expression that shows it. The pick pushes the item's IP -- a local
    /// call as a menu's effect.
    /// </summary>
    private void Menu()
    {
        // One spare entry beyond the 25 items.
        var ips = new int[MaxMenuItems + 1];
        int count = 0;
        TracePrefix();
        _text.MenuLine(0, Memory.Text(Evaluate().Cell));
        // Stops at the end marker or after 25 shown items.
        while (Peek(0) is not MenuEnd && count < MaxMenuItems)
        {
            TracePrefix();
            var (_, item) = Evaluate();
            // Written for every item but kept only when shown. A hidden item's IP is overwritten
            // by the next one, so ips[i] matches the i-th line shown.
            ips[count] = Eval();
            // Only a low byte of exactly 1 shows the item, so 257 shows it and 2 does not.
            if ((byte)Eval() is 1)
            {
                _text.MenuLine(count + 1, Memory.Text(item));
                count += 1;
            }
            TracePrefix();
        }

        ReadByte(); // the end marker
        int pick;
        do
        {
            // Choices are 1-based. A choice of 0 becomes -1 and is asked again, like any number
            // past the shown items.
            pick = (byte)_text.MenuChoice() - 1;
        }
        while (pick < 0 || pick >= count);
        // The caller's IP, now past the end marker, is where the chosen item's ReturnLocal
        // resumes.
        PushIp(ips[pick]);
    }

    private void RegisterMovementHandlers()
    {
        void On(ScriptOpcode opcode, Action handler) =>
            _handlers[(byte)opcode] = handler;

        // Orders issued onto the director: the target object and the order code the scripts
        // select.
        On(ScriptOpcode.ChaseOrder, Hunt);      // kind 18
        On(ScriptOpcode.FetchOrder, Fetch);     // kind 10
        On(ScriptOpcode.FleeOrder, () => _world.IssueOrder((short)Eval(), 1, 0, 0));
        On(ScriptOpcode.FollowOrder, Follow);   // kind 11
        On(ScriptOpcode.GoToObject, Go);        // kind 13
        On(ScriptOpcode.GoToTile, GoToTile);    // kind 15
        On(ScriptOpcode.ReadOrderKind, () => Memory.Accumulator = (byte)_world.ReadOrderKind((short)Eval()));
        On(ScriptOpcode.Teleport, Teleport);
        On(ScriptOpcode.WaitOrder, () => _world.IssueOrder((short)Eval(), 17, 0, 0));
    }

    private void Hunt()
    {
        int quarry = Names.Read(ScriptNameSlot.SelectedObject);
        // The target is the party leader, read from its name slot when the order is issued.
        _world.IssueOrder((short)Eval(), 18, quarry, 0);
    }

    private void Follow()
    {
        GetParams(2);
        // The second operand is the ordered object, and the first is the object it acts toward.
        _world.IssueOrder((short)_params[1], 11, (short)_params[0], 0);
    }

    private void Fetch()
    {
        GetParams(2);
        _world.IssueOrder((short)_params[1], 10, (short)_params[0], 0);
    }

    private void Go()
    {
        GetParams(2);
        _world.IssueOrder((short)_params[1], 13, (short)_params[0], 0);
    }

    private void GoToTile()
    {
        GetParams(3);
        // Operands 0 and 1 give the tile, and operand 2 is the ordered object.
        _world.IssueOrder((short)_params[2], 15, (short)_params[0], (short)_params[1]);
    }

    private void Teleport()
    {
        // Five words: the object, the destination, and the view mode; the party teleports
        // as a whole.
        GetParams(5);
        if (_params[0] is ScriptObjectReference.Party)
        {
            // The party teleports with operands 1 to 3, and the view-mode operand is not passed.
            Memory.Accumulator = (byte)_world.TeleportParty(
                (short)_params[1], (short)_params[2], (short)_params[3]);
            return;
        }
        // When the world returns no result, the accumulator is left unchanged.
        if (_world.Teleport(
                (short)_params[0], (short)_params[1], (short)_params[2], (short)_params[3], (byte)_params[4])
            is { } result)
            Memory.Accumulator = (byte)result;
    }

    private void SetRecord()
    {
        // The reference's leading word selects the targets: a name slot writes one object,
        // zero fans out over the party, and any other word is an external id whose objects
        // are written one by one.
        int selector = Peek(0) * 256 + Peek(1);
        // Exactly 0x8000, name slot 0, writes nothing and leaves the reference and value bytes
        // unread.
        if (selector is NameSlotReferences)
            return;

        (int Object, byte[] Fields)? reference = ReadComplexReference();
        if (reference is not var (obj, fields))
            throw new ScriptFatalException("Script SetRecordField names a name slot that holds no object.");

        // The value follows the reference bytes in the stream, so it is evaluated after them.
        Memory.Accumulator = Eval();
        int value = Memory.Accumulator;

        if (selector > NameSlotReferences)
        {
            StoreObject(obj, fields, value);
            return;
        }

        // Word 0 makes Find(0) the starting point, and the party walk begins after that object.
        if (selector is 0)
        {
            foreach (int member in PartyMembers(obj))
                StoreObject(member, fields, value);
        }
        else
        {
            // For example, word 0x0007 walks the objects with external id -7, starting from the
            // one Find returned.
            int member = _objects.NextWithExternalId(obj, -selector);
            while (member is not ScriptObjectReference.None)
            {
                StoreObject(member, fields, value);
                member = _objects.NextWithExternalId(member + 1, -selector);
            }
        }
    }
}
