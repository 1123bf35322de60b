/*
 * File-name helpers for files that come from other PCs: a name is cut to its last segment and
 * stripped of characters Windows forbids, a target path must stay inside its folder, and a few
 * extensions count as risky to open directly.
 */
using System.IO;

namespace Syvenia.Desktop.Helpers;

/// <summary>다른 PC 에서 온 파일 이름을 이 PC 에 안전하게 쓰기.</summary>
public static class SafeNames
{
    static readonly string[] Risky = [".exe", ".com", ".bat", ".cmd", ".msi", ".scr", ".pif", ".lnk", ".url",
        ".js", ".jse", ".vbs", ".vbe", ".wsf", ".hta", ".ps1", ".reg", ".cpl", ".jar"];

    /// <summary>경로 부분과 못 쓰는 글자를 뺀 이름. 남는 것이 없으면 fallback.</summary>
    public static string FileName(string? name, string fallback)
    {
        var n = new string(Path.GetFileName((name ?? "").Replace('/', '\\').Split('\\')[^1])
            .Where(c => !char.IsControl(c) && Array.IndexOf(Path.GetInvalidFileNameChars(), c) < 0 && c is not (':' or '*' or '?' or '"' or '<' or '>' or '|'))
            .ToArray()).Trim().TrimEnd('.');
        return n.Length == 0 || n is "." or ".." ? fallback : n;
    }

    /// <summary>dir 안의 겹치지 않는 경로 — 같은 이름이 있으면 "이름 (1).확장자" 로 피한다.</summary>
    public static string UniqueIn(string dir, string name, string fallback)
    {
        var safe = FileName(name, fallback);
        var path = Path.Combine(dir, safe);
        for (var i = 1; File.Exists(path) || Directory.Exists(path); i++)
            path = Path.Combine(dir, $"{Path.GetFileNameWithoutExtension(safe)} ({i}){Path.GetExtension(safe)}");
        return path;
    }

    /// <summary>path 가 root 폴더 안에 있는가.</summary>
    public static bool IsInside(string root, string path)
    {
        var r = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(r, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>바로 열면 프로그램이 실행되는 종류의 파일인가.</summary>
    public static bool IsRisky(string path) =>
        Risky.Contains(Path.GetExtension(path).ToLowerInvariant());
}
