namespace SavePoint.Core;

/// <summary>
/// 나이대별 대략값을 만든다.
/// 같은 나이대를 고르면 같은 결과가 나온다 — 생성 시각 같은 외부 값은 입력으로 받지 않는다.
/// </summary>
public static class AgePresets
{
    public static Settings For(AgeGroup ageGroup) => ageGroup switch
    {
        // 1~3학년: 주중 1시간 / 주말 2시간 / 밤 9시.
        AgeGroup.Elementary123 => CreatePreset(weekdayMinutes: 60, weekendMinutes: 120, nightStartHour: 21),

        // 4~6학년: 주중 1시간 30분 / 주말 2시간 30분 / 밤 10시.
        AgeGroup.Elementary456 => CreatePreset(weekdayMinutes: 90, weekendMinutes: 150, nightStartHour: 22),

        // 중학생: 주중 2시간 / 주말 3시간 / 밤 11시.
        AgeGroup.Middle => CreatePreset(weekdayMinutes: 120, weekendMinutes: 180, nightStartHour: 23),

        // 그 밖의 나이대는 초등 4~6 수준을 기본으로 둔다.
        _ => CreatePreset(weekdayMinutes: 90, weekendMinutes: 150, nightStartHour: 22)
    };

    private static Settings CreatePreset(int weekdayMinutes, int weekendMinutes, int nightStartHour)
    {
        // 밤 규칙 — 주말에도 적용(날짜 제한 없음).
        var nightRule = new TimeRule(
            Id: "night",
            Name: "밤 잠금 규칙",
            Mode: RuleMode.Block,
            Start: new TimeOnly(nightStartHour, 0),
            End: new TimeOnly(7, 0),
            Days: RuleDays.All,
            Enabled: true,
            Kind: RuleKind.Rest);

        return new Settings(
            WeekdayLimitMinutes: weekdayMinutes,
            WeekendLimitMinutes: weekendMinutes,
            ScheduleEnabled: true,
            Rules: new[] { nightRule },
            GameLimits: Array.Empty<GameLimit>(),
            MaxGraceMinutes: 40);
    }
}
