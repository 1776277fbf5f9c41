namespace SavePoint.Core;

/// <summary>한 시점의 화면에 올라와 있던 프로그램 스냅샷(실제 체류 시간 아님).</summary>
public record ForegroundSample(DateTimeOffset At, string ExeName, string? WindowTitle, string? GameId);

/// <summary>연속된 스냅샷을 묶은 사용내역 한 줄(≈ 실제 체류 추정).</summary>
public record ActivitySegment(DateTimeOffset Start, DateTimeOffset End, string ExeName, string? WindowTitle, string? GameId);
