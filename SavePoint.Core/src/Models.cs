/*
 * Declares shared enums for rules, days, age groups and lock or block reasons, plus a constant
 * pipe name.
 */
namespace SavePoint.Core;

public enum RuleKind { Rest, Schedule }
public enum RuleMode { Block, Allow }

/// <summary>
/// Each day is one bit, with Monday lowest. Weekday is the five low bits (31) and Weekend the top
/// two (96), so Weekday | Weekend equals All (127).
/// </summary>
[Flags]
public enum RuleDays
{
    None = 0, Monday = 0b0000001, Tuesday = 0b0000010, Wednesday = 0b0000100, Thursday = 0b0001000,
    Friday = 0b0010000, Saturday = 0b0100000, Sunday = 0b1000000,
    Weekday = 0b0011111, Weekend = 0b1100000, All = 0b1111111
}

public enum AgeGroup { Elementary123, Elementary456, Middle }

public enum LockReason { None, ForceLocked, OutsideAllowWindow, InBlockWindow, DailyLimitUsed }

public enum GameBlockReason { None, DeviceLocked, GameBlocked, GameDailyLimitUsed }

public static class IpcPipe
{
    public const string Name = "SavePoint";
}
