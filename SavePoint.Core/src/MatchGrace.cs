namespace SavePoint.Core;

/// <summary>
/// Threaded through every iteration by <see cref="MatchGrace.Evaluate"/>.
/// All state is local to the agent, so nothing here crosses the IPC.
/// </summary>
/// <param name="GraceStartedAt">
/// Anchor of the cap window: set when a match outlasts the limit, cleared when the
/// match ends or the device unlocks. Null while no window is live.
/// </param>
/// <param name="GraceUsedForThisLock">
/// One window per continuous lock episode. Goes true when the cap is hit or when a
/// match ends after a window started, and stays true until the device unlocks.
/// </param>
/// <param name="WasInMatch">
/// Edge detection for a newly entered match. Recomputed every pass; must be carried in
/// state because the edge spans iterations.
/// </param>
public record GraceState(DateTimeOffset? GraceStartedAt, bool GraceUsedForThisLock, bool WasInMatch);

/// <param name="HoldLock">Keep the device unlocked despite an expired limit (the match-grace window).</param>
/// <param name="GraceRemaining">How long the agent will keep holding off the lock, in wall-clock time.
/// Null when nothing is held.</param>
/// <param name="NewMatchNearEnd">True when a match newly started while the unlocked device had
/// no more than the near-end threshold of time left.</param>
public record GraceDecision(bool HoldLock, TimeSpan? GraceRemaining, bool NewMatchNearEnd, GraceState Next);

/// <summary>
/// Match-outlast grace: while League of Legends has a live match, a limit window
/// may run long instead of cutting mid-game. Pure: the agent feeds <c>inMatch</c>
/// from its own probe and persists <see cref="GraceState"/>.
/// </summary>
public static class MatchGrace
{
    /// <summary>
    /// Remaining time below which entering a match counts as starting near the end.
    /// </summary>
    private static readonly TimeSpan NearEndThreshold = TimeSpan.FromMinutes(15);

    /// <summary>
    /// One pass. The caller re-runs it every iteration; only <see cref="GraceState"/> evolves.
    /// </summary>
    public static GraceDecision Evaluate(Settings s, Decision device, bool inMatch, DateTimeOffset now,
        GraceState state)
    {
        ArgumentNullException.ThrowIfNull(s);
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(state);

        if (!device.Locked)
        {
            // The device is unlocked: whatever grace was consumed is irrelevant now,
            // and the window re-arms for the next lock episode.
            var nearEnd = !state.WasInMatch && inMatch && device.Remaining is { } r && r <= NearEndThreshold;
            return new GraceDecision(false, null, nearEnd, new GraceState(null, false, inMatch));
        }

        // Below here the device is locked. ForceLocked and schedule block windows never grant grace.
        if (s.MaxGraceMinutes <= 0 || !AllowsGrace(s, device))
        {
            return new GraceDecision(false, null, false, new GraceState(null, state.GraceUsedForThisLock, inMatch));
        }

        if (state.GraceUsedForThisLock)
        {
            return new GraceDecision(false, null, false, new GraceState(null, true, inMatch));
        }

        if (!inMatch)
        {
            // No match running: a window that had already started is spent.
            return new GraceDecision(false, null, false,
                new GraceState(null, state.GraceStartedAt.HasValue, false));
        }

        var anchor = state.GraceStartedAt ?? now;
        var cap = TimeSpan.FromMinutes(s.MaxGraceMinutes);
        var spent = now - anchor;
        if (spent >= cap)
        {
            // Cap reached: allow the lock even if the match is still running.
            return new GraceDecision(false, null, false, new GraceState(null, true, true));
        }

        return new GraceDecision(true, cap - spent, false, new GraceState(anchor, false, true));
    }

    /// <summary>
    /// True when some running process has the League game executable's name,
    /// compared case-insensitively.
    /// </summary>
    public static bool IsLolInMatch(IEnumerable<string> runningExeNames)
        => runningExeNames is not null
            && runningExeNames.Any(name => string.Equals(name, "League of Legends.exe",
                StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A forced lock never gets grace, and neither does a block window that belongs to
    /// a schedule rule. Everything else does.
    /// </summary>
    private static bool AllowsGrace(Settings s, Decision device)
    {
        if (device.Reason == LockReason.ForceLocked) return false;
        if (device.Reason == LockReason.InBlockWindow && device.RuleId is { } id
            && s.Rules.FirstOrDefault(r => r.Id == id) is { } rule)
        {
            if (rule.Kind == RuleKind.Schedule) return false;
        }
        return true;
    }
}
