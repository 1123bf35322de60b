namespace Syvenia.Core;

/// <summary>plan 页展示 DTO。</summary>
public sealed record PlanView(
    string Notice,
    string CompanyName,
    PlanInfo Plan,
    List<ScanPerson> People,
    PlanDue Due,
    List<PlanPeriod> Periods,
    List<PlanCheck> Checks,
    string DefaultAccessKeep,
    string Today);
