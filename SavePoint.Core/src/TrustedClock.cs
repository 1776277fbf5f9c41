/*
 * Builds a time-limit clock from three startup values: the wall time, a monotonic millisecond
 * count, and the wall time saved by an earlier run. The anchor is fixed when the clock is
 * constructed. Each later call to Now only adds the monotonic milliseconds that have passed since
 * then, and IsWallTampered compares a fresh wall reading against that result.
 */
namespace SavePoint.Core;

/// <summary>
/// Offline time-limit clock. Spans are measured with a monotonic tick counter
/// (Environment.TickCount64-style) so changing the PC's wall clock cannot add or steal
/// minutes. The only use of wall-clock time is detecting that it was moved backwards
/// far enough that a day rollover might have been skipped by changing the date.
/// </summary>
/// <param name="wallNow">Wall clock at service start.</param>
/// <param name="ticksMs">Monotonic milliseconds at service start (e.g. Environment.TickCount64).</param>
/// <param name="lastKnown">Persisted last-known wall time from a previous run, if any.</param>
public sealed class TrustedClock(DateTimeOffset wallNow, long ticksMs, DateTimeOffset? lastKnown)
{
    /// <summary>
    /// Backward wall movements larger than this are treated as a time change rather
    /// than ordinary jitter (NTP step, DST fold, manual re-set).
    /// </summary>
    public static readonly TimeSpan Tolerance = TimeSpan.FromMinutes(2);

    /// <summary>
    /// If the wall time at start is more than Tolerance behind the saved time, the saved time
    /// becomes the anchor. For example, saved 18:00 and wall 17:50 gives an anchor of 18:00. Saved
    /// 18:00 and wall 17:59 is not earlier than 17:58, so the anchor is 17:59. StartedTampered
    /// repeats this same test.
    /// </summary>
    private readonly DateTimeOffset _anchor =
        lastKnown is { } prev && wallNow < prev - Tolerance
            ? prev.ToOffset(wallNow.Offset)   // preserve the caller's offset representation; ordering vs Now() is offset-independent
            : wallNow;

    /// <summary>
    /// Now(t) adds t minus this value to the anchor, so a start of 2,000 and a t of 5,000 gives the
    /// anchor plus 3 seconds. Callers must pass ticks from the same counter that was used at
    /// construction.
    /// </summary>
    private readonly long _anchorTicksMs = ticksMs;

    /// <summary>True when startup found the persisted wall time ahead of the new wall time.</summary>
    public bool StartedTampered { get; } = lastKnown is { } p && wallNow < p - Tolerance;

    /// <summary>Tamper-proof "now": date + monotonic elapsed since process start.</summary>
    public DateTimeOffset Now(long ticksMs) => _anchor.AddMilliseconds(ticksMs - _anchorTicksMs);

    /// <summary>True if the wall clock now reads more than <see cref="Tolerance"/> different from Now(...), in either direction — covers both backward time-setting and forward time-travel.</summary>
    public bool IsWallTampered(DateTimeOffset wallNow, long ticksMs) => (wallNow - Now(ticksMs)).Duration() > Tolerance;
}
