/*
 * Runs the background loop behind the shared-printer mirror and keeps this PC's virtual printers
 * in line with the company's peers. The loop wakes on spool watcher events, on Refresh or a local
 * cancel, or after 20 seconds. Each pass collects spool files, sends the outbox and refreshes sent
 * jobs, and about once a minute it runs SyncAsync. SyncAsync asks online peers for their printers,
 * then uses PowerShell to create missing virtual printers and remove vanished ones. It stores what
 * it made in printers-virtual.json, so after a restart the service knows which printers and ports
 * it owns.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Principal;
using Syvenia.Core;
using ValtaLio.Audit;
using ValtaLio.Net;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ValtaLio.Printing;

/// <summary>
/// 같은 회사의 프린터를, 이 PC 의 **가상 프린터**로 보입니다.
///
/// 이름은 「Syvenia · 」로 시작합니다.
/// 「Microsoft Print to PDF」를 드라이버로 쓰고, 포트를 스풀 폴더를 가리키는 **파일 포트**로 둡니다.
/// 포트에 떨어진 PDF 를 그대로 프린터가 있는 PC 로 보냅니다.
///
/// 회사에 가입해 있을 때, 철회되지 않은 동료의 프린터만 갖습니다.
/// </summary>
public sealed partial class VirtualPrinters : BackgroundService
{
    public const string Prefix = "Syvenia · ";
    private const string Driver = "Microsoft Print to PDF";

    private readonly CompanyStore _company;
    private readonly PeerNetwork _peers;
    private readonly AccessLog _audit;
    private readonly ILogger<VirtualPrinters> _log;
    private readonly string _spool = Path.Combine(AppInfo.DataDir, "spool");
    private readonly string _outbox = Path.Combine(AppInfo.DataDir, "spool", "out");
    private readonly string _statePath = Path.Combine(AppInfo.DataDir, "printers-virtual.json");
    /// <summary>
    /// Starts at zero and counts every Release, so several wake-ups in a row give several passes.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0);
    /// <summary>
    /// Virtual printers this PC created; loaded at start and saved after each change.
    /// </summary>
    private List<Entry> _made = [];
    private List<RemotePrinter> _remote = [];
    private readonly ConcurrentDictionary<string, Sent> _sent = new();
    /// <summary>
    /// Keyed by spool file path, ignoring case like the Port match in CollectSpoolAsync.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _jobNames = new(StringComparer.OrdinalIgnoreCase);

    public VirtualPrinters(CompanyStore company, PeerNetwork peers, AccessLog audit, ILogger<VirtualPrinters> log)
    { _company = company; _peers = peers; _audit = audit; _log = log; }

    /// <summary>서비스가 프린터를 직접 만들고 지울 수 있는지 — SYSTEM 이거나, 환경 변수로 허용했을 때.</summary>
    private static bool CanManagePrinters() =>
        WindowsIdentity.GetCurrent().IsSystem || Environment.GetEnvironmentVariable("SYVENIA_MANAGE_PRINTERS") == "1";

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Creating out also creates spool, which must exist before the FileSystemWatcher is built
        // on it.
        Directory.CreateDirectory(_outbox);
        _made = JsonFile.Load<List<Entry>>(_statePath) ?? [];
        using var watcher = new FileSystemWatcher(_spool, "*.pdf")
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
        };
        // 새 인쇄가 들어오면 그 순간에 — 문서 이름을 그때 읽어 둡니다.
        watcher.Created += (_, e) => { CaptureJob(e.FullPath); _wake.Release(); };
        watcher.Changed += (_, _) => _wake.Release();
        watcher.EnableRaisingEvents = true;
        // MinValue makes the first pass sync at once.
        var lastSync = DateTimeOffset.MinValue;
        while (!ct.IsCancellationRequested)
        {
            // The timeout result is ignored: a pass runs whether woken or timed out.
            try { await _wake.WaitAsync(TimeSpan.FromSeconds(20), ct); }
            catch (OperationCanceledException) { return; }
            try
            {
                await CollectSpoolAsync(ct); // 보내기 폴더 → 보냄
                await SendOutboxAsync(ct);
                await RefreshSentAsync(ct);
                // Sync is gated by elapsed time, not by wake-ups, so with idle 20-second waits two
                // syncs can be up to about 75 seconds apart.
                if (DateTimeOffset.UtcNow - lastSync > TimeSpan.FromSeconds(55))
                {
                    lastSync = DateTimeOffset.UtcNow;
                    await SyncAsync(ct);
                }
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // A failed pass is logged and the loop keeps going; only cancellation ends it.
                _log.LogWarning(e, "프린터 공유 처리 실패");
            }
        }
    }

    /// <summary>회사 상태에 맞춰 가상 프린터를 맞춥니다 — 만들고, 사라진 것은 지웁니다.</summary>
    private async Task SyncAsync(CancellationToken ct)
    {
        // When this PC is not joined or PaidFeature() reports something, the peer list is cleared
        // and every made printer is removed.
        if (_company.State != CompanyState.Joined || _company.PaidFeature() != null)
        {
            _remote = [];
            // A copy is passed because RemoveAsync removes from _made while iterating its list.
            await RemoveAsync([.._made]);
            return;
        }
        var myDeviceId = _company.File!.DeviceId;

        // 1. 온라인 동료에게 프린터 목록을 묻습니다 — 꺼진 동료는 마지막 목록을 그대로 둡니다.
        var found = new List<RemotePrinter>();
        var reachable = new HashSet<string>();
        var current = new HashSet<string>();
        foreach (var p in _peers.Peers().Where(p => !p.IsSelf && !p.Revoked))
        {
            current.Add(p.DeviceId);
            List<string> names;
            if (p.Online)
            {
                try
                {
                    var r = await _peers.PeerRequestAsync(p.DeviceId, HttpMethod.Get, "/p2p/printers", null, ct);
                    // A refusing peer adds no names and is not marked reachable, so its existing
                    // virtual printers are neither listed nor removed.
                    if (!r.IsSuccessStatusCode) continue;   // 답이 있고 거절 — 기존 가상 프린터는 그대로
                    var info = await r.Content.ReadFromJsonAsync<RemotePrinterWire>(Signing.Json, ct);
                    // At most 50 distinct names that pass IsSafePrinterName.
                    names = (info?.Printers ?? []).Where(IsSafePrinterName).Distinct().Take(50).ToList();
                    reachable.Add(p.DeviceId);
                }
                catch (Exception) { continue; } // 답이 없음 — 사라진 프린터로 치지 않음
            }
            else
            {
                // 꺼진 동료: 지우지 않고 마지막 목록으로 걸러 둡니다.
                names = _made.Where(m => m.DeviceId == p.DeviceId).Select(m => m.Remote).ToList();
            }
            foreach (var name in names)
            {
                // Carries the local printer name when one already exists, which step 3 uses to
                // skip it.
                var mine = _made.FirstOrDefault(m => m.DeviceId == p.DeviceId && m.Remote == name)?.PrinterName;
                found.Add(new RemotePrinter(p.DeviceId, p.UserName, p.Name, name, p.Online, mine));
            }
        }

        if (CanManagePrinters())
        {
            // 2. 사라진 것은 지웁니다(상대가 온라인이거나 더는 유효한 동료가 아닐 때, 프린터 관리 권한이 있을 때만).
            var gone = _made.Where(m => (reachable.Contains(m.DeviceId)
                                        && !found.Any(f => f.DeviceId == m.DeviceId && f.Name == m.Remote))
                                        || !current.Contains(m.DeviceId)).ToList();
            await RemoveAsync(gone);

            // 3. 없는 것은 만듭니다.
            foreach (var f in found.Where(f => f.LocalName == null && f.Online))
            {
                // E.g. owner Sales and printer Laser gives "Syvenia · Sales · Laser", then cut to
                // 200 characters.
                var name = Prefix + SafeNames.Label(f.Owner, 40) + " · " + f.Name;
                if (name.Length > 200) name = name[..200];
                // The port is a spool-folder path built from the device id and the first 8 hex
                // digits of the printer name's SHA-256, so the same printer always gets the same
                // port.
                var port = Path.Combine(_spool, $"{f.DeviceId}-{Hash(f.Name)}.pdf");
                // The script checks before each add, so rerunning it after a partial success does
                // not fail on an existing port or printer; values go in as arguments, not into the
                // script text.
                var added = await PsAsync("""
            $port = $env:SYVENIA_ARG0; $name = $env:SYVENIA_ARG1; $driver = $env:SYVENIA_ARG2
            if (-not (Get-PrinterPort | Where-Object { $_.Name -eq $port })) { Add-PrinterPort -Name $port }
            if (-not (Get-Printer | Where-Object { $_.Name -eq $name })) { Add-Printer -Name $name -DriverName $driver -PortName $port }
        """, port, name, Driver);
                if (added)
                {
                    _made.Add(new Entry { PrinterName = name, DeviceId = f.DeviceId, Remote = f.Name, Port = port });
                    _log.LogInformation("가상 프린터를 만들었습니다: {Name}", name);
                }
            }
            JsonFile.Save(_statePath, _made);
        }
        // Rebuilt after creation so newly made printers show their local name; a new list replaces
        // the old, so callers of Remote keep the one they got.
        _remote = [.. found.Select(f => f with { LocalName = _made.FirstOrDefault(m => m.DeviceId == f.DeviceId && m.Remote == f.Name)?.PrinterName })];
    }

    private async Task RemoveAsync(List<Entry> list)
    {
        // 서비스가 프린터를 직접 지울 수 있는 경우에만 — 권한 없는 계정에서는 시도하지 않습니다.
        if (list.Count == 0 || !CanManagePrinters()) return;
        foreach (var m in list)
        {
            await PsAsync("""
            Get-Printer | Where-Object { $_.Name -eq $env:SYVENIA_ARG0 } | Remove-Printer -ErrorAction SilentlyContinue
            Get-PrinterPort | Where-Object { $_.Name -eq $env:SYVENIA_ARG1 } | Remove-PrinterPort -ErrorAction SilentlyContinue
        """, m.PrinterName, m.Port);
            // The entry leaves _made whatever the script's result; SilentlyContinue keeps an
            // already missing printer or port from failing the command.
            _made.Remove(m);
        }
        JsonFile.Save(_statePath, _made);
    }

    /// <summary>가상 프린터 이름으로 쓸 수 있는 글자만. 스크립트에 인자로 넘기니 명령 삽입은 막지만, 깔끔하게 거릅니다.</summary>
    public static bool IsSafePrinterName(string s) =>
        s is { Length: > 0 and <= 120 } && s.Trim().Length > 0 &&
            s.All(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '_' or '·' or '.' or '(' or ')' or '+' or '&' or '#' or '@' or '/');

    /// <summary>
    /// Eight hex digits are the first 4 bytes of the SHA-256 of the UTF-8 name.
    /// </summary>
    private static string Hash(string s) =>
        Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(s))).Substring(0, 8);

    private async Task<bool> PsAsync(string script, params string[] args)
    {
        var (ok, err, _) = await PowerShellRunner.RunAsync(script, args);
        if (!ok) _log.LogWarning("프린터 설정 실패: {Err}", err);
        return ok;
    }

    /// <summary>보낸 인쇄 한 건.</summary>
    public sealed class Sent
    {
        public required string Id;
        public required string DeviceId;
        public required string Printer;
        public required string Owner;
        public required string File;
        public string? RemoteId;
        public int Pages;
        public long Size;
        /// <summary>
        /// 0 until Record first runs for the job, then 1; set only through Interlocked.Exchange.
        /// </summary>
        public int Logged;
        /// <summary>
        /// Changed by CancelAsync and by status polls of the printer PC.
        /// </summary>
        public string State = "보내기 전";
        /// <summary>
        /// Sort key for SentJobs and the age used by the one-day cleanup in RefreshSentAsync.
        /// </summary>
        public DateTimeOffset At = DateTimeOffset.UtcNow;
        public string Title = "인쇄";
    }

    /// <summary>이 PC 에 만든 가상 프린터 한 대.</summary>
    public sealed class Entry
    {
        public string PrinterName { get; set; } = "";
        public string DeviceId { get; set; } = "";
        public string Remote { get; set; } = "";
        /// <summary>
        /// Full path of the spool file this printer's port writes to; CollectSpoolAsync matches
        /// incoming files against it.
        /// </summary>
        public string Port { get; set; } = "";
    }
}
