/*
 * Records for one period's evidence snapshot: each item carries an ok/info/warn/stop level and a
 * read-only target page with its argument, beside the missing PCs list; three command bodies
 * select a period by key or name a report path.
 */
namespace Syvenia.Core;

/// <summary>证据快照中一条证据的展示形态。</summary>
public sealed record PlanEvidenceItem(
    string Key,
    string Title,
    string Summary,
    string Level, // ok | info | warn | stop
    string Page,  // 只读跳转的目标壳页：file/assets 等
    string PageArg,
    List<string> Details);

/// <summary>一个周期的证据快照。</summary>
public sealed record PlanEvidence(
    PlanPeriod Period,
    List<PlanEvidenceItem> Items,
    List<string> MissingPcs);

/// <summary>
/// Command body holding only a period key, the same key PlanCheckArgs takes.
/// </summary>
public sealed record PlanEvidenceArgs(string PeriodKey);

/// <summary>
/// 自查落定命令体。Marks 逐条项的状态与说明。
/// </summary>
public sealed record PlanCheckArgs(string PeriodKey, string Checker, List<PlanCheckMark> Marks, string? Note = null);

/// <summary>结论报告生成命令体。</summary>
public sealed record PlanReportArgs(string TargetPath, string? CheckId = null);
