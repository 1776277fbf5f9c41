namespace SavePoint.Core;

/// <summary>Ergebnis des puren Strategie-Evaluators.</summary>
public record Decision(bool Locked, LockReason Reason, TimeSpan? Remaining, string? RuleId);
