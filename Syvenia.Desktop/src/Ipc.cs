/*
 * Wraps calls to the local Valtalio and provides display helpers for sizes, times and file
 * icons. Both request paths turn timeout, IO and access errors into a failed IpcResponse with a
 * fixed message, so callers check Ok instead of catching. Any other exception still propagates.
 */
using System.IO;
using System.Text.Json;
using Syvenia.Core;

namespace Syvenia.Desktop;

public static class Ipc
{
    public static async Task<IpcResponse> CallAsync(string command, string? arg = null)
    {
        // The failed response carries user-facing text for an unreachable service and a null
        // payload.
        try { return await IpcClient.SendAsync(new IpcRequest(command, arg)); }
        catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException)
        { return new IpcResponse(false, "Syvenia 서비스에 연결할 수 없습니다.", null); }
    }

    /// <summary>인자를 Signing.Json 설정으로 직렬화해서 보냅니다</summary>
    public static Task<IpcResponse> CallAsync<T>(string command, T arg) =>
        CallAsync(command, JsonSerializer.Serialize(arg, Signing.Json));

    /// <summary>작업의 진행 단계 보고를 받아 넘깁니다</summary>
    public static async Task<IpcResponse> CallAsync<T>(string command, T arg, IProgress<JobProgress>? progress)
    {
        // Works like the plain call, but progress reports from the job are passed to the given
        // IProgress. The generic overload without progress serializes its argument and then goes
        // through the plain call.
        try { return await IpcClient.SendAsync(new IpcRequest(command, JsonSerializer.Serialize(arg, Signing.Json)), progress: progress); }
        catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException)
        { return new IpcResponse(false, "Syvenia 서비스에 연결할 수 없습니다.", null); }
    }

    /// <summary>
    /// Uses binary units: 1536 gives "1.5 KB" and 5,000,000,000 gives "4.66 GB"; a negative size
    /// gives an empty string.
    /// </summary>
    public static string Size(long bytes) => bytes switch
    {
        < 0 => "",
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:0.#} KB",
        < 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024):0.#} MB",
        _ => $"{bytes / (1024.0 * 1024 * 1024):0.##} GB"
    };

    /// <summary>
    /// Compares calendar dates in local time. Today and yesterday show the clock time, older dates
    /// in the current year show month and day, and other years show the full date.
    /// </summary>
    public static string When(DateTimeOffset t)
    {
        var local = t.ToLocalTime();
        var today = DateTime.Today;
        if (local.Date == today) return $"오늘 {local:HH:mm}";
        if (local.Date == today.AddDays(-1)) return $"어제 {local:HH:mm}";
        return local.Year == today.Year ? $"{local:M월 d일}" : $"{local:yyyy. M. d.}";
    }

    /// <summary>파일 확장자에 맞는 아이콘 글리프</summary>
    public static string FileIcon(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".xlsx" or ".xls" or ".csv" or ".cell" => "\uE9F9",        // 표
        ".docx" or ".doc" or ".txt" or ".rtf" or ".hwpx" or ".hwp" => "\uE8A5",
        ".pdf" => "\uEA90",
        ".pptx" or ".ppt" or ".show" => "\uE8A1",
        ".jpg" or ".jpeg" or ".png" or ".gif" or ".bmp" or ".webp" or ".heic" => "\uEB9F",
        ".zip" or ".7z" or ".rar" or ".alz" or ".egg" => "\uF012",
        ".dwg" or ".dxf" or ".skp" => "\uE81E",
        ".mp4" or ".mov" or ".avi" or ".mkv" => "\uE8B2",
        _ => "\uE7C3"
    };
}
