/*
 * Builds one-line print records as document · printer · pages and copies · result, and reads them
 * back. Target cleans each name and formats the line; TryParse splits it with the pattern.
 */
using System.Text.RegularExpressions;

namespace Syvenia.Core;

/// <summary>화면이 기다리는 묶음 — 프린터 탭의 표가 쓴다</summary>
public sealed record PrintLogView(
    List<AccessEntry> Entries,
    bool Company,
    List<string> MissingPcs,
    string Notice,
    bool PrintMark = false);

/// <summary>출력 기록의 형식과 판별 — target은 「문서 · 프린터 · N쪽 M부 · 결과」</summary>
public static class PrintText
{
    public const string Printed = "출력됨";
    public const string Canceled = "취소";
    public const string Failed = "실패";

    /// <summary>
    /// The greedy doc group lets a document name contain " · ", so "a · b · c · 3쪽 2부 · 실패" gives
    /// doc "a · b" and printer "c". The result must have no whitespace.
    /// </summary>
    private static readonly Regex Pattern =
        new(@"^(?<doc>.*) · (?<printer>[^·]*?) · (?<pages>\d+)쪽 (?<copies>\d+)부 · (?<result>\S+)$");

    /// <summary>위치·대장 모두 같은 꼴 — 이 메서드만이 조립한다</summary>
    public static string Target(string doc, string printer, int pages, int copies, string result)
    {
        return $"{Clean(doc)} · {Clean(printer)} · {pages}쪽 {copies}부 · {result}";
    }

    private static string Clean(string s)
    {
        // Control characters become spaces, so a name with a newline cannot break the record onto
        // two lines.
        s = new string(s.Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();
        // A name that is empty after trimming gets a placeholder, and names over 150 characters
        // are cut to 150.
        return s.Length == 0 ? "(이름 없음)" : s.Length > 150 ? s[..150] : s;
    }

    /// <summary>target을 나눈다 — 형식이 어긋나면 false (예전 줄)</summary>
    public static bool TryParse(string target, out string doc, out string printer,
        out int pages, out int copies, out string result)
    {
        var m = Pattern.Match(target);
        doc = m.Groups["doc"].Value;
        printer = m.Groups["printer"].Value;
        result = m.Groups["result"].Value;
        // When the match fails, the text outputs are empty strings and the counts are 0.
        pages = m.Success ? int.Parse(m.Groups["pages"].Value) : 0;
        copies = m.Success ? int.Parse(m.Groups["copies"].Value) : 0;
        return m.Success;
    }

    public static bool IsPrint(string action) =>
        action is "print" or "print-send" or "print-local";
}
