/*
 * Renders a handover manifest into one printable HTML page with four sections: an info table,
 * failed files with their reasons, a numbered list of received files with sizes and SHA-256
 * values, and a blank signature table. Build appends each section to one StringBuilder in page
 * order and returns the text. Size turns byte counts into readable units. Html encodes the names,
 * paths and error texts before they are placed in markup.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace ValtaLio.Handover;

/// <summary>
/// 인수인계 확인서(HTML). 처리 시각과 받은 파일 목록을 남기고,
/// 파일별 SHA-256을 적어 나중에도 같은 내용인지 확인할 수 있게 한다.
/// </summary>
public static class HandoverReport
{
    /// <summary>
    /// Units step at 1 KiB, 1 MiB and 1 GiB in binary multiples. One decimal is kept below GB and
    /// two at GB, with trailing zeros dropped. So 900 gives 900 B, 1536 gives 1.5 KB and 1048576
    /// gives 1 MB.
    /// </summary>
    internal static string Size(long b) => b < 1 << 20 ? b < 1024 ? $"{b} B" : $"{b / 1024.0:0.#} KB"
                                 : b < 1L << 30 ? $"{b / 1048576.0:0.#} MB" : $"{b / 1073741824.0:0.##} GB";

    public static string Build(Syvenia.Core.HandoverManifest m)
    {
        var ko = CultureInfo.GetCultureInfo("ko-KR");
        // A manifest without FinishedAt uses the start time as the end, so the range shows the
        // same time twice.
        var until = (m.FinishedAt ?? m.StartedAt).ToLocalTime();
        // Only the start carries the full Korean-format date; the end shows only its hour and
        // minute.
        var range = $"{m.StartedAt.ToLocalTime().ToString("yyyy년 M월 d일 HH:mm", ko)} ~ {until:HH:mm}";
        // This is inserted right after "<td" in the failed-count cell, so any failure colours that
        // count red through the .bad rule, and no failures leaves the cell without a class.
        var badFail = m.Failed.Count > 0 ? " class=bad" : "";
        var sb = new StringBuilder();
        // In a $$ raw string, interpolation takes double braces, so the single braces of the CSS
        // pass through literally.
        sb.Append($$"""
            <!doctype html><html lang="ko"><head><meta charset="utf-8">
            <title>인수인계 확인서 {{Html(m.UserName)}} {{until:yyyy-MM-dd}}</title>
            <style>
            body{font-family:"Malgun Gothic","맑은 고딕",sans-serif;color:#1d2225;margin:32px auto;max-width:900px;padding:0 16px;font-size:13px;line-height:1.55}
            h1{font-size:20px;margin:0 0 4px}h2{font-size:15px;margin:28px 0 8px;padding-bottom:4px;border-bottom:2px solid #1d2225}
            .meta{color:#555;margin-bottom:8px}table{border-collapse:collapse;width:100%;margin:4px 0}
            th,td{border:1px solid #c9ccd0;padding:4px 7px;text-align:left;vertical-align:top}th{background:#f2f3f4;font-weight:600;width:22%}
            td.n{text-align:right;font-variant-numeric:tabular-nums;white-space:nowrap}td.h{font-family:Consolas,monospace;font-size:11px;word-break:break-all}
            .bad{color:#c62828;font-weight:600}.none{color:#777}.sign th{text-align:center;width:33%}.sign td{height:64px}.print{margin:12px 0}
            @media print{.print{display:none}body{margin:0}h2{break-after:avoid}tr{break-inside:avoid} }
            </style></head><body>
            <button class="print" onclick="print()">인쇄</button>
            <h1>퇴사자 PC 인수인계 확인서</h1>
            <div class="meta">{{Html(m.Company)}} · 만든 때 {{DateTime.Now:yyyy-MM-dd HH:mm}} · Syvenia</div>
            <h2>1. 인수인계 정보</h2>
            <table>
            <tr><th>회사</th><td>{{Html(m.Company)}}</td></tr>
            <tr><th>퇴사자</th><td>{{Html(m.UserName)}}</td></tr>
            <tr><th>PC</th><td>{{Html(m.PcName)}}</td></tr>
            <tr><th>처리 일시</th><td>{{range}}</td></tr>
            <tr><th>처리한 관리자</th><td>{{Html(m.AdminName)}}</td></tr>
            <tr><th>받은 파일</th><td>{{m.Files.Count:N0}}개 · 총 {{Size(m.Files.Sum(x => x.Size))}}</td></tr>
            <tr><th>받지 못한 파일</th><td{{badFail}}>{{m.Failed.Count:N0}}개</td></tr>
            <tr><th>보관 위치</th><td>{{Html(m.Folder)}}</td></tr>
            </table>
            <p class="none">퇴사자가 관리자에게 공유한 폴더만 받았습니다. 공유하지 않은 폴더(나만 보기 공유 {{m.SkippedShares}}개 포함)는 가져오지 않았습니다.
            파일마다 받으면서 계산한 SHA-256 값으로, 나중에 같은 파일인지(바뀌지 않았는지) 확인할 수 있습니다.</p>
            """);

        sb.Append("<h2>2. 받지 못한 파일</h2>");
        // An empty list prints "없음" instead of an empty table; the received-files section below
        // does the same.
        if (m.Failed.Count == 0) sb.Append("<p class=none>없음</p>");
        else
        {
            sb.Append("<table><tr><th>파일</th><th style='width:auto'>크기</th><th>까닭</th></tr>");
            foreach (var x in m.Failed)
                sb.Append($"<tr><td>{Html(x.Path)}</td><td class=n>{Size(x.Size)}</td><td class=bad>{Html(x.Error)}</td></tr>");
            sb.Append("</table>");
        }

        sb.Append($"<h2>3. 받은 파일 목록 ({m.Files.Count:N0}개)</h2>");
        if (m.Files.Count == 0) sb.Append("<p class=none>없음</p>");
        else
        {
            sb.Append("<table><tr><th style='width:4%'>#</th><th style='width:40%'>파일</th><th style='width:10%'>크기</th><th style='width:auto'>SHA-256</th></tr>");
            // ++i numbers the rows from 1 in list order.
            var i = 0;
            foreach (var x in m.Files)
                sb.Append($"<tr><td class=n>{++i}</td><td>{Html(x.Path)}</td><td class=n>{Size(x.Size)}</td><td class=h>{x.Sha256}</td></tr>");
            sb.Append("</table>");
        }

        sb.Append("""
            <h2>4. 확인</h2>
            <p>위 파일을 인계·인수하였음을 확인합니다.</p>
            <table class="sign"><tr><th>인계자 (퇴사자)</th><th>인수자</th><th>확인자</th></tr>
            <tr><td></td><td></td><td></td></tr></table>
            <p class="none">서명 또는 날인</p>
            </body></html>
            """);
        return sb.ToString();
    }

    /// <summary>
    /// A null field becomes an empty string, so the encoder always gets text.
    /// </summary>
    internal static string Html(string s) => WebUtility.HtmlEncode(s ?? "");
}
