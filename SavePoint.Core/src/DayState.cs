namespace SavePoint.Core;

/// <summary>
/// Nutzungszustand eines Tages, sekundengenau geführt.
/// </summary>
public record DayState(
    DateOnly Date,
    int UsedSeconds,
    int BonusSeconds,
    bool ForceLocked,
    IReadOnlyDictionary<string, int> GameUsedSeconds,
    DateTimeOffset? UnlockUntil = null)
{
    /// <summary>Leerer Zustand für ein Datum.</summary>
    public static DayState ForDate(DateOnly date) =>
        new(date, 0, 0, false, new Dictionary<string, int>());

    /// <summary>
    /// Datums-Rollover: setzt Nutzung, Bonus und Sperre für den neuen Tag zurück.
    /// Ein Unlock, der über Mitternacht des neuen Tages hinaus gilt, wird übernommen.
    /// </summary>
    public static DayState ForDate(DayState current, DateOnly date)
    {
        if (current.Date == date) return current;

        DateTimeOffset? carried = null;
        if (current.UnlockUntil is { } u)
        {
            var midnight = new DateTimeOffset(
                date.Year, date.Month, date.Day, 0, 0, 0, u.Offset);
            if (u > midnight) carried = u; // gilt im neuen Tag weiter
        }

        return new(date, 0, 0, false, new Dictionary<string, int>(), carried);
    }
}
