/*
 * Derives display data for the UI from the same rules and ScheduleEngine.Evaluate: when the
 * current lock will end, the rest of today's schedule windows, the block rule waiting when the
 * remaining time runs out, and which low-time warning was just crossed.
 */
namespace SavePoint.Core;

/// <summary>UI가 보여줄 스케줄 표시 항목입니다.</summary>
public record ScheduleItem(string RuleId, string Name, DateTimeOffset Start, DateTimeOffset End, bool IsNow);

/// <summary>UI가 보여줄 스케줄 표시용 근접 계산 모음입니다.</summary>
public static class ScheduleView
{
    private const int MinutesPerWeek = 7 * 24 * 60;

    /// <summary>현재 잠긴 상태에서 다음 잠금 해제 시각을 계산합니다.</summary>
    public static DateTimeOffset? NextUnlockAt(Settings settings, DayState state, DateTimeOffset now)
    {
        var decision = ScheduleEngine.Evaluate(settings, state, now);
        // A force lock has no scheduled end, so no time is reported for it, nor when nothing is
        // locked.
        if (!decision.Locked || decision.Reason == LockReason.ForceLocked)
        {
            return null;
        }

        // Steps forward minute by minute from the start of the current minute for up to one week
        // (10,080 checks), building the day state for each checked date; the first unlocked minute
        // is returned, or null if the whole week stays locked.
        var minuteStart = new DateTimeOffset(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0, now.Offset);
        for (var i = 1; i <= MinutesPerWeek; i++)
        {
            var checkTime = minuteStart.AddMinutes(i);
            var checkDate = DateOnly.FromDateTime(checkTime.DateTime);
            var virtualState = DayState.ForDate(state, checkDate);

            if (!ScheduleEngine.Evaluate(settings, virtualState, checkTime).Locked)
            {
                return checkTime;
            }
        }

        return null;
    }

    /// <summary>오늘의 스케줄 창 목록을 오름차순으로 반환합니다.</summary>
    public static IReadOnlyList<ScheduleItem> TodaySchedule(Settings settings, DateTimeOffset now)
    {
        if (settings.Rules is null || settings.Rules.Count == 0)
        {
            return Array.Empty<ScheduleItem>();
        }

        var today = DateOnly.FromDateTime(now.DateTime);
        var items = new List<ScheduleItem>();

        // 어제 저녁에 시작한 밤샘 규칙은 오늘 새벽까지 이어지므로 어제 것도 본다.
        foreach (var (r, date) in settings.Rules.SelectMany(r => new[] { (r, today.AddDays(-1)), (r, today) }))
        {
            // Only enabled Schedule-kind rules are listed, allow and block alike; windows already
            // ended are dropped, while ones starting later today stay.
            if (!r.Enabled || r.Kind != RuleKind.Schedule || !ScheduleEngine.DoesRuleApplyOnDate(r.Days, date))
            {
                continue;
            }

            var endDate = r.Start > r.End ? date.AddDays(1) : date;
            var start = new DateTimeOffset(date, r.Start, now.Offset);
            var end = new DateTimeOffset(endDate, r.End, now.Offset);
            if (end <= now)
            {
                continue;
            }

            // IsNow marks the window that contains now.
            var isNow = start <= now && now < end;
            items.Add(new ScheduleItem(r.Id, r.Name, start, end, isNow));
        }

        return items.OrderBy(item => item.Start).ThenBy(item => item.End).ToList();
    }

    /// <summary>잠금을 유발하는 시간대 규칙을 찾습니다.</summary>
    public static TimeRule? UpcomingLockRule(Settings settings, DayState state, DateTimeOffset now, TimeSpan remaining)
    {
        // Evaluates the moment the remaining time runs out with the same day state; only a
        // block-window lock carries a rule id, so any other cause gives null.
        var decision = ScheduleEngine.Evaluate(settings, state, now + remaining);
        if (decision.RuleId is not null)
        {
            return settings.Rules.FirstOrDefault(r => r.Id == decision.RuleId);
        }

        return null;
    }

    /// <summary>잔여 시간이 경고 기준선(10/5/1분)을 이번에 내려갔는지 계산합니다.</summary>
    public static int? WarningMinutesCrossed(int? previousRemainingSeconds, int? remainingSeconds)
    {
        // With previous 700 and remaining 50 seconds, the 600, 300 and 60 marks are all passed;
        // the loop runs from 10 down to 1, so the smallest crossed mark, 1, is returned.
        if (previousRemainingSeconds is not { } previous || remainingSeconds is not { } remaining || remaining <= 0)
        {
            return null;
        }

        int? result = null;
        foreach (var minutes in new[] { 10, 5, 1 })
        {
            if (previous > minutes * 60 && remaining <= minutes * 60)
            {
                result = minutes;
            }
        }

        return result;
    }
}
