/*
 * Lists the script opcodes, the string operand kinds and the trigger-list numbers.
 */
namespace DarkSun.Core.Scripting;

/// <summary>
/// Numbers run from 0 to 128 but skip 38, 74, 76–78, 83, 85–87, 96 and 113–117, so a dense table
/// indexed by opcode has 129 slots, 15 of them unused. The arithmetic block at 118–128 has four
/// operations each for byte and word but only AddLong and SubtractLong, because DivideLong is 1 and
/// MultiplyLong is 17.
/// </summary>
public enum ScriptOpcode : byte
{
    ClearCell = 0, DivideLong = 1, DecrementByte = 2, DecrementWord = 3,
    DecrementLong = 4, IncrementByte = 5, IncrementWord = 6, IncrementLong = 7,
    ChaseOrder = 8, BindEventTile = 9, CopyText = 10, DamagePercent = 11,
    AdjustMoney = 12, AssignVariable = 13, NotAccumulator = 14, StoryStatus = 15,
    LineOfSight = 16, MultiplyLong = 17, BranchTo = 18, CallLocal = 19, CallGlobal = 20,
    ReturnLocal = 21, LoadCell = 22, CompareValues = 23, SetAccumulator = 24,
    ReturnGlobal = 25, NearestObject = 26, VisibleTrigger = 27, HiddenTrigger = 28,
    ClearVisibility = 29, NegateNameId = 30, NegateIdName = 31, TestBits = 32,
    GrantExperience = 33, GameRequest = 34, TraceSource = 35, OpenShop = 36,
    SpawnActors = 37, CompareIf = 39, TraceVariable = 40, CompareOr = 41,
    ClearPicture = 42, ContinuePrompt = 43, WriteLog = 44, DamageObject = 45,
    TraceLine = 46, DropItems = 47, PassTime = 48, ExitScript = 49, FetchOrder = 50,
    SearchObjects = 51, NextPartyMember = 52, StartFight = 53, FleeOrder = 54,
    FollowOrder = 55, AskYesNo = 56, GiveItems = 57, GoToObject = 58,
    ReadBigNumber = 59, GoToTile = 60, ReadOrderKind = 61, BeginIf = 62,
    BeginElse = 63, SetRecordField = 64, SetOtherObject = 65, ReadText = 66,
    ReadNumber = 67, ReadMoney = 68, PartyJoin = 69, PartyLeave = 70,
    LockDoorFlag = 71, ShowMenu = 72, NextHeldItem = 73, TraceParams = 75,
    PrintText = 79, PrintValue = 80, NewLine = 81, RandomNumber = 82,
    ShowPicture = 84, RollSkill = 88, RollAbility = 89, CompareText = 90,
    MatchText = 91, TakeItems = 92, PlaySound = 93, Teleport = 94, PlayMusic = 95,
    EndCompare = 97, WaitOrder = 98, BeginWhile = 99, EndWhile = 100,
    AttackList = 101, LookList = 102, EndIf = 103, MoveTileList = 104,
    DoorTileList = 105, MoveBoxList = 106, DoorBoxList = 107, PickupList = 108,
    UseList = 109, TalkList = 110, NoOrdersList = 111, UseWithList = 112,
    AddByte = 118, SubtractByte = 119, MultiplyByte = 120, DivideByte = 121,
    AddWord = 122, SubtractWord = 123, MultiplyWord = 124, DivideWord = 125,
    AddLong = 126, SubtractLong = 127, RangeBetween = 128,
}

public enum StringOperandKind : byte { ObjectName = 1, Bytes = 2, Packed = 5 }

/// <summary>
/// Values are the odd numbers from 5 to 23, two apart, so they do not index a dense array directly.
/// </summary>
public enum TriggerList
{
    MoveTile = 5,
    DoorTile = 7,
    MoveBox = 9,
    DoorBox = 11,
    Use = 13,
    Talk = 15,
    Attack = 17,
    Look = 19,
    DoorAction = 21,
    UseWith = 23,
}
