namespace Syvenia.Core;

/// <summary>
/// 자동 지정 규칙.
/// </summary>
public sealed record ScanRule(ScanRuleKind Kind, string Match, string Assignee);
