namespace Syvenia.Core;

/// <summary>받은 문서함 설정 바꾸기 — null 은 그대로 둔다.</summary>
public sealed record ScanSetupArgs(bool? Enabled, int? Port, bool? AllowAnonymous);

/// <summary>스캔 문서를 TargetPath 로 꺼낸다. Mine 은 내게 온 문서, Keep 이면 있는 파일을 덮지 않는다.</summary>
public sealed record ScanOpenArgs(string Id, string TargetPath, bool Mine, bool Keep);

/// <summary>스캔 문서 하나 — Mine 이면 내게 온 문서.</summary>
public sealed record ScanItemArgs(string Id, bool Mine);

/// <summary>스캔 문서를 맡길 사람. null 이면 맡김을 푼다.</summary>
public sealed record ScanAssignArgs(string Id, string? Assignee);

public sealed record ScanRulesArgs(List<ScanRule>? Rules);
