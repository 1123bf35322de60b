/*
 * Runs as a hosted loop that checks the server's disks every six hours, after a short startup
 * delay, and keeps the latest result in two lists. CheckAsync first replaces the low-space list
 * from DriveInfo. It then either fakes a disk row in test mode or runs a PowerShell script and
 * passes its JSON to Parse, which builds one health row per physical disk. Both lists are replaced
 * by new objects rather than edited, so the getters return whatever list was last assigned.
 */
namespace ValtaLio.Backup;

/// <summary>
/// Holds a disk list and a low-space list together, the same pair DiskMonitor exposes.
/// </summary>
public sealed record DiskWire(List<Syvenia.Core.DiskHealth> Disks, List<string> LowSpace);

/// <summary>
/// 서버의 저장 공간(디스크). 받기·백업이 막히지 않도록 미리 본다.
///
/// 디스크 건강은 PowerShell Get-PhysicalDisk로 본다. Windows 저장공간 상태와 신뢰도 카운터(마모·온도·오류)를
/// 읽고, MSStorageDriver_FailurePredictStatus의 자가진단 결과도 함께 본다.
/// 6시간마다 다시 본다.
/// </summary>
public sealed class DiskMonitor(ILogger<DiskMonitor> log) : BackgroundService
{
    /// <summary>
    /// volatile lets threads reading the getters see a newly assigned list.
    /// </summary>
    volatile List<Syvenia.Core.DiskHealth> _disks = new();
    volatile List<string> _lowSpace = new();

    public List<Syvenia.Core.DiskHealth> Disks => _disks;
    public List<string> LowSpace => _lowSpace;

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        await Task.Delay(TimeSpan.FromSeconds(Environment.GetEnvironmentVariable("SYVENIA_DISK_TEST") is null ? 30 : 1), ct);
        while (!ct.IsCancellationRequested)
        {
            // Any failure other than cancellation is logged and the next round still runs;
            // cancellation, including from Task.Delay, ends ExecuteAsync.
            try { await CheckAsync(ct); }
            catch (Exception ex) when (ex is not OperationCanceledException) { log.LogWarning(ex, "디스크 상태 확인 실패"); }
            await Task.Delay(TimeSpan.FromHours(6), ct);
        }
    }

    public async Task CheckAsync(CancellationToken ct)
    {
        // 남은 공간은 가볍고 시험 모드에서도 같이 따라가므로 먼저 갱신한다
        _lowSpace = LowSpaceNow();

        // 시험 모드: SYVENIA_DISK_TEST=warn 이면 디스크 하나가 경고 상태인 행을 보여준다.
        var test = Environment.GetEnvironmentVariable("SYVENIA_DISK_TEST");
        if (test is not null)
        {
            // Test mode skips PowerShell and returns one fake SSD row: 주의 with a read-error note
            // when the value is "warn", 정상 otherwise.
            _disks = [new("시험 디스크", "SSD", 549_755_813_888, test == "warn" ? "주의" : "정상", test == "warn" ? "읽기 오류 3회" : null)];
            return;
        }

        var psi = new System.Diagnostics.ProcessStartInfo("powershell.exe",
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command -")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
            CreateNoWindow = true, StandardOutputEncoding = System.Text.Encoding.UTF8,
        };
        using var p = System.Diagnostics.Process.Start(psi)!;
        // The script forces UTF-8 output to match StandardOutputEncoding and counts the WMI
        // entries that predict failure. It wraps the disk list in @() so Disks stays a JSON array
        // even with one disk, which Parse requires.
        await p.StandardInput.WriteAsync("""
            [Console]::OutputEncoding = [Text.Encoding]::UTF8
            $ErrorActionPreference = 'SilentlyContinue'
            $pred = @(Get-CimInstance -Namespace root\wmi -ClassName MSStorageDriver_FailurePredictStatus | Where-Object PredictFailure).Count
            $list = Get-PhysicalDisk | ForEach-Object {
              $r = $_ | Get-StorageReliabilityCounter
              [pscustomobject]@{ Name = $_.FriendlyName; Media = [string]$_.MediaType; Bus = [string]$_.BusType; Size = [int64]$_.Size;
                Health = [string]$_.HealthStatus; Temp = $r.Temperature; Wear = $r.Wear; ReadErr = $r.ReadErrorsUncorrected; WriteErr = $r.WriteErrorsUncorrected }
            }
            [pscustomobject]@{ Predict = $pred; Disks = @($list) } | ConvertTo-Json -Depth 3 -Compress
            """);
        // Closing stdin ends the script that "-Command -" reads, so PowerShell runs it and exits.
        p.StandardInput.Close();
        // Output is read to the end before waiting for exit, so a full output pipe cannot stall
        // the child process.
        var json = await p.StandardOutput.ReadToEndAsync(ct);
        await p.WaitForExitAsync(ct);
        _disks = Parse(json);
    }

    static List<Syvenia.Core.DiskHealth> Parse(string json)
    {
        var list = new List<Syvenia.Core.DiskHealth>();
        if (string.IsNullOrWhiteSpace(json)) return list;
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        var predict = doc.RootElement.TryGetProperty("Predict", out var pe) && pe.ValueKind == System.Text.Json.JsonValueKind.Number && pe.GetInt32() > 0;
        if (!doc.RootElement.TryGetProperty("Disks", out var di) || di.ValueKind != System.Text.Json.JsonValueKind.Array) return list;
        foreach (var d in di.EnumerateArray())
        {
            var notes = new List<string>();
            // 운영체제가 보는 저장공간 상태.
            var lvl = Str(d, "Health") switch { "Unhealthy" => 2, "Warning" => 1, _ => 0 };
            if (Str(d, "Health") == "Unhealthy") notes.Add("Windows 가 '고장'으로 판단");
            else if (Str(d, "Health") == "Warning") notes.Add("Windows 가 '주의'로 판단");
            // Wear below 70 adds nothing. For example, Health "Warning" with Wear 92 and Temp 45
            // gives level 2, status 위험 and the notes "Windows 가 '주의'로 판단, 수명 92% 사용".
            if (Num(d, "Wear") is { } wear && wear > 0)
            {
                if (wear >= 90) { lvl = 2; notes.Add($"수명 {wear}% 사용"); }
                else if (wear >= 70) { lvl = Math.Max(lvl, 1); notes.Add($"수명 {wear}% 사용"); }
            }
            if (Num(d, "ReadErr") is { } re && re > 0) { lvl = Math.Max(lvl, 1); notes.Add($"고칠 수 없는 읽기 오류 {re}회"); }
            if (Num(d, "WriteErr") is { } we && we > 0) { lvl = Math.Max(lvl, 1); notes.Add($"쓰기 오류 {we}회"); }
            if (Num(d, "Temp") is { } t && t >= 60) { lvl = Math.Max(lvl, 1); notes.Add($"온도 {t}°C"); }

            // A USB bus is labelled 외장 whatever the media type. A missing name or size falls back
            // to 디스크 and 0, and the notes stay null when there are none.
            list.Add(new(Str(d, "Name")?.Trim() ?? "디스크", Str(d, "Bus") == "USB" ? "외장"
                    : Str(d, "Media") switch { "SSD" => "SSD", "HDD" => "HDD", _ => "디스크" },
                Num(d, "Size") ?? 0, lvl switch { 2 => "위험", 1 => "주의", _ => "정상" }, notes.Count > 0 ? string.Join(", ", notes) : null));

            static long? Num(System.Text.Json.JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number ? v.GetInt64() : null;
        }
        // The prediction count is not tied to one disk, so it adds a separate danger row only when
        // no disk is already 위험.
        if (predict && list.All(x => x.Health != "위험"))
            list.Add(new("자가진단(SMART)", "디스크", 0, "위험", "디스크 자가진단이 곧 고장 날 수 있다고 알렸습니다"));
        return list;
    }

    /// <summary>고정 드라이브에서 공간이 모자란 것. 작은 드라이브(시스템 예약 파티션 등)는 제외한다.</summary>
    static List<string> LowSpaceNow()
    {
        var list = new List<string>();
        foreach (var d in System.IO.DriveInfo.GetDrives())
        {
            // An IOException from one drive skips only that drive.
            try
            {
                if (d.DriveType != System.IO.DriveType.Fixed || !d.IsReady || d.TotalSize < 16L << 30) continue;
                var free = d.AvailableFreeSpace;
                // A drive is flagged when free space is under 10% or under 5 GiB. For example, 40
                // GiB free of 500 GiB gives 40 < 50, so the entry reads "D: 남은 공간 40GB (8%)".
                if (free < d.TotalSize / 10 || free < 5L << 30)
                    list.Add($"{d.Name.TrimEnd('\\')} 남은 공간 {free / 1073741824.0:0.#}GB ({free * 100 / d.TotalSize}%)");
            }
            catch (System.IO.IOException) { }
        }
        return list;
    }

    /// <summary>
    /// Returns null for a missing property or a non-string value, so the comparisons in Parse
    /// simply fail to match.
    /// </summary>
    internal static string? Str(System.Text.Json.JsonElement e, string n)
        => e.TryGetProperty(n, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() : null;
}
