/*
 * Rules the access-log screens, the monthly report and the service share: what counts as outside
 * working hours, and how a print logged on both the sending and the printing PC is counted once.
 */
namespace Syvenia.Core;

/// <summary>접근 기록 공통 규칙.</summary>
public static class AuditRules
{
    /// <summary>근무시간 밖 — 평일 8시 전·20시 뒤, 주말 (이 PC 시각 기준).</summary>
    public static bool AfterHours(DateTimeOffset at)
    {
        var local = at.ToLocalTime();
        return local.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday || local.Hour is < 8 or >= 20;
    }

    /// <summary>
    /// 회사 전체 목록에서 인쇄 한 건을 한 줄로 — 프린터 PC 가 남긴 출력(print)이 있으면 보낸 PC 의
    /// 같은 문서·쪽수 줄(print-send)은 뺀다.
    /// </summary>
    public static List<AccessEntry> PrintsOnce(List<AccessEntry> list)
    {
        var printed = list.Where(x => x.Action == "print" && PrintText.TryParse(x.Target, out _, out _, out _, out _, out _))
            .Select(x => { PrintText.TryParse(x.Target, out var doc, out _, out var pages, out _, out _); return (doc, pages); })
            .ToHashSet();
        return list.Where(x => x.Action != "print-send"
            || !PrintText.TryParse(x.Target, out var doc, out _, out var pages, out _, out _)
            || !printed.Contains((doc, pages))).ToList();
    }
}
