/*
 * Sends one command to the local service and, when the reply names a running job, keeps polling
 * that job until a reply without one arrives. Each exchange opens a fresh pipe connection and, on
 * Windows, checks that the server is the expected service process. It then writes one framed
 * request and reads one framed reply through IpcWire.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace Syvenia.Core;

/// <summary>
/// PipeDirection.InOut + Asynchronous 명명 파이프 클라이언트. 파이프 이름은 AppInfo.PipeName.
/// </summary>
public static class IpcClient
{
    /// <summary>요청을 보낸다. 응답에 진행 작업 id 가 있으면 끝날 때까지 진행률을 받아 IProgress 로 보고한다.</summary>
    public static async Task<IpcResponse> SendAsync(IpcRequest request, CancellationToken ct = default, IProgress<JobProgress>? progress = null)
    {
        var response = await SendOnceAsync(request, ct);
        // Example: a reply with Job "j1" and Data {Done: 3, Total: 10} reports 3 of 10, waits 300
        // ms and asks again with ("job", "j1"). The loop ends on the first reply whose Job is
        // null, and that reply's data is not reported.
        while (response.Job is { } job)
        {
            if (response.As<JobProgress>() is { } p) progress?.Report(p);
            // Cancelling the token during the wait throws instead of returning the last reply.
            await Task.Delay(300, ct);
            response = await SendOnceAsync(new IpcRequest("job", job), ct);
        }
        return response;
    }

    private static async Task<IpcResponse> SendOnceAsync(IpcRequest request, CancellationToken ct)
    {
        await using var pipe = new System.IO.Pipes.NamedPipeClientStream(".", AppInfo.PipeName,
            System.IO.Pipes.PipeDirection.InOut, System.IO.Pipes.PipeOptions.Asynchronous);
        await pipe.ConnectAsync(TimeSpan.FromSeconds(3), ct);
        // Runs before the request is written, so nothing is sent to a server that fails the check.
        VerifyServer(pipe);
        await IpcWire.WriteAsync(pipe, request, ct);
        // A JSON null body becomes a failed response rather than null.
        return await IpcWire.ReadAsync<IpcResponse>(pipe, ct) ?? new IpcResponse(false, "서비스 응답이 비어 있습니다.", null!);
    }

    /// <summary>
    /// 파이프 이름만으로는 서버가 진짜인지 알 수 없으므로(CWE-290) 서버 세션(0)과 실제 실행 파일을 확인한다.
    /// Windows 가 아니거나 SYVENIA_PIPE 로 격리했거나 서비스 실행 파일이 없으면 건너뛴다.
    /// </summary>
    private static void VerifyServer(System.IO.Pipes.NamedPipeClientStream pipe)
    {
        // An overridden pipe name skips the check entirely.
        if (!OperatingSystem.IsWindows() || Environment.GetEnvironmentVariable("SYVENIA_PIPE") is not null) return;
        var expected = Path.Combine(AppContext.BaseDirectory, "ValtaLio.exe");
        if (!File.Exists(expected)) return;
        // A server outside session 0, or a failed session query, is rejected.
        if (!GetNamedPipeServerSessionId(pipe.SafePipeHandle, out var session) || session != 0)
            throw new UnauthorizedAccessException("Syvenia 서비스가 아닌 프로그램이 연결을 받았습니다.");
        // The image path check throws only when both the process id and its path can be read; the
        // paths are compared after normalising, ignoring case.
        if (GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var pid) && ProcessImage(pid) is { } image
            && !string.Equals(Path.GetFullPath(image), Path.GetFullPath(expected), StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("Syvenia 서비스가 아닌 프로그램이 연결을 받았습니다.");
    }

    private static string? ProcessImage(uint pid)
    {
        var handle = OpenProcess(0x1000, false, pid);
        if (handle == IntPtr.Zero) return null;
        try
        {
            var name = new StringBuilder(1024);
            var size = name.Capacity;
            return QueryFullProcessImageName(handle, 0, name, ref size) ? name.ToString() : null;
        }
        finally { CloseHandle(handle); }
    }

    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetNamedPipeServerSessionId(SafePipeHandle pipe, out uint session);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint pid);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);

    // 데이터 DTO 직렬화는 여기서 묶는다 - 호출자는 Command/Arg 문자열만 신경 쓰면 된다.
    public static Task<IpcResponse> SendAsync<T>(string command, T arg, CancellationToken ct = default) =>
        SendAsync(new IpcRequest(command, JsonSerializer.Serialize(arg, Signing.Json)), ct);
}
