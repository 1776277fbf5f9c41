/*
 * Decides whether a game may run now and for how long. Evaluate takes the device-wide verdict from
 * ScheduleEngine first, then the game's own limit and today's recorded seconds for it, and returns
 * the smaller of the two remaining times. A game with no matching limit is allowed with whatever
 * time the schedule leaves.
 */
namespace SavePoint.Core;

public record GameDecision(
    bool Allowed,
    GameBlockReason Reason,
    TimeSpan? Remaining);

public static class GameLimitEngine
{
    public static GameDecision Evaluate(Settings s, DayState state, string gameId, DateTimeOffset now)
    {
        var timeDecision = ScheduleEngine.Evaluate(s, state, now);
        if (timeDecision.Locked)
        {
            return new GameDecision(false, GameBlockReason.DeviceLocked, null);
        }

        // DateTimeOffset.DateTime is clock time in now's own offset, so the day follows that
        // offset, not UTC.
        var today = DateOnly.FromDateTime(now.DateTime);
        var todayState = DayState.ForDate(state, today);
        var limit = FindGameLimit(s.GameLimits, gameId);

        if (limit is null)
        {
            return new GameDecision(true, GameBlockReason.None, timeDecision.Remaining);
        }

        if (limit.Blocked)
        {
            return new GameDecision(false, GameBlockReason.GameBlocked, null);
        }

        // Example: DailyMinutes 30 gives 1800 seconds, and with 1500 used, 300 seconds remain; a
        // schedule remaining of 2 minutes would then cap the result at 2 minutes.
        var usedForGame = GetGameUsedSeconds(todayState.GameUsedSeconds, gameId);
        var limitSec = limit.DailyMinutes * 60;
        var gameRemainingSec = limitSec - usedForGame;
        if (gameRemainingSec <= 0)
        {
            return new GameDecision(false, GameBlockReason.GameDailyLimitUsed, null);
        }

        var gameRemaining = TimeSpan.FromSeconds(gameRemainingSec);
        // A null schedule remaining counts as unbounded, so the game allowance is returned.
        var allowedRemaining = timeDecision.Remaining is { } tr && tr < gameRemaining
            ? tr
            : gameRemaining;

        return new GameDecision(true, GameBlockReason.None, allowedRemaining);
    }

    private static GameLimit? FindGameLimit(IReadOnlyList<GameLimit> limits, string gameId)
    {
        if (limits is null || string.IsNullOrWhiteSpace(gameId))
        {
            return null;
        }

        foreach (var limit in limits)
        {
            if (string.Equals(limit.GameId, gameId, StringComparison.OrdinalIgnoreCase))
            {
                return limit;
            }
        }

        return null;
    }

    private static int GetGameUsedSeconds(IReadOnlyDictionary<string, int> gameUsedSeconds, string gameId)
    {
        if (gameUsedSeconds is null || string.IsNullOrWhiteSpace(gameId))
        {
            return 0;
        }

        // Tries the exact key first, then a case-insensitive scan that takes the first matching
        // key in enumeration order.
        if (gameUsedSeconds.TryGetValue(gameId, out var exact))
        {
            return exact;
        }

        foreach (var pair in gameUsedSeconds)
        {
            if (string.Equals(pair.Key, gameId, StringComparison.OrdinalIgnoreCase))
            {
                return pair.Value;
            }
        }

        return 0;
    }
}
