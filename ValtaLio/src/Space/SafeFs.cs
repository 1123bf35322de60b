/*
 * File-system helpers that do not follow links: whether a path or anything under a folder is a
 * link (reparse point), a walk that skips links, a tree delete that removes a link itself rather
 * than what it points at, the long form of an 8.3 short name, and whether an opened handle really
 * sits inside a folder. Windows calls are made only on Windows.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace ValtaLio;

/// <summary>링크(바로 가기 폴더)를 따라가지 않는 파일 다루기.</summary>
public static class SafeFs
{
    /// <summary>하위 폴더까지, 링크는 건너뛰고 숨김·시스템 항목도 함께 훑는다.</summary>
    public static readonly EnumerationOptions NoLinks = new()
    {
        RecurseSubdirectories = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };

    /// <summary>있는 파일·폴더이고 링크이면 true.</summary>
    public static bool IsLink(string path)
        => (File.Exists(path) || Directory.Exists(path)) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint);

    /// <summary>폴더 안 어디에든 링크가 있으면 true.</summary>
    public static bool HasLinkInside(string dir)
        => new DirectoryInfo(dir).EnumerateFileSystemInfos("*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 })
            .Any(i => i.Attributes.HasFlag(FileAttributes.ReparsePoint));

    /// <summary>폴더를 통째로 지운다. 링크는 가리키는 곳이 아니라 링크만 지운다.</summary>
    public static void DeleteTree(string dir)
    {
        if (IsLink(dir)) { Directory.Delete(dir); return; }
        // 읽기 전용 파일은 그대로는 지워지지 않는다.
        foreach (var f in new DirectoryInfo(dir).EnumerateFiles("*", NoLinks))
            if (f.IsReadOnly) f.IsReadOnly = false;
        Directory.Delete(dir, true);
    }

    /// <summary>8.3 짧은 이름(PROGRA~1)을 긴 이름으로 푼다. 풀 수 없으면 그대로.</summary>
    public static string LongPath(string path)
    {
        if (!OperatingSystem.IsWindows()) return path;
        var sb = new StringBuilder(32767);
        var n = GetLongPathNameW(path, sb, (uint)sb.Capacity);
        return n > 0 && n < sb.Capacity ? sb.ToString() : path;
    }

    /// <summary>연 파일의 실제 위치가 root 안인지 — 그사이 경로가 링크로 바뀌었으면 false.</summary>
    public static bool HandleInside(SafeFileHandle handle, string root)
    {
        var dir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        return FinalPath(handle) is { } final && final.StartsWith(dir, StringComparison.OrdinalIgnoreCase);
    }

    private static string? FinalPath(SafeFileHandle handle)
    {
        if (!OperatingSystem.IsWindows()) return new FileInfo($"/proc/self/fd/{handle.DangerousGetHandle()}").LinkTarget;
        var sb = new StringBuilder(32767);
        var n = GetFinalPathNameByHandleW(handle, sb, (uint)sb.Capacity, 0);
        if (n == 0 || n >= sb.Capacity) return null;
        // \\?\C:\… → C:\…, \\?\UNC\server\… → \\server\…
        var s = sb.ToString();
        return s.StartsWith(@"\\?\UNC\") ? @"\\" + s[8..] : s.StartsWith(@"\\?\") ? s[4..] : s;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetLongPathNameW(string path, StringBuilder buffer, uint length);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandleW(SafeFileHandle handle, StringBuilder buffer, uint length, uint flags);
}
