/*
 * Keeps a local working copy of each shared-space file being edited, holding the shared-space lock
 * while the copy is open and pushing saved changes back. OpenAsync locks the file, downloads it
 * through the service and waits for the transfer to finish. It then registers a Session with a
 * file watcher and a one-minute timer. Watcher events are debounced into UploadAsync, and the
 * timer extends the lock while the file is in use. Two idle ticks in a row trigger a final upload
 * and EndAsync, which drops the session and unlocks. Read-only opens skip locking and sessions and
 * go to a throwaway temp folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Syvenia.Core;

namespace Syvenia.Desktop;

/// <summary>공용 공간 파일을 내 PC에서 편집하는 동안 저장하려는 흐름이다.</summary>
public static class SpaceEdit
{
    /// <summary>
    /// Keyed by shared-space path, ignoring case, so a second open of the same file finds the
    /// existing session.
    /// </summary>
    static readonly ConcurrentDictionary<string, Session> Sessions = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Raised with a title and a body after each upload attempt, whether it succeeded, failed or
    /// conflicted.
    /// </summary>
    public static event Action<string, string>? Notice;
    public static string WorkDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Syvenia", "공용 공간");

    public static bool IsEditing(string spacePath) => Sessions.ContainsKey(spacePath);

    /// <summary>파일을 받아 연다. 오류이면 메시지를, 열었으면 null 을 돌려준다.</summary>
    public static async Task<string?> OpenAsync(string spacePath, bool readOnly)
    {
        // Nothing is locked or downloaded again here; the existing local copy keeps its watcher
        // and timer.
        if (Sessions.TryGetValue(spacePath, out var existing))
        {
            Launch(existing.LocalPath);  // 이미 편집 중이면 다시 열기만 한다
            return null;
        }

        // The lock is taken before downloading, and every later failure path releases it before
        // returning an error.
        if (!readOnly)
        {
            var held = await Ipc.CallAsync("space-lock", spacePath);
            if (!held.Ok) return held.Error;
        }

        // Read-only copies go to a fresh folder named with 8 hex characters. Editable copies
        // mirror the shared-space folder under WorkDir, so "a/b.xlsx" lands at WorkDir\a\b.xlsx.
        var dir = readOnly
            ? Path.Combine(Path.GetTempPath(), "Syvenia", Guid.NewGuid().ToString("N")[..8])
            : Path.Combine(WorkDir, Path.GetDirectoryName(spacePath) ?? "");
        var local = Path.Combine(dir, Path.GetFileName(spacePath));
        // Rejects paths that leave the target root, and file names that the sanitiser would
        // change.
        if (!SafeNames.IsInside(readOnly ? dir : WorkDir, local) ||
            SafeNames.FileName(Path.GetFileName(spacePath), "") != Path.GetFileName(spacePath))
        {
            if (!readOnly) await Ipc.CallAsync("space-unlock", spacePath);
            return "파일 경로가 올바르지 않습니다.";
        }

        Directory.CreateDirectory(dir);
        if (readOnly && File.Exists(local)) File.Delete(local);

        var got = await Ipc.CallAsync("space-download",
            new SpaceDownloadArgs(spacePath, local, false));
        if (!got.Ok)
        {
            if (!readOnly) await Ipc.CallAsync("space-unlock", spacePath);
            return got.Error;
        }
        // The download reply carries a transfer id to poll and the server version, which becomes
        // the base for conflict checks.
        var r = got.Data!.Value;
        var transferId = r.GetProperty("transferId").GetString()!;
        var version = r.GetProperty("version").GetInt64();
        var waitErr = await WaitTransferAsync(transferId);
        if (waitErr != null)
        {
            if (!readOnly) await Ipc.CallAsync("space-unlock", spacePath);
            return waitErr;
        }

        if (readOnly)
        {
            File.SetAttributes(local, FileAttributes.ReadOnly);
            Launch(local);
            return null;
        }

        // Starting from the downloaded file's write time means an untouched copy is never uploaded
        // by the idle tick.
        var s = new Session { SpacePath = spacePath, OpenedPath = spacePath, LocalPath = local,
            BaseVersion = version, LastUploadedWrite = File.GetLastWriteTimeUtc(local) };
        if (!Sessions.TryAdd(spacePath, s))
        {
            Launch(local);  // 그 사이 다른 열기가 먼저 등록했다
            return null;
        }

        // Watches only this one file name, so other files in the same folder do not trigger
        // uploads.
        var watcher = new FileSystemWatcher(dir, Path.GetFileName(local))
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
        };
        watcher.Changed += (_, _) => Schedule(s);
        watcher.Renamed += (_, _) => Schedule(s);  // 협력앱은 저장 시 파일을 바꿔 끼운다
        watcher.Created += (_, _) => Schedule(s);
        watcher.EnableRaisingEvents = true;
        s.Watcher = watcher;
        // Runs TickAsync every minute, starting one minute after opening.
        s.Timer = new Timer(_ => _ = TickAsync(s), null,
            TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));

        Launch(local);
        return null;
    }

    /// <summary>
    /// Polls the full transfer list every 250 ms, 1200 times. An id missing from the list counts as
    /// still running.
    /// </summary>
    internal static async Task<string?> WaitTransferAsync(string id)
    {
        for (var i = 0; i < 1200; i++)            // 최대 5분
        {
            await Task.Delay(250);
            var res = await Ipc.CallAsync("transfers");
            var v = (res.As<List<TransferView>>() ?? [])
                .FirstOrDefault(x => x.Id == id);
            if (v is { State: TransferState.Completed }) return null;
            if (v is { State: TransferState.Failed }) return v.Error;
        }
        return "받기가 너무 오래 걸립니다.";
    }

    static void Launch(string path)
    {
        try
        {
            // Risky file types are only shown selected in Explorer instead of being opened. Launch
            // errors are swallowed.
            if (SafeNames.IsRisky(path))
                Process.Start("explorer.exe", "/select,\"" + path + "\"");
            else
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception) { }
    }

    static readonly ConcurrentDictionary<Session, CancellationTokenSource> Pending = new();

    /// <summary>
    /// Debounces watcher events: each one cancels the pending delay. Three events within one second
    /// give one upload, 2 s after the last event.
    /// </summary>
    static void Schedule(Session s)
    {
        if (Pending.TryRemove(s, out var prev)) prev.Cancel();
        var cts = new CancellationTokenSource();
        Pending[s] = cts;
        Task.Delay(2000, cts.Token).ContinueWith(t => { if (!t.IsCanceled) _ = UploadAsync(s); });
    }

    static async Task UploadAsync(Session s)
    {
        if (!File.Exists(s.LocalPath)) return;
        var write = File.GetLastWriteTimeUtc(s.LocalPath);
        // Skips when the file has not been written since the last upload; a failed upload leaves
        // the time unchanged, so a later event or tick retries.
        if (write <= s.LastUploadedWrite) return;

        await s.Gate.WaitAsync();
        try
        {
            // Waits up to 10 × 500 ms for the file to become readable.
            for (var i = 0; i < 10 && !CanRead(s.LocalPath); i++)
                await Task.Delay(500);      // 저장과 한글 쓰기가 겹치는 걸 흔하다
            var res = await Ipc.CallAsync("space-upload",
                new SpaceUploadArgs(s.LocalPath, s.SpacePath, s.BaseVersion));
            // LastUploadedWrite is not advanced on failure, so the next trigger retries the
            // upload.
            if (!res.Ok) { Notice?.Invoke("공용 공간에 저장하지 못했습니다", res.Error ?? ""); return; }

            var r = res.As<SpaceUploadResult>()!;
            s.LastUploadedWrite = write;
            if (r.Conflict)
            {
                Notice?.Invoke("다른 사람이 먼저 저장했습니다", $"덮어쓰지 않고 ‘{Path.GetFileName(r.SavedPath)}’ 로 저장했습니다.");
                // The session now follows the renamed copy for later uploads; EndAsync unlocks both paths.
                s.SpacePath = r.SavedPath;  // 이어서 저장할 경로도 새 이름으로
            }
            else Notice?.Invoke("공용 공간에 저장했습니다", $"{Path.GetFileName(s.SpacePath)}");
            // The returned version becomes the base for the next upload's conflict check.
            s.BaseVersion = r.Version;
        }
        finally { s.Gate.Release(); }
    }

    /// <summary>
    /// Opening with read sharing succeeds even while a writer has the file open, so this only fails
    /// on harder locks.
    /// </summary>
    static bool CanRead(string path)
    {
        try { using var fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); return true; }
        catch (IOException) { return false; }
    }

    /// <summary>
    /// An exclusive open fails with IOException while another process holds the file. An
    /// access-denied error, such as from the read-only attribute, counts as not open.
    /// </summary>
    static bool IsOpenElsewhere(string path)
    {
        try
        {
            using var fs = File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return false; }
    }

    static async Task TickAsync(Session s)
    {
        var name = Path.GetFileName(s.LocalPath);
        var dir = Path.GetDirectoryName(s.LocalPath)!;
        // For "report.docx" this checks "~$report.docx" and "~$port.docx" beside the file.
        var hasLockFile = File.Exists(Path.Combine(dir, "~$" + name)) ||
                       (name.Length > 2 && File.Exists(Path.Combine(dir, "~$" + name[2..])));
        if (IsOpenElsewhere(s.LocalPath) || hasLockFile)
        {
            s.IdleChecks = 0;
            await Ipc.CallAsync("space-lock", s.SpacePath);  // 편집 중이면 잠금을 연장한다
            return;
        }
        // Any activity resets the counter, so only two consecutive quiet ticks end the session.
        if (++s.IdleChecks < 2) return;  // 닫힌 지 2분이 지나야 돌려준다 — 잠깐 닫고 다시 여는 일이 잦다
        await UploadAsync(s);  // 닫히기 전에 마지막 변경이 있을 수 있다
        await EndAsync(s);
    }

    /// <summary>편집 중인 파일을 모두 저장하고 잠금을 돌려준다.</summary>
    public static async Task CloseAllAsync()
    {
        // Copies the values first, because EndAsync removes entries while the loop runs.
        foreach (var s in Sessions.Values.ToList())
        {
            await UploadAsync(s);
            await EndAsync(s);
        }
    }

    /// <summary>
    /// Stops the timer and watcher before unlocking, so no further uploads or lock extensions start
    /// for this session.
    /// </summary>
    static async Task EndAsync(Session s)
    {
        Sessions.TryRemove(s.OpenedPath, out _);
        s.Timer?.Dispose();
        s.Watcher?.Dispose();
        await Ipc.CallAsync("space-unlock", s.SpacePath);
        if (!string.Equals(s.OpenedPath, s.SpacePath, StringComparison.OrdinalIgnoreCase))
            await Ipc.CallAsync("space-unlock", s.OpenedPath);
    }

    /// <summary>
    /// Per-file editing state shared by the watcher callbacks, the timer and CloseAllAsync.
    /// </summary>
    sealed class Session
    {
        public required string SpacePath;
        public string OpenedPath = "";
        public required string LocalPath;
        public long BaseVersion;
        public DateTime LastUploadedWrite;
        public FileSystemWatcher? Watcher;
        public Timer? Timer;
        public int IdleChecks;
        /// <summary>
        /// Lets only one upload run at a time for a session, whether it comes from the debounce,
        /// the tick or CloseAllAsync.
        /// </summary>
        public readonly SemaphoreSlim Gate = new(1, 1);
    }
}
