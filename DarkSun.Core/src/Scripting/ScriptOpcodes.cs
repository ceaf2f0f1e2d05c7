namespace DarkSun.Core.Scripting;

/// <summary>Names of the script opcodes, indexed by the opcode byte.</summary>
public static class ScriptOpcodes
{
    /// <summary>One entry per opcode value <c>0x00</c> through <c>0x80</c>.</summary>
    private static readonly string[] Names =
    [
        "ClearCell", "DivideLong", "DecrementByte", "DecrementWord", "DecrementLong", "IncrementByte", "IncrementWord", "IncrementLong", "ChaseOrder", "BindEventTile",
        "CopyText", "DamagePercent", "AdjustMoney", "AssignVariable", "NotAccumulator", "StoryStatus", "LineOfSight", "MultiplyLong", "BranchTo", "CallLocal",
        "CallGlobal", "ReturnLocal", "LoadCell", "CompareValues", "SetAccumulator", "ReturnGlobal", "NearestObject", "VisibleTrigger", "HiddenTrigger", "ClearVisibility",
        "NegateNameId", "NegateIdName", "TestBits", "GrantExperience", "GameRequest", "TraceSource", "OpenShop", "SpawnActors", "Unassigned", "CompareIf",
        "TraceVariable", "CompareOr", "ClearPicture", "ContinuePrompt", "WriteLog", "DamageObject", "TraceLine", "DropItems", "PassTime", "ExitScript",
        "FetchOrder", "SearchObjects", "NextPartyMember", "StartFight", "FleeOrder", "FollowOrder", "AskYesNo", "GiveItems", "GoToObject", "ReadBigNumber",
        "GoToTile", "ReadOrderKind", "BeginIf", "BeginElse", "SetRecordField", "SetOtherObject", "ReadText", "ReadNumber", "ReadMoney", "PartyJoin",
        "PartyLeave", "LockDoorFlag", "ShowMenu", "NextHeldItem", "Unassigned", "TraceParams", "Unassigned", "Unassigned", "Unassigned", "PrintText",
        "PrintValue", "NewLine", "RandomNumber", "Unassigned", "ShowPicture", "Unassigned", "Unassigned", "Unassigned", "RollSkill", "RollAbility",
        "CompareText", "MatchText", "TakeItems", "PlaySound", "Teleport", "PlayMusic", "Unassigned", "EndCompare", "WaitOrder", "BeginWhile",
        "EndWhile", "AttackList", "LookList", "EndIf", "MoveTileList", "DoorTileList", "MoveBoxList", "DoorBoxList", "PickupList", "UseList",
        "TalkList", "NoOrdersList", "UseWithList", "Unassigned", "Unassigned", "Unassigned", "Unassigned", "Unassigned", "AddByte", "SubtractByte",
        "MultiplyByte", "DivideByte", "AddWord", "SubtractWord", "MultiplyWord", "DivideWord", "AddLong", "SubtractLong", "RangeBetween",
    ];

    /// <summary>Name of the opcode, <c>Illegal{value:X2}</c> outside <c>0x00..0x80</c>.</summary>
    public static string Name(byte opcode) => opcode < Names.Length ? Names[opcode] : $"Illegal{opcode:X2}";
}
