/*
 * Decides whether the PC must be locked at a given instant and, when it is not, how long until the
 * next lock. Evaluate checks causes in a fixed order: a force lock, then allow and block time
 * windows, then the daily time budget, and returns at the first one that locks. The helpers turn
 * each enabled rule into concrete windows on yesterday, today and tomorrow, so a window crossing
 * midnight is seen from both sides. An active unlock only overrides the window checks; the daily
 * budget still applies.
 */
namespace SavePoint.Core;

/// <summary>
/// 설정과 현재 일 상태로부터 지금 이 순간 PC가 잠겨야 하는지를 판정하는 순수 함수 모음입니다.
/// 시계 시각이 아닌 명시적 <see cref="DateTimeOffset"/> 인자만 사용합니다.
/// </summary>
public static class ScheduleEngine
{
    /// <summary>현재 설정·일 상태·시각으로 현재 잠금 여부와 근거를 판정합니다.</summary>
    public static Decision Evaluate(Settings settings, DayState state, DateTimeOffset now)
    {
        // The date comes from now's own clock time, so the day boundary follows now.Offset, not
        // UTC.
        var today = DateOnly.FromDateTime(now.DateTime);
        var s = DayState.ForDate(state, today);

        // 1. 강제 잠금 — 모든 것에 우선
        if (s.ForceLocked)
        {
            return new Decision(true, LockReason.ForceLocked, null, null);
        }

        // An unlock is active only strictly before UnlockUntil; at that instant it has already
        // expired.
        var hasActiveUnlock = s.UnlockUntil is { } untilUnlock && now < untilUnlock;

        // 2. 시간대 규칙
        TimeSpan? untilUnlockEnd = null;
        TimeSpan? untilWindowEnd = null;
        TimeSpan? untilNextWindow = null;

        if (settings.ScheduleEnabled)
        {
            var allowWindows = BuildWindows(settings.Rules, RuleMode.Allow, today, now.Offset);
            // Allow rules restrict time only on a day one applies to, or while a window carried
            // over from yesterday is still open; otherwise this check is skipped and nothing locks
            // for being outside a window.
            if (HasApplicableAllowRuleToday(settings.Rules, today, allowWindows, now))
            {
                // Merging joins back-to-back or overlapping allow windows, so the reported end is
                // where allowed time really stops; 09:00–12:00 and 12:00–15:00 give an end at
                // 15:00, not 12:00.
                var mergedAllows = MergeWindows(allowWindows);
                RuleWindow? current = null;
                foreach (var w in mergedAllows)
                {
                    if (w.Start <= now && now < w.End)
                    {
                        current = w;
                        break;
                    }
                }

                if (current is null)
                {
                    if (!hasActiveUnlock)
                    {
                        return new Decision(true, LockReason.OutsideAllowWindow, null, null);
                    }

                    untilUnlockEnd = s.UnlockUntil!.Value - now;
                }
                else
                {
                    untilWindowEnd = current.Value.End - now;
                }
            }

            var blockWindows = BuildWindows(settings.Rules, RuleMode.Block, today, now.Offset);
            foreach (var w in blockWindows)
            {
                if (w.Start <= now && now < w.End)
                {
                    if (!hasActiveUnlock)
                    {
                        return new Decision(true, LockReason.InBlockWindow, null, w.RuleId);
                    }

                    var unlockUntil = s.UnlockUntil!.Value;
                    // An unlock that outlasts the block window makes the block irrelevant; only an
                    // unlock ending earlier shortens the time to lock, and the smallest such gap
                    // is kept.
                    if (unlockUntil < w.End)
                    {
                        var beforeResume = unlockUntil - now;
                        if (untilUnlockEnd is not { } currentBeforeResume || beforeResume < currentBeforeResume)
                        {
                            untilUnlockEnd = beforeResume;
                        }
                    }
                }
                else if (w.Start > now)
                {
                    // Keeps the nearest future block start, which can come from tomorrow's windows
                    // after midnight.
                    var untilStart = w.Start - now;
                    if (untilNextWindow is not { } currentNext || untilStart < currentNext)
                    {
                        untilNextWindow = untilStart;
                    }
                }
            }
        }

        // 3. 시간대 규칙을 통과한 뒤에만 일일 한도를 검사합니다.
        var remaining = (IsWeekend(today) ? settings.WeekendLimitMinutes : settings.WeekdayLimitMinutes) * 60
                        + s.BonusSeconds
                        - s.UsedSeconds;
        // Remaining seconds are the weekday or weekend limit in minutes × 60 + bonus − used; a
        // 60-minute limit with 300 bonus and 3000 used leaves 3600+300−3000 = 900. Zero or less
        // locks.
        if (remaining <= 0)
        {
            return new Decision(true, LockReason.DailyLimitUsed, null, null);
        }

        // The time to lock is the smallest of the budget, the current allow window's end, the next
        // block start and the unlock's end; with 900 seconds left and an allow window ending in 10
        // minutes, the result is 10 minutes.
        var untilLock = TimeSpan.FromSeconds(remaining);

        if (untilWindowEnd is { } we && we < untilLock)
        {
            untilLock = we;
        }

        if (untilNextWindow is { } nw && nw < untilLock)
        {
            untilLock = nw;
        }

        if (untilUnlockEnd is { } bw && bw < untilLock)
        {
            untilLock = bw;
        }

        return new Decision(false, LockReason.None, untilLock, null);
    }

    /// <summary>
    /// True when an enabled allow rule names today's weekday, or when now lies in an allow window,
    /// which catches a Monday 22:00–02:00 rule still running early on a Tuesday it does not name.
    /// </summary>
    private static bool HasApplicableAllowRuleToday(
        IReadOnlyList<TimeRule> rules,
        DateOnly today,
        List<RuleWindow> allowWindows,
        DateTimeOffset now)
    {
        foreach (var r in rules)
        {
            if (r.Enabled && r.Mode == RuleMode.Allow && DoesRuleApplyOnDate(r.Days, today))
            {
                return true;
            }
        }

        foreach (var w in allowWindows)
        {
            if (w.Start <= now && now < w.End)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A Start later than End means the window crosses midnight and ends the next day, so
    /// 22:00–02:00 on Monday becomes Monday 22:00 to Tuesday 02:00. Equal Start and End produce no
    /// window because end must be after start. Every window uses the caller's offset.
    /// </summary>
    private static List<RuleWindow> BuildWindows(IReadOnlyList<TimeRule> rules, RuleMode mode, DateOnly today, TimeSpan offset)
    {
        var windows = new List<RuleWindow>();
        var yesterday = today.AddDays(-1);
        var tomorrow = today.AddDays(1);
        var dates = new[] { yesterday, today, tomorrow };

        foreach (var r in rules)
        {
            if (!r.Enabled || r.Mode != mode)
            {
                continue;
            }

            foreach (var date in dates)
            {
                if (!DoesRuleApplyOnDate(r.Days, date))
                {
                    continue;
                }

                var endDate = r.Start > r.End ? date.AddDays(1) : date;
                var start = new DateTimeOffset(date, r.Start, offset);
                var end = new DateTimeOffset(endDate, r.End, offset);
                if (end > start)
                {
                    windows.Add(new RuleWindow(r.Id, start, end));
                }
            }
        }

        return windows;
    }

    /// <summary>
    /// Sorted by start then end, each window that starts at or before the last merged end is folded
    /// into it, extending the end if needed; touching windows merge too. The merged span keeps the
    /// first rule id, and zero or one window returns the input list itself.
    /// </summary>
    private static List<RuleWindow> MergeWindows(List<RuleWindow> windows)
    {
        if (windows.Count <= 1)
        {
            return windows;
        }

        var sorted = windows.OrderBy(w => w.Start).ThenBy(w => w.End).ToList();
        var merged = new List<RuleWindow> { sorted[0] };

        for (var i = 1; i < sorted.Count; i++)
        {
            var w = sorted[i];
            var lastIndex = merged.Count - 1;
            var last = merged[lastIndex];

            if (w.Start <= last.End)
            {
                var newEnd = w.End > last.End ? w.End : last.End;
                merged[lastIndex] = last with { End = newEnd };
            }
            else
            {
                merged.Add(w);
            }
        }

        return merged;
    }

    /// <summary>
    /// Days is a bit set; a date applies only when its weekday bit is set.
    /// </summary>
    public static bool DoesRuleApplyOnDate(RuleDays days, DateOnly date)
    {
        var d = ToRuleDay(date.DayOfWeek);
        return d != RuleDays.None && (days & d) == d;
    }

    private static RuleDays ToRuleDay(DayOfWeek dayOfWeek) => dayOfWeek switch
    {
        DayOfWeek.Monday => RuleDays.Monday,
        DayOfWeek.Tuesday => RuleDays.Tuesday,
        DayOfWeek.Wednesday => RuleDays.Wednesday,
        DayOfWeek.Thursday => RuleDays.Thursday,
        DayOfWeek.Friday => RuleDays.Friday,
        DayOfWeek.Saturday => RuleDays.Saturday,
        DayOfWeek.Sunday => RuleDays.Sunday,
        _ => RuleDays.None
    };

    private static bool IsWeekend(DateOnly date) =>
        date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;

    private readonly record struct RuleWindow(string RuleId, DateTimeOffset Start, DateTimeOffset End);
}
