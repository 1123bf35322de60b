/*
 * Keeps one protection plan and a list of completed inspection records. Each is held in memory,
 * written to its own JSON file in the data folder, and guarded by one lock. Save checks and tidies
 * a plan, and AddCheck appends a record. The period helpers turn a cycle of 1, 3 or 6 months into
 * calendar-aligned periods, each with a key, a label, a deadline and a done flag derived from the
 * stored records. Due walks backward from the most recently ended period to find undone ones and
 * grades how urgent they are. Two static builders render the draft management plan and one
 * inspection report as standalone printable HTML pages that share one stylesheet.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Syvenia.Core;
using ValtaLio.Net;
namespace ValtaLio.Audit;

/// <summary>
/// 관리 계획: the handlers, how often to look, and the check records kept.
/// </summary>
public sealed class ManagePlan
{
    /// <summary>
    /// Used when the retention text is blank, both in Save and in the draft.
    /// </summary>
    public const string DefaultAccessKeep = "2년 이상";
    /// <summary>
    /// Shown as a highlighted note at the top and again at the bottom of the draft.
    /// </summary>
    public const string Disclaimer = "Syvenia 이 만든 초안이며 법률 자문이 아닙니다. 회사 사정에 맞게 고쳐 쓰고 개인정보 보호책임자가 승인하세요.";

    /// <summary>
    /// Embedded in both generated pages. The print media rule hides the print button and keeps
    /// table rows and fill-in boxes from splitting across pages.
    /// </summary>
    private const string Style =
        "body{font-family:\"Malgun Gothic\",\"맑은 고딕\",sans-serif;color:#1d2225;margin:32px auto;max-width:900px;padding:0 16px;font-size:13px;line-height:1.6}\r\n" +
        "h1{font-size:21px;margin:0 0 4px}h2{font-size:15px;margin:26px 0 8px;padding-bottom:4px;border-bottom:2px solid #1d2225}\r\n" +
        "h3{font-size:13px;margin:12px 0 4px;color:#3b4247}\r\n" +
        ".meta{color:#555;margin-bottom:8px}table{border-collapse:collapse;width:100%;margin:4px 0}\r\n" +
        "th,td{border:1px solid #c9ccd0;padding:4px 7px;text-align:left;vertical-align:top}th{background:#f2f3f4;font-weight:600}\r\n" +
        ".none{color:#777}.ok{color:#127a4a}.bad{color:#c62828;font-weight:600}.look{color:#b25d00}\r\n" +
        ".note{background:#fff7e6;border:1px solid #f2c46d;padding:8px 10px;margin:10px 0}\r\n" +
        ".syvenia{margin:4px 0 6px;padding-left:20px}.syvenia li{margin:1px 0}\r\n" +
        ".fill{border:1px dashed #9aa1a6;background:#fafbfb;padding:6px 10px;margin:6px 0 2px;min-height:58px}\r\n" +
        ".fill .hint{color:#777;font-size:12px}.sign th{text-align:center;width:33%}.sign td{height:64px}.print{margin:12px 0}\r\n" +
        "@media print{.print{display:none}body{margin:0}h2{break-after:avoid}tr,.fill{break-inside:avoid} }";

    /// <summary>
    /// One lock guards both the plan and the check list, including their file writes, so memory and
    /// disk are updated together.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Loaded once when the object is built. While it is null, Due returns null.
    /// </summary>
    private PlanInfo? _plan = JsonFile.Load<PlanInfo>(PlanPath);
    /// <summary>
    /// Falls back to an empty list when loading yields null, so AddCheck and IsDone never see null.
    /// </summary>
    private readonly List<PlanCheck> _checks = JsonFile.Load<List<PlanCheck>>(ChecksPath) ?? new();

    private static string PlanPath => Path.Combine(AppInfo.DataDir, "plan.json");
    private static string ChecksPath => Path.Combine(AppInfo.DataDir, "plan-checks.json");

    /// <summary>기한 계산용 오늘 (SYVENIA_PLAN_SHIFT_DAYS=테스트용 가짜 날짜 이동, 음수로 둘 수 있음).</summary>
    public static DateTime Today
    {
        get
        {
            // An unset or non-integer value gives 0, and "-40" moves the day 40 days back. All
            // period and deadline maths reads this instead of DateTime.Today.
            var shift = int.TryParse(Environment.GetEnvironmentVariable("SYVENIA_PLAN_SHIFT_DAYS"), out var d) ? d : 0;
            return DateTime.Today.AddDays(shift);
        }
    }

    public PlanInfo? Plan { get { lock (_gate) { return _plan; } } }

    public List<PlanCheck> Checks
    {
        // Returns a new list sorted newest first, so callers can neither change the stored list
        // nor race with AddCheck.
        get { lock (_gate) return _checks.OrderByDescending(c => c.At).ToList(); }
    }

    public PlanInfo Save(PlanInfo p)
    {
        // The officer name is required. The effective date may be empty, but if given it must
        // parse exactly as yyyy-MM-dd.
        if (string.IsNullOrWhiteSpace(p.OfficerName)) throw new ArgumentException("개인정보 보호책임자 이름을 적어 주세요.");
        if (!string.IsNullOrEmpty(p.EffectiveDate) &&
            !DateTime.TryParseExact(p.EffectiveDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _))
            throw new ArgumentException("시행일은 2026-11-01 처럼 적어 주세요.");

        // A null handler list counts as empty and unnamed rows are dropped. Names are trimmed
        // before the duplicate check, so " A " and "A" collapse into the first one. Blank device
        // and duty values become null.
        var handlers = (p.Handlers ?? new())
            .Where(h => !string.IsNullOrWhiteSpace(h.Name))
            .Select(h => new PlanHandler(h.Name.Trim(), Blank(h.DeviceId), Blank(h.Duty)))
            .DistinctBy(h => h.Name)      // 같은 이름은 한 번만
            .ToList();
        lock (_gate)
        {
            // 주기를 바꾸면 점검주기 시작일(cycleSince)을 오늘로 옮김 — 그 전 기간이 빠진 점검으로 잡히지 않게.
            // CreatedAt(계획을 만든 때)는 건드리지 않는다.
            var sinceDay = _plan != null && _plan.Cycle != p.Cycle ? Today.ToString("yyyy-MM-dd") : _plan?.CycleSince;
            // On the first save _plan is null, so CycleSince stays null and CreatedAt becomes now.
            // On later saves CreatedAt is carried over and only the update time moves.
            _plan = new PlanInfo(
                p.OfficerName.Trim(), Blank(p.OfficerTitle), Blank(p.OfficerContact),
                handlers, p.Cycle, Blank(p.Checker), Blank(p.AccessKeep) ?? DefaultAccessKeep, Blank(p.Memo),
                Blank(p.EffectiveDate), _plan?.CreatedAt ?? DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, sinceDay);
            // Written while the lock is still held, so a concurrent Save cannot leave the file
            // holding an older plan than memory.
            JsonFile.Save(PlanPath, _plan);
            return _plan;
        }
    }

    public PlanCheck AddCheck(PlanPeriod p, string checker, List<PlanCheckItem> items, string? note)
    {
        // The id is "c", a 14-digit UTC stamp, "-" and the first 8 hex digits of a GUID, cut to 24
        // characters. Findings counts the items with a non-blank memo. The period key and range
        // are copied in, so IsDone can still match this record after the plan's cycle changes.
        var c = new PlanCheck($"c{DateTimeOffset.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid():N}"[..24], p.Key, p.Label,
            p.From, p.To, checker.Trim(), DateTimeOffset.UtcNow, items,
            items.Count(i => !string.IsNullOrWhiteSpace(i.Memo)), string.IsNullOrWhiteSpace(note) ? null : note.Trim());
        // Appends, then rewrites the whole file under the lock.
        lock (_gate) { _checks.Add(c); JsonFile.Save(ChecksPath, _checks); }
        return c;
    }

    /// <summary>매월=1·분기=3·반기=6개월.</summary>
    private static int Months(PlanCycle c) => c switch { PlanCycle.Monthly => 1, PlanCycle.Quarterly => 3, _ => 6 };

    public static string CycleText(PlanCycle c) => c switch { PlanCycle.Monthly => "매월", PlanCycle.Quarterly => "분기마다", _ => "반기마다" };

    private static DateTime StartOf(PlanCycle c, DateTime d)
    {
        var m = Months(c);
        // Rounds the month down to its period start. Quarterly, month 8 gives (7/3)*3+1 = 7.
        // Half-yearly, month 5 gives (4/6)*6+1 = 1.
        return new DateTime(d.Year, (d.Month - 1) / m * m + 1, 1);
    }

    /// <summary>그 기간 키로 남긴 점검이 있거나, 기간의 달마다 그 달을 모두 덮는 점검이 있으면 점검한 것으로 본다.</summary>
    private bool IsDone(string key, DateTime start, int months)
    {
        lock (_gate)
        {
            // A record saved under this exact key counts, whatever cycle it came from.
            if (_checks.Any(c => c.PeriodKey == key)) return true;
            // Otherwise every month of the period must lie inside some record's From..To range,
            // and different records may cover different months. For example, monthly checks for
            // months 7, 8 and 9 make the quarter starting in month 7 done. Ordinal comparison
            // works because yyyy-MM-dd text sorts like the dates.
            var rec = _checks.Select(c => (c.From, c.To)).ToList();
            for (var i = 0; i < months; i++)
            {
                var from = $"{start.AddMonths(i):yyyy-MM-dd}";
                var to = $"{start.AddMonths(i + 1).AddDays(-1):yyyy-MM-dd}";
                if (!rec.Any(r => string.CompareOrdinal(r.Item1, from) <= 0 && string.CompareOrdinal(r.Item2, to) >= 0)) return false;
            }
            // Months never returns less than 1, so reaching here means every month was covered.
            return months > 0;
        }
    }

    /// <summary>그 시작일이 든 달·분기·반기. 점검 기한(DueBy)은 기간이 끝난 다음 달 말일.</summary>
    private PlanPeriod Make(PlanCycle c, DateTime start)
    {
        var m = Months(c);
        // last is the period's final day. next is the last day of the following month and becomes
        // DueBy. For a quarter starting in month 7, last falls at the end of month 9 and DueBy at
        // the end of month 10.
        var last = start.AddMonths(m).AddDays(-1);
        var next = start.AddMonths(m + 1).AddDays(-1);
        // The keys take the forms yyyy-MM, yyyy-Qn and yyyy-Hn, which are exactly the forms Find
        // parses back.
        var (key, label) = c switch
        {
            PlanCycle.Monthly => ($"{start:yyyy-MM}", $"{start:yyyy}년 {start.Month}월"),
            PlanCycle.Quarterly => ($"{start:yyyy}-Q{(start.Month - 1) / 3 + 1}", $"{start:yyyy}년 {(start.Month - 1) / 3 + 1}분기 ({start.Month}~{last.Month}월)"),
            _ => ($"{start:yyyy}-H{(start.Month <= 6 ? 1 : 2)}", $"{start:yyyy}년 {(start.Month <= 6 ? "상반기" : "하반기")} ({start.Month}~{last.Month}월)"),
        };
        // Done is computed here through IsDone, which takes the lock, so a PlanPeriod is a
        // snapshot that does not follow later checks.
        return new(key, label, $"{start:yyyy-MM-dd}", $"{last:yyyy-MM-dd}", $"{next:yyyy-MM-dd}", IsDone(key, start, m));
    }

    public PlanPeriod? Find(string key)
    {
        // A null key is treated as empty and fails the match. Group 2 holds a two-digit month,
        // group 3 a quarter and group 4 a half.
        var m = Regex.Match(key ?? "", @"^(\d{4})-(?:(\d{2})|Q([1-4])|H([12]))$");
        if (!m.Success) return null;
        var y = int.Parse(m.Groups[1].Value);
        // Months 00 and 13 to 99 pass the pattern but are rejected here. The period is built for
        // the key's own cycle, not the plan's.
        if (m.Groups[2].Success) { var mo = int.Parse(m.Groups[2].Value); if (mo is < 1 or > 12) return null; return Make(PlanCycle.Monthly, new(y, mo, 1)); }
        if (m.Groups[3].Success) return Make(PlanCycle.Quarterly, new(y, (int.Parse(m.Groups[3].Value) - 1) * 3 + 1, 1));
        // Reached only when group 4 matched: H1 starts in month 1 and H2 in month 7.
        return Make(PlanCycle.Biannual, new(y, m.Groups[4].Value == "1" ? 1 : 7, 1));
    }

    public List<PlanPeriod> Periods(PlanCycle c)
    {
        var cur = StartOf(c, Today);
        // Seven periods, newest first, starting with the current, still-running period. Quarterly,
        // that is the current quarter and the six before it.
        return Enumerable.Range(0, 7).Select(i => Make(c, cur.AddMonths(-i * Months(c)))).ToList();
    }

    /// <summary>주기가 돌아왔는지 + 미점검 기간까지 셈한 임박 판정.</summary>
    public PlanDue? Due()
    {
        // Reads the plan through the locking property once. Later steps use this snapshot, and
        // only IsDone inside Make locks again.
        var p = Plan;
        if (p == null) return null;
        var cycle = p.Cycle;
        var m = Months(cycle);
        var today = Today;
        // 계획을 만든 날(주기를 바꿨으면 그날)보다 먼저 끝난 기간은 빠진 점검으로 세지 않는다.
        var authored = (p.CreatedAt ?? DateTimeOffset.UtcNow).ToLocalTime().Date;
        // CycleSince replaces the creation date only when it parses and is later; an unparsable
        // value is ignored.
        if (p.CycleSince is { } since && DateTime.TryParseExact(since, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var s) && s > authored)
            authored = s;
        // Start of the most recently ended period; the current period is never treated as due.
        // Monthly in month 8, this is month 7.
        var oldest = StartOf(cycle, today).AddMonths(-m);
        var missing = new List<PlanPeriod>();
        // Walks at most 12 periods back, newest first. It stops at the first period whose
        // exclusive end is on or before authored. With a monthly plan created on the 10th of month
        // 7, month 7 is still counted, because it ends on the 1st of month 8, but month 6 ends on
        // the 1st of month 7 and stops the loop.
        for (var i = 0; i < 12; i++)
        {
            var start = oldest.AddMonths(-i * m);
            if (start.AddMonths(m) <= authored) break;
            var per = Make(cycle, start);
            if (!per.Done) missing.Add(per);
        }
        // Everything since the plan began is done, so nothing is due.
        if (missing.Count == 0) return null;
        // The newest undone period. It is older than the just-ended period when that one is
        // already done.
        var newest = missing[0];
        var dueAt = DateTime.ParseExact(newest.DueBy, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // 가장 최근에 끝난 기간이 빠졌으면 그 기간은 빼고, 나머지 빠진 기간을 지난 기간으로 센다.
        var pastforDue = missing.Skip(newest.Key == Make(cycle, oldest).Key ? 1 : 0).Select(p => p.Label).ToList();
        // Both values are midnights, so this is whole days to the deadline, negative once it has
        // passed.
        var days = (dueAt - today).Days;
        // The status is late when the deadline has passed or any older period is missing, soon
        // under 7 days, and due otherwise. With 3 days left and nothing older missing it is soon,
        // and the note says 4 days because days+1 counts today.
        var status = today > dueAt || pastforDue.Count > 0 ? "late" : days < 7 ? "soon" : "due";
        var note = today > dueAt ? $"{newest.Label} 점검 기한({dueAt:M월 d일})이 지났습니다. 지금 점검해 기록을 남겨 주세요."
                 : $"{newest.Label} 점검을 할 때입니다 (기한 {dueAt:M월 d일}" + (days < 7 ? $", {days + 1}일 남음)." : ").");
        // Older periods are listed only when the newest missing period is the just-ended one.
        // Otherwise the newest is itself one of them and is already named.
        if (newest.Key == Make(cycle, oldest).Key && pastforDue.Count > 0)
            note += " 점검 기록이 없는 지난 기간: " + string.Join(", ", pastforDue) + ".";
        return new(newest.Key, newest.Label, newest.DueBy, status, note, pastforDue);
    }

    /// <summary>
    /// Null becomes empty. HtmlEncode writes the middle dot (U+00B7) as a numeric entity, so it is
    /// turned back into the character that the texts use as a separator.
    /// </summary>
    private static string H(string? s) => WebUtility.HtmlEncode(s ?? "").Replace("&#183;", "·");

    /// <summary>회사 설정과 현황으로 채운 개인정보 내부 관리계획 초안 HTML (인쇄용).</summary>
    public static string DraftHtml(PlanInfo p, PlanFacts f)
    {
        var sb = new StringBuilder();
        // A blank date with spaces is left for handwriting when no effective date is set.
        var effective = p.EffectiveDate ?? "        년      월      일";
        sb.Append($"<!doctype html><html lang=\"ko\"><head><meta charset=\"utf-8\">\r\n" +
                  $"<title>개인정보 내부 관리계획 (초안) {DateTime.Now:yyyy-MM-dd}</title>\r\n<style>{Style}</style></head><body>\r\n" +
                  $"<button class=\"print\" onclick=\"print()\">인쇄</button>\r\n" +
                  $"<div class=\"note\"><b>{H(Disclaimer)}</b></div>\r\n" +
                  $"<h1>개인정보 내부 관리계획 (초안)</h1>\r\n" +
                  $"<div class=\"meta\">{H(f.CompanyName)} · 시행일 {H(effective)} · 초안 만든 때 {DateTime.Now:yyyy-MM-dd HH:mm} · Syvenia ({H(f.PlanName)})</div>\r\n" +
                  $"<p class=none>‘Syvenia 으로 하는 것’은 초안을 만든 때 이 회사의 Syvenia 설정에서 읽은 내용입니다. 설정을 바꾸면 초안을 다시 만드세요.\r\n" +
                  $"점선 칸은 Syvenia 이 하지 않는 일이라 회사가 직접 채울 곳입니다.</p>");
        var rules = f.Rules;
        // Shared section counter. Num increments it on each call, including for headings appended
        // directly, so sections are numbered in call order. The optional memo section shifts the
        // last number.
        var n = 1;

        string On(bool on) => on ? "<b class=ok>켜짐</b>" : "<b class=none>꺼짐</b>";
        string Num(string t) => $"{n++}. {t}";
        // The title and fill text are encoded here. The intro and list lines go in as raw markup,
        // so callers must pass user text through H first. An empty list skips its subheading, and
        // a null fill skips the box.
        void Section(string title, IEnumerable<string> syvenia, string? fill, string? intro = null)
        {
            sb.Append($"<h2>{H(title)}</h2>");
            if (intro != null) sb.Append($"<p>{intro}</p>");
            var lines = syvenia.ToList();
            if (lines.Count > 0)
            {
                sb.Append("<h3>Syvenia 으로 하는 것</h3><ul class=syvenia>");
                foreach (var line in lines) sb.Append($"<li>{line}</li>");
                sb.Append("</ul>");
            }
            if (fill != null) sb.Append($"<h3>회사가 채울 곳</h3><div class=fill><span class=hint>{H(fill)}</span></div>");
        }

        Section(Num("목적과 적용 범위"), [],
            "적용 대상(개인정보를 다루는 업무·부서), 이 계획을 적용하는 개인정보 처리 시스템(Syvenia 외 회계·인사·고객 관리 프로그램 등)을 적으세요.",
            "이 계획은 " + H(f.CompanyName) + "이(가) 개인정보 보호법과 ‘개인정보의 안전성 확보조치 기준’에 따라 개인정보가 분실·도난·유출·위조·변조·훼손되지 않도록 필요한 관리적·기술적·물리적 안전조치를 정한 것입니다. 회사의 PC 와 Syvenia(사내 문서 공유)으로 다루는 문서에 적용합니다.");

        sb.Append($"<h2>{Num("개인정보 보호책임자와 취급자 (역할과 책임)")}</h2>");
        sb.Append("<table><tr><th style=\"width:24%\">구분</th><th>이름</th><th>직위</th><th>연락처</th></tr>");
        sb.Append($"<tr><td>개인정보 보호책임자</td><td>{H(p.OfficerName)}</td><td>{H(p.OfficerTitle)}</td><td>{H(p.OfficerContact)}</td></tr>");
        // With no checker set, the officer is shown as the checker.
        sb.Append($"<tr><td>점검 담당자</td><td>{H(p.Checker ?? p.OfficerName)}</td><td></td><td></td></tr></table>");
        sb.Append("<h3>개인정보 취급자</h3><table><tr><th style=\"width:30%\">이름</th><th>맡은 일</th></tr>");
        foreach (var h in p.Handlers) sb.Append($"<tr><td>{H(h.Name)}</td><td>{H(h.Duty)}</td></tr>");
        // Adds a placeholder row so the table is not empty.
        if (p.Handlers.Count == 0) sb.Append("<tr><td colspan=2 class=none>아직 정하지 않았습니다.</td></tr>");
        sb.Append("</table>");
        sb.Append("<h3>회사가 채울 곳</h3><div class=fill><span class=hint>책임자의 역할(계획 수립·승인, 점검 결과 확인, 사고 대응 지휘)과 취급자의 의무(업무 목적 밖 이용 금지, 비밀 유지 등)를 회사 사정에 맞게 적으세요.</span></div>");

        Section(Num("취급자 교육"), [],
            "교육 주기(예: 연 1회 이상), 교육 내용, 교육 방법, 교육 기록을 남기는 방법을 적으세요. Syvenia 은 교육을 대신하지 않습니다.");

        // Lines vary with the facts: the team wording depends on a count above zero, and the
        // handover line on the plan name containing either of the two tier words checked.
        Section(Num("접근 권한 관리"),
            [
                $"회사 PC {f.Pcs}대 — Syvenia 에 들어오는 PC 는 관리자 PC 가 승인하고, 퇴사·분실 PC 는 차단합니다(승인·차단은 접근 기록 ‘PC 승인·차단’에 남음).",
                f.Teams > 0 ? $"팀 {f.Teams}개로 공유 폴더를 볼 수 있는 사람을 나눔(공유마다 회사 전체 · 나만 · 고른 사람·팀)." : "공유 폴더마다 회사 전체 · 나만 · 고른 사람·팀으로 공개 범위를 정할 수 있습니다(지금 팀 없음).",
                "공유 공개 범위·팀 구성원·PC 승인·차단을 바꾸면 바꾼 PC 의 접근 기록에 바꾼 사람·때·전→후가 남고, 기록은 지우지 않습니다.",
                f.PlanName.Contains("Business") || f.PlanName.Contains("Enterprise") ? "퇴사자 PC 인수인계: 그 PC 의 공유 자료를 공용 공간으로 옮기고 확인서를 만든 뒤 PC 를 차단합니다." : "퇴사자 PC 인수인계(Business)는 쓰지 않습니다.",
            ],
            "Syvenia 밖의 시스템(회계·인사 프로그램, 이메일 등) 계정을 사람마다 따로 주는지, 권한을 바꾸거나 회수하는 절차와 기록 보관(3년 이상)을 적으세요.");

        Section(Num("접근 통제"),
            [
                "Syvenia PC 끼리는 회사 인증서로 서로 확인한 뒤 암호화(TLS)해 사내망 안에서만 주고받습니다. 회사 자료를 외부 서버로 보내지 않습니다.",
                "공용 공간은 랜섬웨어가 의심될 만큼 짧은 시간에 많은 파일이 바뀌면 멈추고 관리자 확인을 기다립니다.",
                $"화면 자동 잠금 등 PC 설정은 ‘PC 보안 점검’에서 확인합니다(초안 만든 때 점검 결과가 있는 PC {f.CheckedPcs}대).",
            ],
            "Windows 로그인 비밀번호 규칙(길이·변경 주기), 일정 시간 입력이 없으면 잠그는 기준, 외부에서 회사 PC 에 접속하는 방법과 막는 방법, 무선랜 보안을 적으세요.");

        Section(Num("개인정보의 암호화"),
            [
                "PC 끼리 주고받는 파일과 쪽지는 TLS 로 암호화합니다. ‘PC끼리 백업’은 맡기기 전에 AES-256 으로 암호화합니다(맡은 PC 는 내용을 볼 수 없음).",
                f.CheckedPcs > 0 ? $"BitLocker(디스크 암호화)가 켜진 PC {f.BitLockerOn}대 / 점검 결과가 있는 PC {f.CheckedPcs}대 (PC 보안 점검 기준)." : "BitLocker 상태는 ‘PC 보안 점검’에서 확인합니다.",
            ],
            "주민등록번호 등 고유식별정보·비밀번호를 저장할 때 암호화하는 방법, 암호화 대상 파일(예: 엑셀 명단)과 보관 위치를 적으세요.");

        // The retention text falls back to the default. The login-failure alert sentence appears
        // only while login logging is on.
        Section(Num("접속기록 보관과 점검"),
            [
                "Syvenia 접근 기록: 각 PC 가 내준 파일(받기·공용 공간 올리기·받기·지우기), 권한 변경, USB 반출, 인쇄, 파기, 백업 복구를 남깁니다. 줄마다 앞 줄의 해시를 이어 받아, 고치거나 지우면 드러납니다. Syvenia 은 접근 기록을 자동으로 지우지 않습니다.",
                "회사가 정한 접근 기록 보관 기간: <b>" + H(p.AccessKeep ?? DefaultAccessKeep) + "</b>",
                "PC 로그인 기록(Windows 로그인·로그아웃·로그인 실패): " + On(rules.LogonLog) + (rules.LogonLog ? " — 같은 PC 에서 10분 안에 5번 넘게 실패하면 관리자 PC 에 알림." : ""),
                "점검: <b>" + CycleText(p.Cycle) + "</b> Syvenia ‘관리 계획’ 화면에서 점검하고 점검 기록·결과서를 남깁니다(아래 ‘점검 주기·방법·사후 조치’). 접근 기록 월간 보고서도 만들 수 있습니다.",
            ],
            "Syvenia 밖의 시스템 접속기록을 남기는 방법과 점검하는 사람을 적으세요.");

        Section(Num("악성 프로그램 등 방지"),
            [
                "‘PC 보안 점검’이 6시간마다 각 PC 의 Windows 업데이트·바이러스 백신·방화벽·지원 기간을 읽어 위험·주의를 알려 줍니다(설정은 바꾸지 않음).",
                f.CheckedPcs > 0 ? $"초안 만든 때: 점검 결과가 있는 PC {f.CheckedPcs}대 중 위험 {f.RiskPcs}대 · 주의 {f.WarnPcs}대 · 백신 정상 {f.AvOk}대 · 업데이트 정상 {f.UpdateOk}대." : "아직 모은 PC 보안 점검 결과가 없습니다.",
            ],
            "백신 프로그램 이름과 업데이트 방법, 출처가 불분명한 파일·메일을 다루는 규칙을 적으세요.");

        Section(Num("물리적 안전조치"), [],
            "개인정보가 담긴 서류·보조저장매체(USB·외장 디스크)를 두는 곳과 잠금 장치, 출입 통제, 열쇠 관리자를 적으세요.");

        // The USB line has three cases: logging, blocking (with the count of exempt PCs) and, for
        // any other value, off.
        Section(Num("출력·복사 시 안전조치"),
            [
                "Syvenia 프린터 공유를 거친 인쇄는 문서 이름·프린터·쪽수·결과·인쇄한 사람을 접근 기록에 남깁니다.",
                "모든 프린터 인쇄 기록(Syvenia 을 거치지 않은 인쇄도 Windows 인쇄 기록으로 남김): " + On(rules.PrintLogAll),
                "출력물 표시(Syvenia 프린터 공유로 출력한 쪽 아래에 ‘인쇄: 이름 (PC) 시각’): " + On(rules.PrintMark),
                rules.Usb switch
                {
                    UsbMode.Log => "USB 저장장치: <b>기록</b> — USB 로 옮긴 파일 이름·크기를 접근 기록에 남깁니다(막지는 않음).",
                    UsbMode.Block => $"USB 저장장치: <b>막기</b> — 쓰기를 막고, 반출은 요청 → 관리자 승인 → 요청한 파일만 복사(요청·승인·복사가 접근 기록에 남음). 막지 않는 PC {f.UsbAllowed}대.",
                    _ => "USB 저장장치: <b class=none>꺼짐</b> — USB 로 옮긴 파일을 기록하지 않습니다.",
                },
            ],
            "복사기·스캐너 사용 규칙, 출력물을 오래 두지 않기, 개인정보 출력물을 받는 사람·보관 장소를 적으세요.");

        // Trash retention is described only when the shared space is on.
        Section(Num("파기"),
            [
                f.SpaceOn ? $"공용 공간에서 지운 파일은 휴지통에 {f.TrashDays}일 두었다가, [완전히 지우기]·[휴지통 비우기]·보관 기간 만료 때 파기합니다." : "공용 공간을 쓰지 않습니다(휴지통 파기 없음).",
                "파기 방법: 파일마다 한 번 덮어쓴 뒤 삭제 — 파기 대장(일시·대상·방법·실행한 사람·사유)과 접근 기록에 남고, 관리자 PC ‘파기 기록’에서 확인자를 남겨 파기 확인서를 만듭니다.",
                H("지울 때 파일 내용을 한 번 0 으로 덮어쓴 뒤 삭제합니다. 다만 SSD·USB 메모리는 저장 방식 때문에 덮어쓰기로 완전 복구 불가를 보장하지 않습니다(디스크 암호화(BitLocker)를 함께 쓰면 더 안전합니다)."),
            ],
            "종이 문서 파기 방법(분쇄기 등), 보존 기간이 끝난 개인정보를 찾는 주기, 저장장치를 버릴 때 방법(물리적 파괴 등)을 적으세요.");

        // Builds one line per registered disk with local dates, showing "없음" for a missing backup
        // or drill. With no disks it builds a single line saying so.
        List<string> disks = f.Disks.Count != 0
            ? f.Disks.Select(d =>
                $"외장 디스크 ‘{H(d.Label)}’: 마지막 백업 {(d.LastBackupAt is { } backupAt ? backupAt.ToLocalTime().ToString("yyyy-MM-dd") : "없음")} · 마지막 복구 연습 " +
                (d.DrillAt is { } drillAt ? $"{drillAt.ToLocalTime():yyyy-MM-dd} ({H(d.DrillResult)})" : "없음")).ToList()
            : new List<string> { "외장 디스크 오프라인 백업: 등록한 디스크가 없습니다." };
        // The disk lines are spread in. Null warnings are dropped and the rest are encoded and
        // highlighted.
        Section(Num("재해·재난 대비 (백업)"),
            [
                .. disks,
                $"마지막 백업이 {f.StaleDays}일 지나면 관리자 PC 에 알림. 복구 연습(백업한 파일을 다시 읽어 해시 대조·되살리기)은 90일마다 권함.",
                .. new[] { f.BackupWarning, f.DrillHint }.Where(x => x != null).Select(x => "<span class=look>초안 만든 때 안내: " + H(x) + "</span>"),
                "디스크 고장 예고(저장소 상태·SMART)를 6시간마다 확인합니다.",
            ],
            "백업 디스크를 보관하는 곳(사무실 밖 등), 정전·화재 때 연락할 사람과 순서, 복구 목표 시간을 적으세요.");

        Section(Num("개인정보 유출 사고 대응"), [],
            "유출을 알았을 때 보고 순서와 연락처, 정보주체 통지·신고 기준과 기한, 피해 최소화 조치를 적으세요. (신고 기준은 개인정보보호위원회 안내를 확인하세요.)");
        Section(Num("수탁자 관리"), [],
            "개인정보 처리를 맡긴 곳(급여 대행, 세무, 택배 등)과 계약서의 안전조치 조항, 점검 방법을 적으세요.");

        sb.Append($"<h2>{Num("점검 주기·방법·사후 조치")}</h2>");
        sb.Append($"<p>점검 주기: <b>{CycleText(p.Cycle)}</b> · 점검 담당자: <b>{H(p.Checker ?? p.OfficerName)}</b> · 점검 기한: 기간이 끝난 다음 달 안</p>");
        sb.Append("<h3>Syvenia 으로 하는 것</h3><ul class=syvenia>");
        sb.Append("<li>주기가 되면 관리자 PC 에 알림(트레이·메뉴 표시), 기한이 지나면 빨간 표시.</li>");
        sb.Append("<li>점검 화면에서 그 기간의 근거를 모아 봅니다: 접근 기록 무결성 · 권한 변경 · USB 반출·차단 · 인쇄 기록 이상(근무시간 밖·대량) · 파기와 확인 안 된 것 · 로그인 실패·연속 실패 · 백업 경고·복구 연습 · PC 보안 점검 위험 PC.</li>");
        sb.Append("<li>담당자가 항목마다 확인하고 발견 사항·조치를 적어 [점검 완료] → 점검 기록(접근 기록에도 남음)과 점검 결과서(점검자·책임자 확인 칸).</li>");
        // The last inspection is listed only when one exists.
        if (f.LastCheck is { } lastCheck)
            sb.Append($"<li>마지막 점검: {H(lastCheck.Label)} · {lastCheck.At.ToLocalTime():yyyy-MM-dd} · 점검자 {H(lastCheck.Checker)} · 발견 사항 {lastCheck.Findings}건</li>");
        sb.Append("</ul><h3>회사가 채울 곳</h3><div class=fill><span class=hint>발견 사항의 사후 조치 방법(누가 언제까지 고치고 어떻게 확인하는지), 점검 결과를 보고·보관하는 방법을 적으세요.</span></div>");
        // The memo is encoded before newlines become <br>, so the inserted tags stay markup while
        // user text cannot add any.
        if (p.Memo is { } memo)
            sb.Append($"<h2>{Num("그 밖에 회사가 정한 것")}</h2><p>{H(memo).Replace("\n", "<br>")}</p>");
        sb.Append($"<h2>{Num("계획의 수립·변경·승인")}</h2>");
        sb.Append("<p>이 계획은 개인정보 보호책임자의 승인을 받아 시행하고, 바꿀 때도 같습니다. 법령·회사 사정이 바뀌면 다시 검토합니다.</p>");
        sb.Append($"<table><tr><th style=\"width:24%\">시행일</th><td>{H(effective)}</td></tr></table>");
        sb.Append("<table class=sign><tr><th>작성자</th><th>점검 담당자</th><th>승인자 (개인정보 보호책임자)</th></tr><tr><td></td><td></td><td></td></tr></table>");
        sb.Append("<p class=none>서명 또는 날인</p>");
        sb.Append($"<div class=note><b>{H(Disclaimer)}</b></div></body></html>");
        return sb.ToString();
    }

    /// <summary>점검 당시 Syvenia 근거 + 확인 결과 → 결과서 HTML (Ctrl+P).</summary>
    public static string CheckHtml(string companyName, PlanInfo? plan, PlanCheck c)
    {
        var sb = new StringBuilder();
        sb.Append($"<!doctype html><html lang=\"ko\"><head><meta charset=\"utf-8\">\r\n" +
                  $"<title>개인정보 안전조치 점검 결과서 {H(c.Label)}</title>\r\n<style>{Style}</style></head><body>\r\n" +
                  $"<button class=\"print\" onclick=\"print()\">인쇄</button>\r\n" +
                  $"<h1>개인정보 안전조치 점검 결과서</h1>\r\n" +
                  $"<div class=\"meta\">{H(companyName)} · 점검 기간 {H(c.Label)} ({H(c.From)} ~ {H(c.To)}) · 점검한 때 {c.At.ToLocalTime():yyyy-MM-dd HH:mm} · 점검자 {H(c.Checker)} · Syvenia</div>");
        // The plan is optional. The officer's title is appended only when set.
        if (plan != null) sb.Append($"<p>점검 주기 {CycleText(plan.Cycle)} · 개인정보 보호책임자 {H(plan.OfficerName)}{(plan.OfficerTitle != null ? " " + H(plan.OfficerTitle) : "")}</p>");

        // Uses the findings count stored by AddCheck; it is not recounted from the items.
        sb.Append($"<h2>1. 점검 항목 ({c.Items.Count}개 · 발견 사항 {c.Findings}건)</h2>");
        sb.Append("<table><tr><th style=\"width:17%\">항목</th><th>Syvenia 근거 (점검한 때)</th><th style=\"width:7%\">확인</th><th style=\"width:30%\">발견 사항·조치</th></tr>");
        foreach (var i in c.Items)
        {
            // Maps the item level to a CSS class. Unknown or null levels get no class.
            var cls = i.Level switch { "bad" => "bad", "look" => "look", "off" => "none", _ => "" };
            // Unchecked items show a red "안 함".
            sb.Append($"<tr><td>{H(i.Title)}</td><td class=\"{cls}\">{H(i.Summary)}</td><td>{(i.Checked ? "확인" : "<span class=bad>안 함</span>")}</td><td>{H(i.Memo).Replace("\n", "<br>")}</td></tr>");
        }
        sb.Append("</table>");
        // A null note encodes to empty, leaving a fixed-height cell to write in.
        sb.Append($"<h2>2. 점검 의견</h2><table><tr><td style=\"height:70px\">{H(c.Note).Replace("\n", "<br>")}</td></tr></table>");
        sb.Append("<p class=none>근거는 Syvenia 의 접근 기록·파기 기록·로그인 기록·백업·PC 보안 점검에서 모은 것이며, 점검 완료는 관리자 PC 의 접근 기록(해시 연결)에도 남았습니다. Syvenia 밖의 시스템·종이 문서는 따로 점검하세요. 법률 자문이 아니며, 회사가 정한 내부 관리계획에 맞춰 확인하세요.</p>");
        sb.Append("<h2>3. 확인</h2><table class=sign><tr><th>점검자</th><th>개인정보 보호책임자</th><th>사후 조치 확인</th></tr><tr><td></td><td></td><td></td></tr></table><p class=none>서명 또는 날인</p></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Used by Save to store null instead of blank text, so the draft's fallbacks (?? and null
    /// checks) take effect.
    /// </summary>
    internal static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
