/*
 * The PC security check and the asset register. Kick runs the check of this PC in the background
 * and keeps the result as Mine; KickCollect builds the register from the company's PCs, each row
 * carrying the check result that PC answered (/p2p/pc-check), or the last one known when it is
 * off; the service runs both every 30 minutes. The register is a paid feature for the company
 * administrator: CanCollect gives the reason when it may not be used. Windows-only checks
 * (BitLocker, antivirus, updates, firewall) read the registry, so on another OS they answer
 * "확인 불가".
 */
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using Syvenia.Core;
using ValtaLio.Net;

namespace ValtaLio.Audit;

public sealed class PcChecks(CompanyStore company, PeerNetwork network) : BackgroundService
{
    private readonly object _gate = new();
    private Task? _run, _collect;
    private List<AssetRow> _assets = [];
    private DateTimeOffset? _collectedAt;

    /// <summary>이 PC 의 마지막 점검 결과 — 아직 한 번도 돌지 않았으면 null.</summary>
    public PcCheck? Mine { get; private set; }

    /// <summary>이 PC 점검을 뒤에서 시작한다. 이미 돌고 있으면 그대로 둔다.</summary>
    public void Kick()
    {
        lock (_gate)
            if (_run is null || _run.IsCompleted) _run = Task.Run(() => Mine = Run());
    }

    /// <summary>켜진 PC 는 30분마다 스스로 점검하고, 관리자 PC 는 그때 회사 PC 들의 결과를 모은다.</summary>
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        while (true)
        {
            Kick();
            if (CanCollect() is null) KickCollect();
            await Task.Delay(TimeSpan.FromMinutes(30), ct);
        }
    }

    /// <summary>자산 대장을 쓸 수 없는 이유, 쓸 수 있으면 null.</summary>
    public string? CanCollect()
    {
        if (company.State != CompanyState.Joined) return "회사에 참여한 뒤 쓸 수 있습니다.";
        if (!company.IsAdmin) return "자산 대장은 관리자 PC 에서만 모을 수 있습니다.";
        return company.PaidFeature();
    }

    /// <summary>회사 PC 들의 자산 대장을 뒤에서 모은다.</summary>
    public void KickCollect()
    {
        lock (_gate)
            if (_collect is null || _collect.IsCompleted) _collect = Task.Run(Collect);
    }

    public List<AssetRow> Assets() { lock (_gate) return _assets; }

    public CheckView View()
    {
        var mine = Mine ?? new PcCheck(Environment.MachineName, Environment.UserName, Os(), Cpu(), 0, 0, 0, [], default);
        return new CheckView(mine, _run is { IsCompleted: false }, company.IsAdmin, Assets(), _collectedAt,
            _collect is { IsCompleted: false }, company.IsAdmin ? company.PaidFeature() : null);
    }

    /// <summary>자산 대장 HTML — PC 마다 사양과 점검 결과 한 줄.</summary>
    public string ReportHtml()
    {
        if (_collectedAt is null) Collect().GetAwaiter().GetResult();
        static string H(string? s) => WebUtility.HtmlEncode(s ?? "");
        var sb = new StringBuilder();
        sb.Append("<!doctype html><meta charset=\"utf-8\"><title>자산 대장</title><h1>")
          .Append(H(company.Policy?.CompanyName)).Append(" 자산 대장</h1><table border=1>")
          .Append("<tr><th>사용자</th><th>PC</th><th>OS</th><th>CPU</th><th>RAM</th><th>디스크</th><th>점검</th><th>점검 시각</th></tr>");
        foreach (var a in Assets())
        {
            var c = a.Check;
            sb.Append("<tr><td>").Append(H(a.UserName)).Append("</td><td>").Append(H(a.PcName))
              .Append("</td><td>").Append(H(c?.Os)).Append("</td><td>").Append(H(c?.Cpu))
              .Append("</td><td>").Append(c == null ? "" : Gb(c.RamBytes)).Append("</td><td>")
              .Append(c == null ? "" : Gb(c.DiskFree) + " / " + Gb(c.DiskBytes)).Append("</td><td>")
              .Append(c == null ? "—" : H(string.Join(", ", c.Items.Where(i => i.Level != "정상").Select(i => i.Level + " " + i.Title)) is { Length: > 0 } s ? s : "정상"))
              .Append("</td><td>").Append(c == null ? "" : c.CheckedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm")).Append("</td></tr>");
        }
        return sb.Append("</table>").ToString();
    }

    private static string Gb(long b) => $"{b / 1_073_741_824.0:0.#}GB";

    private async Task Collect()
    {
        var self = company.File?.DeviceId;
        var (got, _) = await network.AskAllAsync<PcCheck>("/p2p/pc-check", CancellationToken.None, 8);
        // 답하지 않은(꺼진) PC 는 마지막으로 모은 결과를 그대로 둔다.
        var last = Assets();
        PcCheck? Of(string id) => got.FirstOrDefault(g => g.Device.DeviceId == id).Value ?? last.FirstOrDefault(a => a.DeviceId == id)?.Check;
        var rows = network.Peers().Where(p => !p.Revoked).Select(p => new AssetRow(p.DeviceId, p.UserName, p.Name,
            p.Online, p.LastSeen, p.DeviceId == self ? Mine ?? Run() : Of(p.DeviceId)!)).ToList();
        lock (_gate) { _assets = rows; _collectedAt = DateTimeOffset.UtcNow; }
    }

    private static PcCheck Run()
    {
        var root = Path.GetPathRoot(Environment.SystemDirectory is { Length: > 0 } s ? s : "/") ?? "/";
        var drive = new DriveInfo(root);
        var items = new List<CheckItem>
        {
            Item("bitlocker", "디스크 암호화(BitLocker)", Reg(@"SYSTEM\CurrentControlSet\Control\BitLockerStatus", "BootStatus") is int b ? b == 1 : null,
                "시스템 드라이브에 BitLocker 를 켜 주세요."),
            Item("av", "백신(Defender)", Reg(@"SOFTWARE\Microsoft\Windows Defender\Real-Time Protection", "DisableRealtimeMonitoring") is int av ? av == 0 : OperatingSystem.IsWindows() ? true : null,
                "실시간 보호를 켜 주세요."),
            Item("update", "Windows 자동 업데이트", Reg(@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU", "NoAutoUpdate") is int u ? u == 0 : OperatingSystem.IsWindows() ? true : null,
                "자동 업데이트를 켜 주세요."),
            Item("firewall", "방화벽", Reg(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\StandardProfile", "EnableFirewall") is int f ? f == 1 : null,
                "Windows 방화벽을 켜 주세요."),
        };
        return new PcCheck(Environment.MachineName, Environment.UserName, Os(), Cpu(),
            GC.GetGCMemoryInfo().TotalAvailableMemoryBytes, drive.TotalSize, drive.AvailableFreeSpace, items, DateTimeOffset.UtcNow);
    }

    private static CheckItem Item(string key, string title, bool? ok, string advice) => ok switch
    {
        true => new CheckItem(key, title, "정상", "켜짐", ""),
        false => new CheckItem(key, title, "위험", "꺼짐", advice),
        null => new CheckItem(key, title, "주의", "확인 불가", "이 PC 에서 확인할 수 없습니다."),
    };

    private static object? Reg(string key, string name) =>
        OperatingSystem.IsWindows() ? Registry.LocalMachine.OpenSubKey(key)?.GetValue(name) : null;

    private static string Os() => RuntimeInformation.OSDescription;
    private static string Cpu() => $"{RuntimeInformation.ProcessArchitecture} × {Environment.ProcessorCount}";
}
