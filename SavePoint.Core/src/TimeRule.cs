namespace SavePoint.Core;

/// <summary>Eine Zeitregel.</summary>
public record TimeRule(
    string Id,
    string Name,
    RuleMode Mode,
    TimeOnly Start,
    TimeOnly End,
    RuleDays Days,
    bool Enabled,
    RuleKind Kind = RuleKind.Rest);
