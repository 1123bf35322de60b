/*
 * Applies the company's USB rule to this PC's removable drives. Mode reads the rule from the
 * company policy; a PC listed in UsbAllowed is not blocked but still recorded. The background loop
 * writes the Windows storage policy (WriteProtect) when the mode changes and keeps a file watcher
 * on every removable drive while the mode is Log or Block. New files seen by a watcher are written
 * to the access log on the next pass, with their final size: as "usb-copy" in Log mode, and as
 * "usb-sneak" in Block mode, where the only files that may appear are the ones WriteApproved
 * copies after an approval. WriteApproved lifts the write protection for one copy and puts it back.
 */
using Microsoft.Win32;
using Syvenia.Core;
using ValtaLio.Net;

namespace ValtaLio.Audit;

// USB 저장장치 규칙(끔·기록·막기)을 이 PC 의 이동식 디스크에 적용한다.
public sealed class UsbGuard(CompanyStore company, AccessLog audit, ILogger<UsbGuard> log) : BackgroundService {

    // Windows 저장장치 정책 — WriteProtect=1 이면 이동식 디스크는 다시 꽂을 때부터 읽기만 된다.
    private const string PolicyKey = @"SYSTEM\CurrentControlSet\Control\StorageDevicePolicies";

    /// <summary>
    /// Guards the applied mode, the watchers, the seen files and the approved paths; WriteApproved
    /// holds it for its whole copy so the loop never puts the protection back in the middle.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly Dictionary<string, FileSystemWatcher> _watchers = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _seen = new(StringComparer.OrdinalIgnoreCase);       // 새로 생긴 파일(다음 바퀴에 기록)
    private readonly HashSet<string> _approved = new(StringComparer.OrdinalIgnoreCase);   // 승인 복사로 쓴 파일(기록은 UsbApproval 이 남긴다)
    private UsbMode? _applied;

    /// <summary>이 PC 에 걸린 USB 규칙. 회사에 들지 않았으면 끔.</summary>
    public UsbMode Mode() {
        if (company.State != CompanyState.Joined) return UsbMode.Off;
        var r = company.Rules;
        // 막지 않는 PC 로 고른 PC 는 막지 않고 기록만 한다.
        return r.Usb == UsbMode.Block && r.UsbAllowed?.Contains(company.File!.DeviceId) == true ? UsbMode.Log : r.Usb;
    }

    /// <summary>지금 꽂혀 있는 이동식 디스크의 루트(예: "E:\").</summary>
    public List<string> Drives() =>
        DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Removable && d.IsReady).Select(d => d.Name).ToList();

    /// <summary>기록에 쓰는 디스크 이름 — "이름 (E:)", 이름이 없으면 "USB (E:)".</summary>
    public static string Label(string drive) {
        var root = drive.TrimEnd('\\', '/');
        try {
            var name = new DriveInfo(drive).VolumeLabel;
            if (name.Length > 0) return $"{name} ({root})";
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        return $"USB ({root})";
    }

    /// <summary>
    /// Copies an approved, already checked file to the drive under a name not yet taken there and
    /// returns the written path. In Block mode the protection is lifted only for this copy.
    /// </summary>
    public string WriteApproved(string source, string drive, string name) {
        lock (_gate) {
            var dest = Path.Combine(drive, Path.GetFileName(name));
            // 같은 이름이 있으면 덮어쓰지 않고 "이름 (2).확장자" 로 쓴다.
            for (var n = 2; File.Exists(dest); n++)
                dest = Path.Combine(drive, $"{Path.GetFileNameWithoutExtension(name)} ({n}){Path.GetExtension(name)}");
            _approved.Add(dest);
            var lift = _applied == UsbMode.Block;
            try {
                if (lift) WriteProtect(false);
                File.Copy(source, dest);
            } catch { _approved.Remove(dest); throw; }
            finally { if (lift) WriteProtect(true); }
            return dest;
        }
    }

    protected override async Task ExecuteAsync(CancellationToken ct) {
        while (!ct.IsCancellationRequested) {
            try { Apply(Mode()); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) {
                log.LogWarning(ex, "USB 규칙 적용 실패");
            }
            try { await Task.Delay(TimeSpan.FromSeconds(5), ct); } catch (OperationCanceledException) { }
        }
        lock (_gate) { foreach (var w in _watchers.Values) w.Dispose(); _watchers.Clear(); }
    }

    // 규칙을 적용하고, 지난 바퀴 뒤에 USB 에 새로 생긴 파일을 기록한다.
    private void Apply(UsbMode mode) {
        List<string> seen;
        lock (_gate) {
            if (mode != _applied) {
                WriteProtect(mode == UsbMode.Block);
                log.LogInformation("USB 규칙 적용: {Mode}", mode);
                _applied = mode;
            }
            // 기록·막기일 때만 디스크를 지켜본다. 빠진 디스크의 감시는 닫는다.
            List<string> drives = mode == UsbMode.Off ? [] : Drives();
            foreach (var gone in _watchers.Keys.Where(d => !drives.Contains(d, StringComparer.OrdinalIgnoreCase)).ToList()) {
                _watchers[gone].Dispose();
                _watchers.Remove(gone);
            }
            foreach (var d in drives.Where(d => !_watchers.ContainsKey(d))) {
                var w = new FileSystemWatcher(d) { IncludeSubdirectories = true, NotifyFilter = NotifyFilters.FileName };
                w.Created += (_, e) => Seen(e.FullPath);
                w.Renamed += (_, e) => Seen(e.FullPath);
                w.EnableRaisingEvents = true;
                _watchers[d] = w;
            }
            seen = [.. _seen];
            _seen.Clear();
        }
        if (seen.Count == 0 || mode == UsbMode.Off) return;
        var me = company.Policy?.Devices.FirstOrDefault(d => d.DeviceId == company.File?.DeviceId);
        if (me == null) return;
        foreach (var path in seen) {
            long size;
            try { size = new FileInfo(path).Length; } catch (IOException) { continue; }   // 그 사이 지운 파일
            var drive = Path.GetPathRoot(path) ?? path;
            audit.Add(me.DeviceId, me.UserName, mode == UsbMode.Block ? "usb-sneak" : "usb-copy",
                $"{Label(drive)} › {Path.GetFileName(path)}", size);
        }
    }

    private void Seen(string path) {
        lock (_gate) {
            // 승인 복사로 쓴 파일은 UsbApproval 이 이미 기록했다.
            if (_approved.Remove(path) || Directory.Exists(path)) return;
            _seen.Add(path);
        }
    }

    // Windows 저장장치 쓰기 보호. 다른 OS 에는 이 장치 정책이 없다.
    private static void WriteProtect(bool on) {
        if (!OperatingSystem.IsWindows()) return;
        using var key = Registry.LocalMachine.CreateSubKey(PolicyKey);
        key.SetValue("WriteProtect", on ? 1 : 0, RegistryValueKind.DWord);
    }
}
