namespace SavePoint.Core;

/// <summary>Ein eigenes Spiel-Tageslimit.</summary>
public record GameLimit(string GameId, int DailyMinutes, bool Blocked);
