/*
 * Brings the tray app back onto the signed-in user's desktop after a self-update, because the
 * service runs outside the user's session. MarkForRelaunch must run before the installer replaces
 * the files. It writes a timestamp marker only while a Syvenia process is running.
 * RelaunchIfPending is called when the service starts: it consumes that marker and starts
 * Syvenia.exe with --after-update, using the active console session's user token.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Syvenia.Core;

namespace ValtaLio;

/// <summary>서비스(세션 0)가 트레이 앱을 실제 사용자 데스크톱에 올린다.</summary>
public static class UiLauncher
{
    [DllImport("kernel32.dll")] private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr env, IntPtr token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(IntPtr env);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(IntPtr token, string app, string cmdLine,
        IntPtr procAttrs, IntPtr threadAttrs, bool inheritHandles, uint flags, IntPtr env,
        string cwd, ref STARTUPINFO si, out PROCESS_INFORMATION pi);

    /// <summary>서비스가 갱신을 설치하기 직전에 호출 — 실행 중인 트레이를 기억해 둔다.</summary>
    public static void MarkForRelaunch()
    {
        // Matches by process name only, so if the user had closed the tray no marker is written
        // and the tray is not reopened after the update.
        if (Process.GetProcessesByName("Syvenia").Length > 0)
            File.WriteAllText(MarkerPath, DateTimeOffset.Now.ToString("O"));
    }

    /// <summary>서비스가 시작될 때 호출 — 갱신 직후라면 트레이를 다시 띄운다.</summary>
    public static void RelaunchIfPending()
    {
        if (!File.Exists(MarkerPath)) return;
        // The marker is removed before any launch attempt, so a launch that fails is not retried
        // on a later start.
        File.Delete(MarkerPath);
        // Does nothing when the exe is absent or a Syvenia process already exists, which avoids
        // starting a second tray.
        if (File.Exists(UiExe) && Process.GetProcessesByName("Syvenia").Length == 0)
            TryStartInActiveSession(UiExe, "--after-update");
    }

    private static string MarkerPath => Path.Combine(AppInfo.DataDir, "relaunch-ui");
    private static string UiExe => Path.Combine(AppContext.BaseDirectory, "Syvenia.exe");

    /// <summary>활성 콘솔 세션의 사용자 토큰과 데스크톱으로 직접 실행한다.</summary>
    private static bool TryStartInActiveSession(string exe, string args)
    {
        uint session = WTSGetActiveConsoleSessionId();
        // 0xFFFFFFFF means no session is attached to the console. Either that or a failed token
        // query returns false without launching anything.
        if (session == 0xFFFFFFFF || !WTSQueryUserToken(session, out var token)) return false;

        var env = IntPtr.Zero;
        try
        {
            // With inherit false, the block holds the user's own environment variables rather than
            // the service's.
            CreateEnvironmentBlock(out env, token, false);
            // lpDesktop targets the interactive window station's default desktop, so the window is
            // visible to the logged-on user.
            var si = new STARTUPINFO
            {
                cb = Marshal.SizeOf<STARTUPINFO>(),
                lpDesktop = "winsta0\\default",
            };
            var flags = 0x00000400u;   // CREATE_UNICODE_ENVIRONMENT
            // The command line repeats the quoted exe path as its first token, because the
            // arguments string is passed to the new process as-is.
            var ok = CreateProcessAsUser(token, exe,
                $"\"{exe}\" {args}", IntPtr.Zero, IntPtr.Zero, false, flags, env,
                Path.GetDirectoryName(exe), ref si, out var pi);
            // Only the handles are closed; the started process keeps running on its own.
            if (ok) { CloseHandle(pi.hProcess); CloseHandle(pi.hThread); }
            return ok;
        }
        finally
        {
            if (env != IntPtr.Zero) DestroyEnvironmentBlock(env);
            // The token is closed in every case, whether the launch succeeded or not.
            CloseHandle(token);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }

    /// <summary>
    /// Field order and sizes follow the native STARTUPINFOW layout, so Marshal.SizeOf gives the cb
    /// value the API expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }
}
