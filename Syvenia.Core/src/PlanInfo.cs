namespace Syvenia.Core;

/// <summary>전산담당자 한 사람. DeviceId 는 손으로 적은 사람이면 null.</summary>
public sealed record PlanHandler(string Name, string? DeviceId, string? Duty);

/// <summary>
/// 관리 계획 기본 정보. CreatedAt·SavedAt·CycleSince 는 서비스가 저장할 때 채운다.
/// </summary>
public sealed record PlanInfo(
    string OfficerName,
    string? OfficerTitle,
    string? OfficerContact,
    List<PlanHandler>? Handlers,
    PlanCycle Cycle,
    string? Checker,
    string? AccessKeep,
    string? Memo,
    string? EffectiveDate,
    DateTimeOffset? CreatedAt = null,
    DateTimeOffset? SavedAt = null,
    string? CycleSince = null);
