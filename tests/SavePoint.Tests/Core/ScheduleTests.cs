/*
 * Checks ScheduleEngine's lock decision for a day state at a given moment, and the helpers around
 * it. These are DayState's day rollover, ScheduleView's next unlock, today's list, the upcoming
 * lock rule and warning lines, and TrustedClock's tamper checks. Times come from TestData.At, and
 * day 16 is a weekday.
 */
using SavePoint.Core;
using static SavePoint.Tests.Core.TestData;

namespace SavePoint.Tests.Core;

public class ScheduleTests
{
    [Fact]
    public void Preset_locks_the_night_and_counts_the_day()
    {
        var preset = AgePresets.For(AgeGroup.Elementary456);
        Assert.Equal((90, 150, true, 40), (preset.WeekdayLimitMinutes, preset.WeekendLimitMinutes, preset.ScheduleEnabled, preset.MaxGraceMinutes));

        var afternoon = ScheduleEngine.Evaluate(preset, Day(At(16, 15)), At(16, 15));
        // Nothing is used yet, so the full 90 weekday minutes remain.
        Assert.Equal(new Decision(false, LockReason.None, TimeSpan.FromMinutes(90), null), afternoon);

        // 밤 규칙은 자정을 넘어 다음 날 아침까지 이어진다.
        Assert.Equal(new Decision(true, LockReason.InBlockWindow, null, "night"), ScheduleEngine.Evaluate(preset, Day(At(16, 23)), At(16, 23)));
        Assert.Equal(new Decision(true, LockReason.InBlockWindow, null, "night"), ScheduleEngine.Evaluate(preset, Day(At(17, 6)), At(17, 6)));
    }

    [Fact]
    public void Allow_window_locks_outside_and_ends_the_remaining_time_inside()
    {
        // The second window wraps past midnight, and the 300-minute limit is high enough that
        // remaining time comes from the window's end.
        var s = With(Rule("study", RuleMode.Allow, 16, 18), Rule("late", RuleMode.Allow, 23, 1)) with { WeekdayLimitMinutes = 300 };

        // 15:00 is outside both allow windows.
        Assert.Equal(LockReason.OutsideAllowWindow, ScheduleEngine.Evaluate(s, Day(At(16, 15)), At(16, 15)).Reason);
        // At 17:00 the time left is the hour until the window ends, not the 300-minute limit.
        Assert.Equal(TimeSpan.FromHours(1), ScheduleEngine.Evaluate(s, Day(At(16, 17)), At(16, 17)).Remaining);
        // 00:30 falls inside the wrapping 23–1 window.
        Assert.False(ScheduleEngine.Evaluate(s, Day(At(17, 0, 30)), At(17, 0, 30)).Locked);
    }

    [Fact]
    public void Unlock_until_opens_a_block_window_until_it_runs_out()
    {
        var s = With(Rule("night", RuleMode.Block, 22, 7));
        var state = Day(At(16, 22)) with { UnlockUntil = At(16, 22, 30) };

        // At 22:10 the unlock opens the night block, and 20 minutes remain until the unlock ends.
        Assert.Equal(new Decision(false, LockReason.None, TimeSpan.FromMinutes(20), null), ScheduleEngine.Evaluate(s, state, At(16, 22, 10)));
        // The unlock ends at exactly 22:30, so that moment is locked again.
        Assert.Equal(LockReason.InBlockWindow, ScheduleEngine.Evaluate(s, state, At(16, 22, 30)).Reason);
    }

    [Fact]
    public void Daily_limit_takes_bonus_and_the_weekend_limit_and_the_next_block_window()
    {
        var s = With(Rule("night", RuleMode.Block, 22, 7));

        // 3600 s is the whole 60-minute weekday limit.
        Assert.Equal(LockReason.DailyLimitUsed, ScheduleEngine.Evaluate(s, Day(At(16, 15), used: 3600), At(16, 15)).Reason);
        // 600 s of bonus adds 10 minutes on top of a used-up limit.
        Assert.Equal(TimeSpan.FromMinutes(10), ScheduleEngine.Evaluate(s, Day(At(16, 15), used: 3600, bonus: 600), At(16, 15)).Remaining);
        // Day 19 is a Saturday: a 120-minute limit minus 60 used leaves 60.
        Assert.Equal(TimeSpan.FromMinutes(60), ScheduleEngine.Evaluate(s, Day(At(19, 15), used: 3600), At(19, 15)).Remaining);
        // At 21:30 the night rule starting at 22:00 cuts the 60 minutes to 30.
        Assert.Equal(TimeSpan.FromMinutes(30), ScheduleEngine.Evaluate(s, Day(At(16, 21, 30)), At(16, 21, 30)).Remaining);
    }

    [Fact]
    public void Force_lock_comes_before_everything()
    {
        var s = With(Rule("all", RuleMode.Allow, 0, 23));
        var state = Day(At(16, 12)) with { ForceLocked = true, UnlockUntil = At(16, 13) };

        // The forced lock wins over an all-day allow window and an active unlock.
        Assert.Equal(new Decision(true, LockReason.ForceLocked, null, null), ScheduleEngine.Evaluate(s, state, At(16, 12)));
    }

    [Fact]
    public void Day_rollover_resets_the_day_but_keeps_an_unlock_past_midnight()
    {
        var state = Day(At(16, 23), used: 500, bonus: 60) with { ForceLocked = true, UnlockUntil = At(17, 1) };

        // The same date returns the very same instance.
        Assert.Same(state, DayState.ForDate(state, new DateOnly(2026, 12, 16)));
        var next = DayState.ForDate(state, new DateOnly(2026, 12, 17));
        // A new day clears usage, bonus and the forced lock, but keeps an unlock that runs past
        // the new day's midnight.
        Assert.Equal((0, 0, false, At(17, 1)), (next.UsedSeconds, next.BonusSeconds, next.ForceLocked, next.UnlockUntil));
        Assert.Empty(next.GameUsedSeconds);

        // An unlock that expired before the new day is dropped.
        Assert.Null(DayState.ForDate(state with { UnlockUntil = At(16, 23, 30) }, new DateOnly(2026, 12, 17)).UnlockUntil);
    }

    [Fact]
    public void View_shows_next_unlock_todays_schedule_and_the_rule_that_locks_next()
    {
        var night = Rule("night", RuleMode.Block, 22, 7);
        var s = With(night, Rule("homework", RuleMode.Block, 17, 18, RuleKind.Schedule),
            Rule("morning", RuleMode.Block, 8, 9, RuleKind.Schedule));

        // At 23:00 inside the night rule, the next unlock is at 07:00 the next morning. A forced
        // lock or an unlocked moment gives null.
        Assert.Equal(At(17, 7), ScheduleView.NextUnlockAt(s, Day(At(16, 23)), At(16, 23)));
        Assert.Null(ScheduleView.NextUnlockAt(s, Day(At(16, 23)) with { ForceLocked = true }, At(16, 23)));
        Assert.Null(ScheduleView.NextUnlockAt(s, Day(At(16, 12)), At(16, 12)));

        var today = ScheduleView.TodaySchedule(s, At(16, 17, 30));
        // At 17:30 only homework comes back, with its start and end on that day; the night rule
        // and the ended morning rule are absent.
        Assert.Equal(new ScheduleItem("homework", "homework", At(16, 17), At(16, 18), true), Assert.Single(today));

        // At 21:00 with a one-hour lookahead, the night rule starting at 22:00 is returned as the
        // same instance.
        Assert.Same(night, ScheduleView.UpcomingLockRule(s, Day(At(16, 21)), At(16, 21), TimeSpan.FromHours(1)));
        Assert.Null(ScheduleView.UpcomingLockRule(s, Day(At(16, 12)), At(16, 12), TimeSpan.FromMinutes(10)));
    }

    [Fact]
    public void Warnings_fire_on_the_lowest_line_crossed()
    {
        // Arguments are previous and current remaining seconds. 601 to 600 reaches the 10-minute
        // line.
        Assert.Equal(10, ScheduleView.WarningMinutesCrossed(601, 600));
        // 301 to 59 crosses both the 5-minute and the 1-minute lines, and the lowest one, 1, is
        // returned.
        Assert.Equal(1, ScheduleView.WarningMinutesCrossed(301, 59));
        // 600 was already at the line, so 590 crosses nothing new. A null previous value, or
        // reaching zero, also gives null.
        Assert.Null(ScheduleView.WarningMinutesCrossed(600, 590));
        Assert.Null(ScheduleView.WarningMinutesCrossed(null, 59));
        Assert.Null(ScheduleView.WarningMinutesCrossed(61, 0));
    }

    [Fact]
    public void Clock_anchors_on_the_saved_time_and_sees_tampering_both_ways()
    {
        // The wall clock reads 17:50, before the saved 18:00, so the clock starts tampered and
        // anchors on the saved time. 5000 − 2000 ms adds 3 s, giving 18:00:03.
        var clock = new TrustedClock(At(16, 17, 50), 2_000, At(16, 18));
        Assert.True(clock.StartedTampered);
        Assert.Equal(At(16, 18).AddSeconds(3), clock.Now(5_000));

        var fair = new TrustedClock(At(16, 17, 59), 0, At(16, 18));
        Assert.False(fair.StartedTampered);
        Assert.Equal(At(16, 17, 59), fair.Now(0));
        // Against a trusted 17:59, a wall time of 18:03 is ahead by 4 minutes and 17:55 is behind,
        // so both count as tampered. 18:00, one minute ahead, is accepted.
        Assert.True(fair.IsWallTampered(At(16, 18, 3), 0));
        Assert.True(fair.IsWallTampered(At(16, 17, 55), 0));
        Assert.False(fair.IsWallTampered(At(16, 18), 0));
    }
}
