/*
 * Builds the shared fixtures: times on whole days of one month at UTC+9, fresh day states with
 * chosen used and bonus seconds, whole-hour rules whose name equals their id, and settings with 60
 * weekday and 120 weekend minutes and the schedule on.
 */
using SavePoint.Core;

namespace SavePoint.Tests.Core;

/// <summary>테스트가 함께 쓰는 시각·설정 만들기.</summary>
internal static class TestData
{
    public static readonly TimeSpan Kst = TimeSpan.FromHours(9);

    // 2026-12-16은 수요일, 2026-12-19는 토요일.
    public static DateTimeOffset At(int day, int hour, int minute = 0) => new(2026, 12, day, hour, minute, 0, Kst);

    /// <summary>
    /// DateTime keeps the local clock reading, so the date is the one at UTC+9.
    /// </summary>
    public static DayState Day(DateTimeOffset at, int used = 0, int bonus = 0) =>
        DayState.ForDate(DateOnly.FromDateTime(at.DateTime)) with { UsedSeconds = used, BonusSeconds = bonus };

    public static TimeRule Rule(string id, RuleMode mode, int startHour, int endHour,
        RuleKind kind = RuleKind.Rest, RuleDays days = RuleDays.All) =>
        new(id, id, mode, new TimeOnly(startHour, 0), new TimeOnly(endHour, 0), days, true, kind);

    public static Settings With(params TimeRule[] rules) => new(60, 120, true, rules, Array.Empty<GameLimit>());
}
