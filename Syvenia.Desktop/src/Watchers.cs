/*
 * Runs the tray's periodic background work on two dispatcher timers. The one-minute tick reports
 * lock, idle or active state to the service and reads backup status. It then raises balloons for
 * disk health, stale or finished external backups, repeated logon failures, plan deadlines and the
 * monthly access report. The 15-second tick collects downloaded scan documents and saves them
 * under Documents. Per-warning fields remember what was already shown, so repeats are suppressed
 * per day or per change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.Win32;
using Syvenia.Core;

namespace Syvenia.Desktop;

/// <summary>
/// 트레이에서 주기적으로 챙기는 일들이다.
///  - 잠금/유휴/사용 중 상태를 서비스에 알린다
///  - 이 PC로 온 스캔 문서를 받아 저장한다
///  - 디스크 상태와 외장 디스크 백업 결과를 알린다
///  - 반복된 로그인 실패, 점검 계획 기한, 지난달 접근 기록 점검을 안내한다
/// </summary>
public sealed class Watchers
{
    /// <summary>
    /// Set by session-switch events and read on each tick to report "locked".
    /// </summary>
    bool _locked;
    string? _lastDiskWarn, _lastExternal;
    DateTime _remindedOn;
    DateTime _staleOn;

    /// <summary>
    /// Balloon arguments are title, body and the page to open.
    /// </summary>
    public event Action<string, string, string?>? Balloon;  // 제목, 본문, 이동할 페이지
    /// <summary>
    /// Raised every tick with whether any backup-related issue is present.
    /// </summary>
    public event Action<bool>? BackupAlert;

    public void Start()
    {
        // Lock, console disconnect and remote disconnect count as locked; unlock, connect and
        // logon clear it. Other reasons leave the state unchanged.
        SystemEvents.SessionSwitch += (_, e) =>
        {
            if (e.Reason is SessionSwitchReason.SessionLock or SessionSwitchReason.ConsoleDisconnect
                         or SessionSwitchReason.RemoteDisconnect)
                _locked = true;
            else if (e.Reason is SessionSwitchReason.SessionUnlock or SessionSwitchReason.ConsoleConnect
                              or SessionSwitchReason.SessionLogon)
                _locked = false;
        };
        // DispatcherTimer ticks run on the UI thread, so the fields here are shared without
        // locking.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        timer.Tick += async (_, _) => await TickAsync();
        timer.Start();
        TickAsync();

        // 스캔 문서 — 이 PC로 받은 문서가 있는지 15초마다 확인한다.
        var scan = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        scan.Tick += async (_, _) => await ScanTickAsync();
        scan.Start();
        ScanTickAsync();
    }

    /// <summary>이전 확인이 아직 돌고 있으면 이번 틱은 건너뛴다.</summary>
    bool _scanBusy;

    async Task ScanTickAsync()
    {
        if (_scanBusy) return;
        _scanBusy = true;
        try
        {
        var res = await Ipc.CallAsync("scan");
        var v = res.As<ScanView>();
        // Only documents already downloaded by the service but not yet saved to a path are
        // handled.
        var mine = v?.Mine.Where(m => m.Downloaded && m.SavedPath == null).ToList() ?? [];
        if (mine.Count == 0) return;

        var folder = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Syvenia 받은 문서");
        var saved = new List<string>();
        foreach (var m in mine)
        {
            // Names that sanitise to empty are skipped and stay pending.
            var name = SafeNames.FileName(System.IO.Path.GetFileName(m.FileName ?? ""), "");
            if (string.IsNullOrEmpty(name)) continue;
            var dest = System.IO.Path.Combine(folder, name);
            // Avoids overwriting: "a.pdf" becomes "a (2).pdf", then "a (3).pdf".
            for (var n = 2; System.IO.File.Exists(dest); n++)
                dest = System.IO.Path.Combine(folder, $"{System.IO.Path.GetFileNameWithoutExtension(name)} ({n}){System.IO.Path.GetExtension(name)}");
            if (!SafeNames.IsInside(folder, dest)) continue;
            var done = await Ipc.CallAsync("scan-open", new ScanOpenArgs(m.Id, dest, true, true));
            if (done.Ok) saved.Add(name);
        }
        // The body names the first file and the count of the rest, such as "x.pdf 외 2개".
        if (saved.Count > 0)
            Balloon?.Invoke("스캔 문서가 도착했습니다",
                $"{saved[0]}{(saved.Count > 1 ? $" 외 {saved.Count - 1}개" : "")} — 문서\\Syvenia 받은 문서 폴더에 저장했습니다.",
                "scan");
        }
        finally { _scanBusy = false; }
    }

    async Task TickAsync()
    {
        // 잠금/유휴/사용 중 상태를 서비스에 알린다.
        var kind = _locked ? "locked" : IdleTime() > TimeSpan.FromMinutes(10) ? "idle" : "active";
        // Idle means more than 10 minutes since the last keyboard or mouse input.
        await Ipc.CallAsync("work-ping", new WorkPing(kind));

        var res = await Ipc.CallAsync("backup");
        var v = res.As<BackupView>();
        if (v == null) return;

        // 디스크 상태 — 같은 경고는 하루에 한 번만.
        var bad = v.MyDisks.Where(d => d.Health != "정상").ToList();
        // The alert flag is recomputed every tick, so it clears once the service reports no
        // problems.
        BackupAlert?.Invoke(bad.Count > 0 || v.NeedsConfirm || v.ExternalNeedsConfirm || v.ExternalWarning != null);
        // The stale-backup balloon shows at most once per calendar day.
        if (v.ExternalWarning is { } stale && _staleOn != DateTime.Today)
        {
            _staleOn = DateTime.Today;
            Balloon?.Invoke("외장 디스크 백업이 오래되었습니다", stale, "backup");
        }
        // Appending the date means an unchanged set of bad disks is announced once per day, and
        // any change in names or health announces again.
        var diskKey = bad.Count == 0 ? null : string.Join(",", bad.Select(d => d.Name + d.Health)) + DateTime.Today.ToString("yyyyMMdd");
        if (diskKey != null && diskKey != _lastDiskWarn)
        {
            // Prefers a disk whose health is "위험"; otherwise it takes the first bad disk.
            var w = bad.OrderByDescending(x => x.Health == "위험").First();
            Balloon?.Invoke($"디스크 {w.Health}: {w.Name}", $"{w.Detail} · 중요한 파일을 바로 백업해 주세요.", "backup");
        }
        // Stored even when null, so a disk that recovers and fails again is announced again.
        _lastDiskWarn = diskKey;

        // 외장 디스크 백업 결과 — 서비스가 혼자 돌기 때문에 트레이가 알려 줘야 한다.
        if (v.ExternalStatus is { } s && s != _lastExternal && _lastExternal != null)
        {
            // Only completion, a pending confirmation or a failure status produce a balloon. The
            // first status seen after start is only recorded, because _lastExternal is still null
            // then.
            if (s.StartsWith("백업 완료") || v.ExternalNeedsConfirm || s.StartsWith("백업하지 못했"))
                Balloon?.Invoke(s.StartsWith("백업 완료") ? "외장 디스크 백업 완료" : "외장 디스크 백업 확인 필요", s, "backup");
        }
        // A missing status is stored as an empty string, which re-enables balloons for later
        // changes.
        _lastExternal = v.ExternalStatus ?? "";

        // 반복된 로그인 실패를 묶음마다 한 번만 알린다.
        var logonRes = await Ipc.CallAsync("logon-alerts");
        var logons = logonRes.As<List<LogonAlert>>() ?? [];
        foreach (var a in logons)
        {
            // Keyed by PC name and burst start time; the set keeps every key for the process
            // lifetime.
            if (_logonAlerted.Add($"{a.PcName}|{a.From:O}"))   // 한 묶음당 한 번만 알린다
                Balloon?.Invoke("로그인 실패가 반복되었습니다",
                    $"{a.PcName} PC 에서 {a.From.ToLocalTime():HH:mm}~{a.To.ToLocalTime():HH:mm} 사이 로그인 실패 {a.Count}번 ({a.Accounts}). 누가 시도했는지 확인해 주세요.",
                    "work");
        }

        // 점검 계획 — 기한을 하루에 한 번 안내한다.
        Syvenia.Core.IpcResponse? planRes = _remindedOn != DateTime.Today
            ? await Ipc.CallAsync("plan")
            : null;
        // The plan is queried only until the day's reminder has been shown.
        var planView = planRes is { Ok: true } ? planRes.As<PlanView>() : null;
        if (planView is { Notice: null, Plan: { } plan })
        {
            // With a plan but no due date, the tick ends without marking the day, so the
            // access-report check is skipped too.
            if (planView.Due is not { } due) return;
            _remindedOn = DateTime.Today;
            var title = due.Level switch
            {
                "late" => "관리 계획 점검 기한이 지났습니다",
                "soon" => "관리 계획 점검 기한이 다가옵니다",
                _ => "관리 계획 점검할 때입니다"
            };
            Balloon?.Invoke(title,
                due.Text + (plan.Cycle == PlanCycle.monthly ? " 접근 기록 월간 보고서도 함께 만들어 두세요." : ""),
                "plan");
            return;
        }

        // 관리 PC라면 지난달 접근 기록 보고서가 준비됐는지 한 번 일깨운다.
        if (_remindedOn != DateTime.Today && AccessMonthReport.NeedsReminder())
        {
            // The reminder needs a ready company state, an admin user and a license plan name
            // containing "Business" or "Enterprise".
            var cRes = await Ipc.CallAsync("company");
            var cv = cRes.As<CompanyView>();
            var licensePlan = cv?.License?.Plan ?? "";
            if (cv is { State: CompanyState.ready, IsAdmin: true } &&
                (licensePlan.Contains("Business") || licensePlan.Contains("Enterprise")))
            {
                _remindedOn = DateTime.Today;   // 하루에 한 번만
                Balloon?.Invoke("지난달 접근 기록 점검",
                    $"{DateTime.Today.AddMonths(-1):M월} 접근 기록 월간 보고서를 만들어 확인해 주세요.", "access");
            }
        }

    }

    readonly HashSet<string> _logonAlerted = [];

    // 마지막 입력 시각과 TickCount 의 차이로 유휴 시간을 구한다.
    static TimeSpan IdleTime()
    {
        // The structure's size field must be filled before the call.
        var li = new LastInput { Size = (uint)Marshal.SizeOf<LastInput>() };
        if (!GetLastInputInfo(ref li)) return TimeSpan.Zero;
        // Unsigned subtraction keeps the difference correct across TickCount wrap-around; with
        // 10000 and 4000 the idle time is 6 seconds.
        return TimeSpan.FromMilliseconds((uint)Environment.TickCount - li.Time);
    }

    [DllImport("user32.dll")] static extern bool GetLastInputInfo(ref LastInput info);
    [StructLayout(LayoutKind.Sequential)]
    struct LastInput { public uint Size, Time; }
}
