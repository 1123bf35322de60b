/*
 * Keeps this PC's ledger of destroyed files. A caller first moves the doomed file or folder into a
 * staging path and then calls Start, which records the entry as "지우는 중", writes a "destroy"
 * line to the access log and wipes the staging path in the background: every file is overwritten
 * once with zeros, then deleted. The entry ends as "완료" or "일부 실패". Unfinished entries are
 * wiped again when the service starts. Confirmations are kept by entry id on the PC where an admin
 * confirmed, so entries fetched from other PCs can be confirmed too. CompanyAsync gathers the
 * ledgers of the company's PCs (/p2p/destroy-log) for the admin PC's view. The ledger is one JSON
 * file guarded by one lock. ReportHtml renders the printable destruction certificate.
 */
using System.Net;
using System.Text;
using Syvenia.Core;
using ValtaLio.Net;

namespace ValtaLio.Audit;

/// <summary>파기 대장 — 영구 삭제한 파일을 언제·무엇을·어떻게·누가·왜 지웠는지 남기고, 관리자가 확인자를 남긴다.</summary>
public sealed class DestroyLog
{
    /// <summary>파기 방법 — 화면의 안내문과 같은 말.</summary>
    public const string Method = "0 으로 한 번 덮어쓴 뒤 삭제";

    private static string LedgerPath => Path.Combine(AppInfo.DataDir, "destroy-log.json");

    private readonly AccessLog _audit;
    private readonly Lock _gate = new();
    private readonly Ledger _ledger = JsonFile.Load<Ledger>(LedgerPath) ?? new Ledger();

    public DestroyLog(AccessLog audit)
    {
        _audit = audit;
        // 전원이 꺼져 끝나지 못한 파기는 다시 지운다.
        foreach (var row in _ledger.Rows.Where(r => r.Entry.State != "완료" && r.Staging.Length > 0).ToList())
            _ = Task.Run(() => Wipe(row.Entry.Id, row.Staging));
    }

    /// <summary>파기 대기 폴더·기록에 함께 쓰는 새 이름.</summary>
    public static string NewId() => Guid.NewGuid().ToString("N");

    private void Save()
    {
        using var _ = _gate.EnterScope();
        JsonFile.Save(LedgerPath, _ledger);
    }

    /// <summary>
    /// 파기를 시작한다. staging 은 옮겨 둔 본문(파일이나 폴더)이고, 비어 있으면 원본이 이미 없던 것이다.
    /// </summary>
    public void Start(string source, string name, string originalPath, bool isFolder, int fileCount, long size,
        string deviceId, string by, string reason, string staging, string? note = null)
    {
        var now = DateTimeOffset.UtcNow;
        var gone = staging.Length == 0;
        var entry = new DestroyEntry(NewId(), now, source, name, originalPath, isFolder, fileCount, size,
            (gone ? "원본이 이미 없어 목록에서만 지움" : Method) + (note is null ? "" : " · " + note), by, reason,
            gone ? "완료" : "지우는 중", gone ? now : null);
        using (_gate.EnterScope()) _ledger.Rows.Add(new Row(entry, staging));
        Save();
        _audit.Add(deviceId, by, "destroy", $"{originalPath} ({reason})", size);
        if (!gone) _ = Task.Run(() => Wipe(entry.Id, staging));
    }

    /// <summary>파일마다 0 으로 한 번 덮어쓰고 지운다. 못 지운 파일은 남기고 '일부 실패'로 끝낸다.</summary>
    private void Wipe(string id, string staging)
    {
        var failed = 0;
        string? error = null;
        string[] files = File.Exists(staging) ? [staging]
            : Directory.Exists(staging) ? Directory.GetFiles(staging, "*", new EnumerationOptions
                { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint }) : [];
        var zeros = new byte[1 << 20];
        foreach (var file in files)
        {
            try
            {
                File.SetAttributes(file, FileAttributes.Normal);
                using (var s = new FileStream(file, FileMode.Open, FileAccess.Write, FileShare.None))
                {
                    for (var left = s.Length; left > 0; left -= zeros.Length)
                        s.Write(zeros, 0, (int)Math.Min(left, zeros.Length));
                    s.Flush(true);
                }
                File.Delete(file);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                failed++;
                error ??= e.Message;
            }
        }
        // Links are removed, not followed; a folder with files that could not be wiped stays.
        if (failed == 0 && Directory.Exists(staging))
        {
            try { Directory.Delete(staging, true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* 빈 폴더만 남는다 */ }
        }
        using (_gate.EnterScope())
        {
            var i = _ledger.Rows.FindIndex(r => r.Entry.Id == id);
            if (i < 0) return;
            _ledger.Rows[i] = _ledger.Rows[i] with
            {
                Entry = _ledger.Rows[i].Entry with
                {
                    State = failed == 0 ? "완료" : "일부 실패", DoneAt = DateTimeOffset.UtcNow,
                    Error = failed == 0 ? null : $"{failed:N0}개 파일을 지우지 못했습니다 ({error}). 다음에 서비스가 시작할 때 다시 지웁니다.",
                },
            };
        }
        Save();
    }

    /// <summary>이 PC 에서 남긴 확인을 붙인다 — 다른 PC 에서 받아 온 기록에도 쓴다.</summary>
    public DestroyEntry Confirmed(DestroyEntry e)
    {
        using var _ = _gate.EnterScope();
        return _ledger.Confirms.TryGetValue(e.Id, out var c) ? e with { ConfirmedBy = c.By, ConfirmedAt = c.At } : e;
    }

    /// <summary>이 PC 의 파기 기록, 최근 것부터. days 가 0 이하이면 전부.</summary>
    public List<DestroyEntry> List(int days)
    {
        var since = days > 0 ? DateTimeOffset.UtcNow.AddDays(-days) : DateTimeOffset.MinValue;
        List<DestroyEntry> rows;
        using (_gate.EnterScope()) rows = _ledger.Rows.Select(r => r.Entry).Where(e => e.At >= since).ToList();
        return rows.Select(Confirmed).OrderByDescending(e => e.At).ToList();
    }

    /// <summary>
    /// 회사 PC 모두의 파기 기록 — 이 PC 것에 켜진 PC 들이 답한 것을 그 PC 이름과 이 PC 의 확인을 붙여 더한다.
    /// 답하지 않은 PC 는 MissingPcs 에 남는다.
    /// </summary>
    public async Task<DestroyView> CompanyAsync(PeerNetwork network, string pcName, int days, CancellationToken ct)
    {
        var (got, missed) = await network.AskAllAsync<List<DestroyEntry>>($"/p2p/destroy-log?days={days}", ct, 8);
        var items = List(days).Select(e => e with { PcName = pcName })
            .Concat(got.SelectMany(a => a.Value.Select(e => Confirmed(e) with { PcName = a.Device.Name })));
        return new DestroyView(items.OrderByDescending(e => e.At).ToList(), missed, null);
    }

    /// <summary>끝난 파기에 확인자를 남긴다. 한 번 남긴 확인은 바꿀 수 없다.</summary>
    public void ConfirmEntry(DestroyEntry entry, string name, string deviceId, string userName)
    {
        if (entry.State == "지우는 중") throw new InvalidOperationException("아직 지우는 중입니다. 끝난 뒤 확인해 주세요.");
        using (_gate.EnterScope())
        {
            if (entry.ConfirmedBy is not null || _ledger.Confirms.ContainsKey(entry.Id))
                throw new InvalidOperationException("이미 확인한 파기입니다.");
            _ledger.Confirms[entry.Id] = new Confirm(name, DateTimeOffset.UtcNow);
        }
        Save();
        _audit.Add(deviceId, userName, "destroy-confirm", $"{entry.OriginalPath} · 확인자 {name}", entry.Size);
    }

    private static string H(string? s) => WebUtility.HtmlEncode(s ?? "").Replace("&#183;", "·");

    /// <summary>파기 확인서 HTML (인쇄용).</summary>
    public static string ReportHtml(string company, string user, List<DestroyEntry> entries, string range)
    {
        var sb = new StringBuilder();
        sb.Append("<!doctype html><html lang=\"ko\"><head><meta charset=\"utf-8\">\r\n" +
                  $"<title>파기 확인서 {DateTime.Now:yyyy-MM-dd}</title>\r\n<style>" +
                  "body{font-family:\"Malgun Gothic\",\"맑은 고딕\",sans-serif;color:#1d2225;margin:32px auto;max-width:1000px;padding:0 16px;font-size:13px;line-height:1.6}" +
                  "h1{font-size:21px;margin:0 0 4px}.meta,.none{color:#555}table{border-collapse:collapse;width:100%;margin:8px 0}" +
                  "th,td{border:1px solid #c9ccd0;padding:4px 7px;text-align:left;vertical-align:top}th{background:#f2f3f4}.bad{color:#c62828;font-weight:600}" +
                  ".print{margin:12px 0}@media print{.print{display:none}body{margin:0}tr{break-inside:avoid}}</style></head><body>\r\n" +
                  "<button class=\"print\" onclick=\"print()\">인쇄</button>\r\n<h1>파기 확인서</h1>\r\n" +
                  $"<div class=\"meta\">{H(company)} · 기간 {H(range)} · {entries.Count:N0}건 · 만든 사람 {H(user)} · 만든 때 {DateTime.Now:yyyy-MM-dd HH:mm}</div>\r\n" +
                  "<table><tr><th>파기 일시</th><th>대상</th><th>원래 위치</th><th>양</th><th>방법</th><th>실행한 사람 · 사유</th><th>결과</th><th>확인</th></tr>");
        foreach (var e in entries.OrderBy(e => e.At))
        {
            var state = e.State == "완료" ? "완료" : $"<span class=bad>{H(e.State)}{(e.Error is null ? "" : " — " + H(e.Error))}</span>";
            sb.Append($"<tr><td>{(e.DoneAt ?? e.At).ToLocalTime():yyyy-MM-dd HH:mm}</td><td>{H(e.Name)}{(e.IsFolder ? " (폴더)" : "")}</td>" +
                      $"<td>{H(e.OriginalPath)} · {H(e.Source)}{(e.PcName is null ? "" : " · " + H(e.PcName))}</td>" +
                      $"<td>{e.FileCount:N0}개 · {e.Size:N0}바이트</td><td>{H(e.Method)}</td><td>{H(e.By)} · {H(e.Reason)}</td><td>{state}</td>" +
                      $"<td>{(e.ConfirmedBy is null ? "<span class=none>확인 전</span>" : $"{H(e.ConfirmedBy)} ({e.ConfirmedAt?.ToLocalTime():yyyy-MM-dd HH:mm})")}</td></tr>");
        }
        if (entries.Count == 0) sb.Append("<tr><td colspan=8 class=none>이 기간에 파기한 기록이 없습니다.</td></tr>");
        sb.Append("</table>\r\n<p class=none>파일 내용을 한 번 0 으로 덮어쓴 뒤 삭제했습니다. SSD·USB 메모리는 저장 방식 때문에 덮어쓰기로 완전 복구 불가를 보장하지 않습니다. " +
                  "이 확인서는 법률 자문이 아니며, 회사의 내부 관리계획(파기 절차)에 맞춰 확인하세요.</p>\r\n</body></html>");
        return sb.ToString();
    }

    /// <summary>기록 한 줄과 지우는 본문의 자리(다시 지울 때 쓴다).</summary>
    public sealed record Row(DestroyEntry Entry, string Staging);

    public sealed record Confirm(string By, DateTimeOffset At);

    /// <summary>이 PC 의 파기 대장.</summary>
    public sealed class Ledger
    {
        public List<Row> Rows { get; set; } = [];
        /// <summary>이 PC 에서 남긴 확인 — 파기 기록 id 마다.</summary>
        public Dictionary<string, Confirm> Confirms { get; set; } = [];
    }
}
