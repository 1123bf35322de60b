/*
 * Turns a past check, or a check period, into display text for lists.
 */
using System.Linq;
using Syvenia.Core;

namespace Syvenia.Desktop.Pages;

/// <summary>
/// 점검 기록 한 줄 — 시각과 발견 사항.
/// </summary>
public sealed record HistoryRow(PlanCheck C)
{
    public string When => C.At.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
    /// <summary>
    /// Only items with a memo are listed, so they may not match the Findings count.
    /// </summary>
    public string Findings => C.Findings == 0 ? "없음"
        : $"{C.Findings}건 — " + string.Join(" · ", C.Items.Where(i => i.Memo is not null).Select(i => i.Title + ": " + i.Memo));
}

public sealed record PeriodRow(PlanPeriod P, bool Current)
{
    /// <summary>
    /// Current takes precedence over Done.
    /// </summary>
    public string Text => P.Label + (Current ? " (진행 중)" : P.Done ? " · 점검함" : "");
}
