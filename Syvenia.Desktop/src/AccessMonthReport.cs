/*
 * Turns one month of access records into a single self-contained HTML report string, with a print
 * button that is hidden in print media. Build sorts the entries by time and runs them through a
 * fixed order of sections: summary, flagged lists, permissions, printing, destruction, logons,
 * backups, record status, the full list and blank sign-off tables. Every section appends to the
 * one StringBuilder, which is passed to the private table helpers. ExtrasAsync fetches the logon,
 * backup and plan views over IPC beforehand, and any view it could not get arrives as null; the
 * helpers then skip it or show a notice. MarkDone and NeedsReminder share a small text file that
 * holds the last reported month.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using Syvenia.Core;
using Syvenia.Desktop.Pages;

namespace Syvenia.Desktop;

/// <summary>월간 접근 기록 점검 보고서 — 이 PC·모든 PC(내가 있는 회사 폴더)의 기록.</summary>
public static class AccessMonthReport
{
    /// <summary>
    /// The Korean culture is passed explicitly where times are written with "M/d (ddd) HH:mm", so
    /// weekday names in those cells do not depend on the machine's current culture.
    /// </summary>
    private static readonly CultureInfo Ko = CultureInfo.GetCultureInfo("ko-KR");
    /// <summary>큰 파일로 보는 기준 크기(100MB).</summary>
    private const long Large = 100L * 1024 * 1024;

    /// <summary>
    /// Public pass-through so the report and other callers share one after-hours rule; the same
    /// AuditRules test is used for file, print and logon records below.
    /// </summary>
    public static bool AfterHours(DateTimeOffset at) => AuditRules.AfterHours(at);

    /// <summary>
    /// Returns the whole page as one string; logons, backup and plan are optional and each missing
    /// one degrades only its own section.
    /// </summary>
    public static string Build(string company, DateTime month, AccessReport r, LogonView? logons = null, BackupView? backup = null, PlanView? plan = null)
    {
        // Sorting once here gives chronological order to every filtered list below, so Section and
        // Table never re-sort.
        var all = r.Entries.OrderBy(x => x.At).ToList();
        var sb = new StringBuilder();
        // The period's end is month plus one month minus one day, which is the month's last day
        // only when month is the first of its month, while the start always prints as day 1;
        // company is HTML-encoded but the date parts are formatted values.
        sb.Append($"<!doctype html><html lang=\"ko\"><head><meta charset=\"utf-8\">\n<title>접근 기록 월간 점검 {month:yyyy-MM}</title>\n<style>\n" +
                  "body{font-family:\"Malgun Gothic\",\"맑은 고딕\",sans-serif;color:#1d2225;margin:32px auto;max-width:900px;padding:0 16px;font-size:13px;line-height:1.55}\n" +
                  "h1{font-size:20px;margin:0 0 4px}h2{font-size:15px;margin:28px 0 8px;padding-bottom:4px;border-bottom:2px solid #1d2225}\n" +
                  ".meta{color:#555;margin-bottom:8px}table{border-collapse:collapse;width:100%;margin:4px 0}\n" +
                  "th,td{border:1px solid #c9ccd0;padding:4px 7px;text-align:left;vertical-align:top}th{background:#f2f3f4;font-weight:600}\n" +
                  "td.n{text-align:right;font-variant-numeric:tabular-nums}.ok{color:#127a4a}.bad{color:#c62828;font-weight:600}\n" +
                  ".none{color:#777}.sign td{height:56px;width:33%}.print{margin:12px 0}\n" +
                  "@media print{.print{display:none}body{margin:0}h2{break-after:avoid}tr{break-inside:avoid} }\n" +
                  "</style></head><body>\n<button class=\"print\" onclick=\"print()\">인쇄</button>\n<h1>접근 기록 월간 점검 보고서</h1>\n" +
                  $"<div class=\"meta\">{H(company)} · 점검 기간 {month:yyyy년 M월 1일} ~ {month.AddMonths(1).AddDays(-1):M월 d일} · 만든 때 {DateTime.Now:yyyy-MM-dd HH:mm} · Syvenia</div>");

        sb.Append("<h2>1. 요약</h2>");
        // Negative sizes are clamped to 0 before summing, so a record with an unknown (negative)
        // size cannot lower the total.
        sb.Append($"<p>기록 {all.Count:N0}건 · 사람 {all.Select(x => x.UserName).Distinct().Count()}명 · 파일 크기 합계 {Ipc.Size(all.Sum(x => Math.Max(0L, x.Size)))}</p>");
        // Columns are ordered by their display text, not the raw action code, so the column order
        // follows the labels shown.
        var actions = all.Select(x => x.Action).Distinct().OrderBy(AccessRow.ActionText).ToList();
        sb.Append("<table><tr><th>사람</th>");
        foreach (var a in actions)
            sb.Append($"<th>{H(AccessRow.ActionText(a))}</th>");
        sb.Append("<th>합계</th></tr>");
        // One row per person, with one count per action column plus a row total; the totals across
        // a row add up to g.Count() because every action in the data has a column.
        foreach (var g in all.GroupBy(x => x.UserName).OrderBy(g => g.Key))
        {
            sb.Append($"<tr><td>{H(g.Key)}</td>");
            foreach (var a in actions)
                sb.Append($"<td class=n>{g.Count(x => x.Action == a)}</td>");
            sb.Append($"<td class=n>{g.Count()}</td></tr>");
        }
        // With no records, actions is empty, so colspan is 0 + 2 and covers just the person and
        // total columns.
        if (all.Count == 0) sb.Append($"<tr><td colspan={actions.Count + 2} class=none>이 달에 기록이 없습니다.</td></tr>");
        sb.Append("</table>");
        PlanLine(sb, month, plan);

        sb.Append("<h2>2. 살펴볼 기록</h2>");
        // Each Section call filters the shared sorted list; a record can appear in several
        // sections, e.g. a 200MB USB copy at night shows under USB, after-hours and large files.
        Section("USB 로 복사", "회사 파일을 USB 저장장치로 가져간 기록(승인 복사 중 다른 파일 쓰기 포함)",
            all.Where(x => x.Action is "usb-copy" or "usb-sneak").ToList());
        Section("USB 반출 승인", "USB 막기 중 반출 요청·승인·거절",
            all.Where(x => x.Action is "usb-request" or "usb-approve" or "usb-reject").ToList());
        Section("스캔·팩스 받은 문서", "복합기에서 받은 문서·맡긴 사람·지운 문서",
            all.Where(x => x.Action.StartsWith("scan-")).ToList());
        Section("근무시간 밖", "평일 8시 전·20시 뒤, 주말",
            all.Where(x => AfterHours(x.At)).ToList());
        Section("지우기·백업 복구", "공용 공간 파일 삭제, 다른 사람 백업 복구",
            all.Where(x => x.Action is "space-delete" or "backup-restore").ToList());
        Section("큰 파일", "100MB 넘는 파일",
            all.Where(x => x.Size >= Large).ToList());

        // Counts every kind of record per person per local calendar day, not only downloads; a
        // person with 100 records of any mix on one day makes one row.
        var heavy = all.GroupBy(x => (x.UserName, x.At.ToLocalTime().Date)).Where(g => g.Count() >= 100).ToList();
        sb.Append($"<p><b>하루에 많이 받은 사람</b> {heavy.Count}건 <span class=none>— 한 사람이 하루 100건 이상</span></p>");
        if (heavy.Count > 0)
        {
            sb.Append("<table><tr><th>날짜</th><th>사람</th><th>건수</th></tr>");
            foreach (var g in heavy)
                sb.Append($"<tr><td>{g.Key.Date:M/d (ddd)}</td><td>{H(g.Key.UserName)}</td><td class=n>{g.Count():N0}</td></tr>");
            sb.Append("</table>");
        }

        // The permission test is delegated to AccessRow.IsPerm, so which actions count as
        // permission changes is decided there.
        var perms = all.Where(x => AccessRow.IsPerm(x.Action)).ToList();
        sb.Append($"<h2>2-1. 권한 변경 ({perms.Count:N0}건)</h2>");
        sb.Append("<p class=none>누가 공유 폴더의 공개 범위, 팀 구성원, 회사 PC 승인·차단을 바꿨는지 — 바꾼 PC 에 남은 기록입니다.</p>");
        if (perms.Count > 0) PermTable(sb, perms);
        else sb.Append("<p class=none>이 달에 권한 변경이 없습니다.</p>");

        // PrintsOnce runs before any counting, so every print figure below, including the heading
        // count, uses the de-duplicated list.
        var prints = PrintsOnce(all.Where(x => PrintText.IsPrint(x.Action)).ToList());
        sb.Append($"<h2>2-2. 인쇄 기록 ({prints.Count:N0}건)</h2>");
        sb.Append("<p class=none>Syvenia 프린터 공유로 보낸·받아 출력한 인쇄와, ‘모든 프린터 인쇄 기록’을 켠 PC 의 Windows 인쇄 기록입니다. 한 인쇄가 보낸 PC·프린터 PC 두 곳에 남으면 한 번만 셉니다.</p>");
        if (prints.Count == 0)
        {
            sb.Append("<p class=none>이 달에 인쇄 기록이 없습니다.</p>");
        }
        else
        {
            // Each print is parsed once and kept with its parse result, so the per-person table
            // and the daily page totals read the same fields.
            var parsed = prints.Select(x =>
            {
                var ok = PrintText.TryParse(x.Target, out var doc, out var printer, out var pages, out var copies, out var result);
                return (Entry: x, Ok: ok, Doc: doc, Printer: printer, Pages: pages, Copies: copies, Result: result);
            }).ToList();
            sb.Append("<table><tr><th>사람</th><th>인쇄</th><th>출력한 쪽수</th><th>취소·실패</th><th>근무시간 밖</th></tr>");
            // People are ordered by number of prints, highest first, unlike the summary table,
            // which is alphabetical.
            foreach (var g in parsed.GroupBy(x => x.Entry.UserName).OrderByDescending(g => g.Count()))
            {
                // Pages count only for results equal to "출력됨", and copies are floored at 1: 3
                // pages × 0 copies counts 3, 3 pages × 2 copies counts 6; every other result is
                // counted as cancelled or failed.
                sb.Append($"<tr><td>{H(g.Key)}</td><td class=n>{g.Count():N0}</td>" +
                          $"<td class=n>{g.Where(x => x.Result == "출력됨").Sum(x => x.Pages * Math.Max(1, x.Copies)):N0}</td>" +
                          $"<td class=n>{g.Count(x => x.Result != "출력됨")}</td>" +
                          $"<td class=n>{g.Count(x => AfterHours(x.Entry.At))}</td></tr>");
            }
            sb.Append("</table>");

            // Off-hours prints come from the de-duplicated list and show at most 200 rows, though
            // the count in the heading is the full number.
            var offPrints = prints.Where(x => AfterHours(x.At)).ToList();
            sb.Append($"<p><b>근무시간 밖 인쇄</b> {offPrints.Count:N0}건 <span class=none>— 평일 8시 전·20시 뒤, 주말</span></p>");
            if (offPrints.Count > 0) PrintTable(sb, offPrints.Take(200).ToList());

            // Uses the same pages × max(1, copies) rule, grouped by person and local date; e.g. 40
            // pages × 3 copies on one day gives 120 and is listed.
            var heavyPrints = parsed.Where(x => x.Result == "출력됨")
                .GroupBy(x => (x.Entry.UserName, x.Entry.At.ToLocalTime().Date))
                .Where(g => g.Sum(x => x.Pages * Math.Max(1, x.Copies)) >= 100).ToList();
            sb.Append($"<p><b>하루에 많이 인쇄한 사람</b> {heavyPrints.Count}건 <span class=none>— 한 사람이 하루 100쪽 이상</span></p>");
            if (heavyPrints.Count > 0)
            {
                sb.Append("<table><tr><th>날짜</th><th>사람</th><th>쪽수</th></tr>");
                foreach (var g in heavyPrints)
                    sb.Append($"<tr><td>{g.Key.Date:M/d (ddd)}</td><td>{H(g.Key.UserName)}</td><td class=n>{g.Sum(x => x.Pages * Math.Max(1, x.Copies)):N0}</td></tr>");
                sb.Append("</table>");
            }

            sb.Append($"<p><b>전체 인쇄</b> {prints.Count:N0}건</p>");
            // Only the first 300 prints are tabled; a note sends the reader to section 4 for the
            // rest, e.g. 350 prints give 300 rows and "외 50건".
            PrintTable(sb, prints.Take(300).ToList());
            if (prints.Count > 300)
                sb.Append($"<p class=none>…외 {prints.Count - 300:N0}건은 4. 전체 기록에 있습니다.</p>");
        }

        var destroyed = all.Where(x => x.Action == "destroy").ToList();
        var confirmed = all.Where(x => x.Action == "destroy-confirm").ToList();
        sb.Append($"<h2>2-3. 파기 ({destroyed.Count:N0}건 · 확인 {confirmed.Count:N0}건)</h2>");
        sb.Append("<p class=none>휴지통 [완전히 지우기]·[휴지통 비우기]·보관 기간이 지나 자동으로 지운 것과 관리자의 파기 확인입니다. 대장·확인서는 관리자 PC ‘파기 기록’ 화면에서 만듭니다. SSD 는 덮어쓰기로 완전 복구 불가를 보장하지 않습니다.</p>");
        // Destructions and admin confirmations are merged and re-sorted by time, so each
        // confirmation appears next to what it confirms in time order.
        if (destroyed.Count + confirmed.Count == 0) sb.Append("<p class=none>이 달에 파기 기록이 없습니다.</p>");
        else Table(sb, destroyed.Concat(confirmed).OrderBy(x => x.At).ToList());

        LogonSection(sb, logons);
        // Only drill and restore records are handed over; the same backup-restore records also
        // appear under the deletion section above.
        BackupSection(sb, backup, all.Where(x => x.Action is "backup-drill" or "backup-restore").ToList());

        sb.Append("<h2>3. 기록 상태</h2><ul>");
        // The integrity line reflects only r.AllIntact; the report does not check the hash chain
        // itself.
        sb.Append(r.AllIntact
            ? "<li class=ok>모든 PC 의 기록이 바뀌거나 지워진 흔적이 없습니다(해시 연결 확인).</li>"
            : "<li class=bad>일부 PC 의 기록이 바뀌거나 지워진 흔적이 있습니다. 해당 PC 를 확인하세요.</li>");
        sb.Append(r.MissingPcs.Count == 0
            ? "<li class=ok>모든 PC 의 기록을 모았습니다.</li>"
            : "<li class=bad>꺼져 있어 기록을 못 모은 PC: " + H(string.Join(", ", r.MissingPcs)) + " — 켠 뒤 다시 만드세요.</li>");
        sb.Append("</ul>");

        sb.Append($"<h2>4. 전체 기록 ({all.Count:N0}건)</h2>");
        // The full list has no row limit, which is why the capped sections can point here for the
        // remaining records.
        if (all.Count > 0) Table(sb, all);
        else sb.Append("<p class=none>없음</p>");

        sb.Append("<h2>5. 점검 의견 및 확인</h2>\n<table><tr><th>점검 의견</th></tr><tr><td style=\"height:90px\"></td></tr></table>\n" +
                  "<table class=\"sign\"><tr><th>점검자</th><th>검토자</th><th>승인자</th></tr><tr><td></td><td></td><td></td></tr></table>\n</body></html>");
        return sb.ToString();

        // Each method has its own static H: HTML-encodes text and turns null into an empty string,
        // so every user-supplied value can be passed straight in.
        static string H(string? s) => WebUtility.HtmlEncode(s ?? "");

        // Local function that captures sb; it prints the title and count, then at most 200 rows,
        // e.g. 250 records give 200 rows plus a note for the other 50.
        void Section(string title, string why, List<AccessEntry> list)
        {
            sb.Append($"<p><b>{H(title)}</b> {list.Count:N0}건 <span class=none>— {H(why)}</span></p>");
            if (list.Count == 0) return;
            Table(sb, list.Take(200).ToList());
            if (list.Count > 200)
                sb.Append($"<p class=none>…외 {list.Count - 200:N0}건은 4. 전체 기록에 있습니다.</p>");
        }
    }

    /// <summary>내보내기에 같이 넣는 로그인·백업·관리 계획 기록 — 실패한 것은 null 이다.</summary>
    public static async Task<(LogonView? logons, BackupView? backup, PlanView? plan)> ExtrasAsync(DateTime month)
    {
        // The month is formatted as yyyy-MM-dd, giving the query's first day; the end is one month
        // later minus a day.
        var day = month.ToString("yyyy-MM-dd");
        // The three IPC calls run one after another; a failed call affects only its own slot in
        // the returned tuple.
        var logon = await Ipc.CallAsync("logon-log", new LogonQuery(day, month.AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd"), false));
        var backup = await Ipc.CallAsync("backup", (string?)null);
        var plan = await Ipc.CallAsync("plan", (string?)null);
        // A view that did not come back Ok becomes null, and Build then takes the null path for
        // that section.
        return (logon.Ok ? logon.As<LogonView>() : null, backup.Ok ? backup.As<BackupView>() : null,
            plan.Ok ? plan.As<PlanView>() : null);
    }

    /// <summary>관리 계획표의 이 달 점검 한 줄 — 점검기간은 YYYY-MM, 점검 칸은 YYYY-MM-DD.</summary>
    private static void PlanLine(StringBuilder sb, DateTime month, PlanView? v)
    {
        // No plan view, or one carrying a notice, leaves out the inspection line entirely rather
        // than showing an error.
        if (v is null || v.Notice is not null) return;
        var day = month.ToString("yyyy-MM-dd");
        var last = month.AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd");
        // Keeps checks whose From sorts at or before the month's first day and whose To sorts at
        // or after its last day, using ordinal string order; the latest check by At wins.
        var done = v.Checks.Where(x => string.CompareOrdinal(x.From, day) <= 0
                                       && string.CompareOrdinal(x.To, last) >= 0).MaxBy(x => x.At);
        string text;
        // The order matters: a missing plan is reported even if matching checks exist, and only
        // then is a found check preferred over the "no check" warning.
        if (v.Plan is null) text = "<span class=none>관리 계획을 정하지 않았습니다(관리자 PC ‘관리 계획’).</span>";
        else if (done is not null) text = $"<span class=ok>{H(done.Label)} 점검 완료</span> · 점검자 {H(done.Checker)} · {done.At.ToLocalTime():yyyy-MM-dd} · 발견 사항 {done.Findings}건";
        else text = "<span class=bad>이 기간의 점검 기록이 없습니다</span> <span class=none>— 관리자 PC ‘관리 계획’에서 점검하세요.</span>";
        sb.Append($"<p><b>점검 기록</b> {text}</p>");

        static string H(string? s) => WebUtility.HtmlEncode(s ?? "");
    }

    private static void LogonSection(StringBuilder sb, LogonView? v)
    {
        // A null view is treated as an empty list so the heading can still show a count of 0.
        var items = v?.Items ?? new List<LogonEvent>();
        sb.Append($"<h2>2-4. 로그인 기록 ({items.Count:N0}건)</h2>");
        sb.Append("<p class=none>각 PC 의 Windows 보안 로그에서 읽은 로그인·로그아웃·로그인 실패·화면 잠금입니다(Syvenia 이 Windows 설정을 바꾸지 않음). 잠금·해제는 Windows 감사 설정에 따라 없을 수 있습니다.</p>");
        // Parsed as v is null || (Notice set && no items); a view with a notice but some items
        // still renders its tables.
        if (v is null || v.Notice is not null && items.Count == 0)
        {
            sb.Append($"<p class=none>{H(v?.Notice ?? "로그인 기록을 가져오지 못했습니다.")}</p>");
            return;
        }
        // Accounts are grouped without regard to case, so "Kim" and "KIM" form one row; the key
        // shown is the spelling of the first record in the group.
        var byAccount = items.GroupBy(x => x.Account, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key).ToList();
        sb.Append("<table><tr><th>Windows 계정</th><th>PC</th><th>로그인</th><th>실패</th><th>근무시간 밖 로그인</th></tr>");
        foreach (var g in byAccount)
        {
            sb.Append($"<tr><td>{H(g.Key)}</td><td>{H(string.Join(", ", g.Select(x => x.PcName).Distinct()))}</td>" +
                      $"<td class=n>{g.Count(x => x.Kind == "logon"):N0}</td>" +
                      $"<td class=n>{g.Count(x => x.Kind == "fail"):N0}</td>" +
                      $"<td class=n>{g.Count(x => x.Kind == "logon" && AuditRules.AfterHours(x.At)):N0}</td></tr>");
        }
        if (byAccount.Count == 0) sb.Append("<tr><td colspan=5 class=none>이 달에 로그인 기록이 없습니다.</td></tr>");
        sb.Append("</table>");

        // Burst detection is delegated to LogonText.Bursts; the window in the text comes from
        // LogonText.BurstWindow.
        var bursts = LogonText.Bursts(items);
        sb.Append($"<p><b>연속 로그인 실패</b> {bursts.Count}건 <span class=none>— 같은 PC 에서 {LogonText.BurstWindow.TotalMinutes:0}분 안에 {LogonText.BurstCount}번 이상</span></p>");
        if (bursts.Count > 0)
        {
            sb.Append("<table><tr><th>때</th><th>PC</th><th>계정</th><th>실패 수</th></tr>");
            foreach (var b in bursts.OrderBy(b => b.From))
                sb.Append($"<tr><td>{b.From.ToLocalTime().ToString("M/d (ddd) HH:mm", Ko)} ~ {b.To.ToLocalTime():HH:mm}</td>" +
                          $"<td>{H(b.PcName)}</td><td>{H(b.Accounts)}</td>" +
                          $"<td class=\"n bad\">{b.Count}</td></tr>");
            sb.Append("</table>");
        }

        // Lists only successful logons outside hours, in time order, capped at 200 rows.
        var off = items.Where(x => x.Kind == "logon" && AuditRules.AfterHours(x.At)).OrderBy(x => x.At).ToList();
        sb.Append($"<p><b>근무시간 밖 로그인</b> {off.Count:N0}건 <span class=none>— 평일 8시 전·20시 뒤, 주말</span></p>");
        if (off.Count > 0) LogonTable(sb, off.Take(200).ToList());

        var fails = items.Where(x => x.Kind == "fail").OrderBy(x => x.At).ToList();
        sb.Append($"<p><b>로그인 실패</b> {fails.Count:N0}건</p>");
        if (fails.Count > 0) LogonTable(sb, fails.Take(300).ToList());
        // Failures beyond 300 are not shown; the note points to the CSV export on the 근무시간 screen
        // instead of section 4, since logon events are not in the access list.
        if (fails.Count > 300)
            sb.Append($"<p class=none>…외 {fails.Count - 300:N0}건은 '근무시간' 화면의 로그인 기록에서 CSV 로 받을 수 있습니다.</p>");
        // v cannot be null here because the early return covered that case.
        if (v.MissingPcs.Count > 0)
            sb.Append($"<p class=bad>꺼져 있어 로그인 기록을 못 모은 PC: {H(string.Join(", ", v.MissingPcs))}</p>");

        static string H(string? s) => WebUtility.HtmlEncode(s ?? "");
    }

    private static void LogonTable(StringBuilder sb, List<LogonEvent> list)
    {
        sb.Append("<table><tr><th>시각</th><th>PC</th><th>계정</th><th>종류</th><th>결과</th><th>주소</th></tr>");
        foreach (var x in list)
            sb.Append($"<tr><td>{x.At.ToLocalTime().ToString("M/d (ddd) HH:mm", Ko)}</td><td>{H(x.PcName)}</td><td>{H(x.Account)}</td>" +
                      $"<td>{H(LogonText.KindText(x.Kind) + (x.Method is null ? "" : " · " + x.Method))}</td>" +
                      $"<td{(x.Kind == "fail" ? " class=bad" : "")}>{H(x.Kind == "fail" ? "실패 · " + x.Reason : "성공")}</td>" +
                      $"<td>{H(x.Address)}</td></tr>");
        sb.Append("</table>");

        static string H(string? s) => WebUtility.HtmlEncode(s ?? "");
    }

    private static void BackupSection(StringBuilder sb, BackupView? v, List<AccessEntry> drills)
    {
        sb.Append("<h2>2-5. 백업</h2>");
        sb.Append("<p class=none>외장 디스크 오프라인 백업의 마지막 백업일과 복구 연습(백업한 파일을 다시 읽어 해시 대조) 결과입니다. 랜섬웨어에 대비해 백업을 빼서 보관하고 가끔 되살려 보는지 확인하세요.</p>");
        // A missing backup view is treated like having no registered disks.
        var disks = v?.ExternalDisks ?? new List<ExternalDisk>();
        if (disks.Count == 0) sb.Append("<p class=none>등록한 외장 백업 디스크가 없습니다.</p>");
        else
        {
            sb.Append("<table><tr><th>디스크</th><th>마지막 백업</th><th>마지막 복구 연습</th><th>결과</th><th>한 사람</th></tr>");
            foreach (var d in disks)
                sb.Append($"<tr><td>{H(d.Label)}</td>" +
                          $"<td>{(d.LastBackupAt is { } b ? b.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "<span class=bad>없음</span>")}</td>" +
                          $"<td>{(d.DrillAt is { } t ? t.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "<span class=none>없음</span>")}</td>" +
                          $"<td{(d.DrillAt is not null && !d.DrillOk ? " class=bad" : "")}>{H(d.DrillResult)}</td>" +
                          $"<td>{H(d.DrillBy)}</td></tr>");
            sb.Append("</table>");
        }
        // Null warnings are dropped; with none left, "no warning" shows only if disks exist, and
        // nothing is written when there are no disks either.
        var warns = new[] { v?.ExternalWarning, v?.DrillHint }.Where(x => x is not null).ToList();
        sb.Append(warns.Count == 0
            ? (disks.Count > 0 ? "<p class=ok>백업 경고 없음</p>" : "")
            : string.Concat(warns.Select(w => $"<p class=bad>{H(w!)}</p>")));

        // 이 달에 한 복구 연습·복구.
        sb.Append($"<p><b>이 달의 복구 연습·복구</b> {drills.Count:N0}건 <span class=none>— 외장 디스크·PC끼리 백업의 복구 연습, 백업 복구</span></p>");
        // The drill records are re-sorted here although they arrive filtered from the already
        // sorted list.
        if (drills.Count > 0) Table(sb, drills.OrderBy(x => x.At).ToList());

        static string H(string? s) => WebUtility.HtmlEncode(s ?? "");
    }

    /// <summary>
    /// Shared row layout for access records; used by Section, the destruction list, the backup
    /// drills and the full list.
    /// </summary>
    private static void Table(StringBuilder sb, List<AccessEntry> list)
    {
        sb.Append("<table><tr><th>시각</th><th>사람</th><th>한 일</th><th>파일</th><th>크기</th><th>파일이 있던 PC</th></tr>");
        foreach (var x in list)
            sb.Append($"<tr><td>{x.At.ToLocalTime().ToString("M/d (ddd) HH:mm", Ko)}</td><td>{H(x.UserName)}</td>" +
                      $"<td>{H(AccessRow.ActionText(x.Action))}</td><td>{H(x.Target)}</td>" +
                      $"<td class=n>{(x.Size > 0 ? Ipc.Size(x.Size) : "")}</td><td>{H(x.Owner)}</td></tr>");
        sb.Append("</table>");

        static string H(string? s) => WebUtility.HtmlEncode(s ?? "");
    }

    /// <summary>
    /// Public so the count of de-duplicated prints can be reused outside this report; Build uses it
    /// before all print figures.
    /// </summary>
    public static List<AccessEntry> PrintsOnce(List<AccessEntry> list) => AuditRules.PrintsOnce(list);

    private static void PrintTable(StringBuilder sb, List<AccessEntry> list)
    {
        sb.Append("<table><tr><th>시각</th><th>사람</th><th>문서</th><th>프린터</th><th>쪽·부</th><th>결과</th><th>기록한 PC</th></tr>");
        foreach (var x in list)
        {
            // When parsing fails, the document column falls back to the raw Target and the pages
            // cell stays blank.
            var ok = PrintText.TryParse(x.Target, out var doc, out var printer, out var pages, out var copies, out var result);
            sb.Append($"<tr><td>{x.At.ToLocalTime().ToString("M/d (ddd) HH:mm", Ko)}</td><td>{H(x.UserName)}</td>" +
                      $"<td>{H(ok ? doc : x.Target)}</td><td>{H(printer)}</td>" +
                      $"<td class=n>{(ok ? $"{pages}쪽 {copies}부" : "")}</td>" +
                      $"<td{(result == "출력됨" ? "" : " class=bad")}>{H(result)}</td><td>{H(x.Owner)}</td></tr>");
        }
        sb.Append("</table>");

        static string H(string? s) => WebUtility.HtmlEncode(s ?? "");
    }

    /// <summary>
    /// Permission rows use the record's Owner as the PC where the change was made, as the section
    /// text explains.
    /// </summary>
    private static void PermTable(StringBuilder sb, List<AccessEntry> list)
    {
        sb.Append("<table><tr><th>시각</th><th>바꾼 사람</th><th>종류</th><th>내용</th><th>바꾼 PC</th></tr>");
        foreach (var x in list)
            sb.Append($"<tr><td>{x.At.ToLocalTime().ToString("M/d (ddd) HH:mm", Ko)}</td><td>{H(x.UserName)}</td>" +
                      $"<td>{H(AccessRow.ActionText(x.Action))}</td><td>{H(x.Target)}</td><td>{H(x.Owner)}</td></tr>");
        sb.Append("</table>");

        static string H(string? s) => WebUtility.HtmlEncode(s ?? "");
    }

    /// <summary>보고서를 쓴 마지막 달을 적어 두는 파일.</summary>
    private static string StatePath =>
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Syvenia", "report-done.txt");

    public static void MarkDone(DateTime month)
    {
        // Overwrites the file with just yyyy-MM, creating the Syvenia folder first; an IOException
        // is ignored, so the only effect is that the reminder may show again.
        try { Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!); File.WriteAllText(StatePath, month.ToString("yyyy-MM")); }
        catch (IOException) { }   // 알림이 다시 뜰 뿐
    }

    /// <summary>이 달 10일까지, 지난 달 보고서를 아직 쓰지 않았는가.</summary>
    public static bool NeedsReminder()
    {
        // Reminders run only from the 1st to the 10th; after that this returns false even if last
        // month was never reported.
        if (DateTime.Today.Day > 10) return false;
        var last = DateTime.Today.AddMonths(-1).ToString("yyyy-MM");
        // Both sides are zero-padded yyyy-MM, so ordinal order matches month order: a stored
        // earlier month sorts lower and triggers the reminder, while the same or a later month
        // does not; a read error suppresses it.
        try { return !File.Exists(StatePath) || string.Compare(File.ReadAllText(StatePath).Trim(), last, StringComparison.Ordinal) < 0; }
        catch (IOException) { return false; }
    }
}
