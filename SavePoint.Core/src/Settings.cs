namespace SavePoint.Core;

/// <summary>Gesamte Konfiguration. Limits in Minuten.</summary>
public record Settings(
    int WeekdayLimitMinutes,
    int WeekendLimitMinutes,
    bool ScheduleEnabled,
    IReadOnlyList<TimeRule> Rules,
    IReadOnlyList<GameLimit> GameLimits,
    int MaxGraceMinutes = 40);
