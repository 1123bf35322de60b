/*
 * This PC's own printers and the print jobs other PCs send to them. Mine lists the printers of the
 * Windows spooler (not the virtual ones VirtualPrinters makes), each with the share flag kept in
 * printers-shared.json. A job arriving from a peer is printed on a shared printer and kept in
 * _jobs so the sender can poll its state and cancel it. The spooler is reached through
 * PowerShell; where there is none, the lists stay empty and printing fails with its message.
 */
using System.Collections.Concurrent;
using Syvenia.Core;
using ValtaLio.Audit;
using ValtaLio.Net;
using Microsoft.Extensions.Logging;

namespace ValtaLio.Printing;

public sealed class LocalPrinters(CompanyStore company, AccessLog audit, ILogger<LocalPrinters> log)
{
    private readonly string _sharedPath = Path.Combine(AppInfo.DataDir, "printers-shared.json");
    private readonly string _inbox = Path.Combine(AppInfo.DataDir, "spool", "in");
    private readonly ConcurrentDictionary<string, Job> _jobs = new();

    private sealed class Job
    {
        public required string Id, Title, Printer, Peer, File;
        public string State = "대기";
        public string Error = "";
        public DateTimeOffset At = DateTimeOffset.UtcNow;
    }

    private List<string> Shared() => JsonFile.Load<List<string>>(_sharedPath) ?? [];

    /// <summary>이 PC 의 프린터 — Syvenia 가상 프린터는 뺍니다.</summary>
    public List<LocalPrinter> Mine()
    {
        var (ok, _, output) = PowerShellRunner.RunAsync(
            "Get-Printer | ForEach-Object { $_.Name }; '--default--'; (Get-CimInstance Win32_Printer -Filter 'Default=TRUE').Name")
            .GetAwaiter().GetResult();
        if (!ok) return [];
        var lines = output.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        var cut = Array.IndexOf(lines, "--default--");
        var def = cut >= 0 && cut + 1 < lines.Length ? lines[cut + 1] : null;
        var shared = Shared();
        return lines.Take(cut < 0 ? lines.Length : cut)
            .Where(n => !n.StartsWith(VirtualPrinters.Prefix, StringComparison.Ordinal))
            .Select(n => new LocalPrinter(n, shared.Contains(n), n == def)).ToList();
    }

    /// <summary>회사 PC 에 내어 주는 프린터 이름.</summary>
    public List<string> SharedNames()
    {
        var names = Mine().Select(p => p.Name).ToHashSet();
        return Shared().Where(names.Contains).ToList();
    }

    public void SetShared(string name, bool shared)
    {
        var list = Shared();
        list.Remove(name);
        if (shared) list.Add(name);
        JsonFile.Save(_sharedPath, list);
    }

    /// <summary>다른 PC 가 보낸 인쇄 — 최근 것부터.</summary>
    public List<PrintJobView> Jobs() => [..
        _jobs.Values.OrderByDescending(j => j.At).Take(20).Select(j => new PrintJobView(
            j.Id, j.Title, j.Printer, j.Peer, j.State, j.At, j.Error, false,
            CanCancel: j.State is "대기" or "인쇄 중"))];

    /// <summary>이 PC 가 받은 인쇄의 상태, 받은 적이 없으면 null.</summary>
    public string? State(string jobId) => _jobs.TryGetValue(jobId, out var j) ? j.State : null;

    /// <summary>동료가 보낸 PDF 를 공유 프린터로 인쇄합니다. 받은 인쇄의 id 를 돌려줍니다.</summary>
    public async Task<string> PrintAsync(string printer, string title, string fromDeviceId, Stream pdf, CancellationToken ct)
    {
        if (!Shared().Contains(printer)) throw new InvalidOperationException("공유하지 않는 프린터입니다.");
        Directory.CreateDirectory(_inbox);
        var id = CompanyStore.NewId();
        var file = Path.Combine(_inbox, id + ".pdf");
        long size;
        await using (var fs = File.Create(file)) { await pdf.CopyToAsync(fs, ct); size = fs.Length; }
        var job = new Job { Id = id, Title = title, Printer = printer, Peer = company.NameOf(fromDeviceId) ?? fromDeviceId, File = file };
        _jobs[id] = job;
        _ = Task.Run(async () =>
        {
            job.State = "인쇄 중";
            var pages = await PrintHost.PageCountAsync(file);
            var (ok, err, _) = await PowerShellRunner.RunAsync(
                "Start-Process -FilePath $env:SYVENIA_ARG0 -Verb PrintTo -ArgumentList ('\"' + $env:SYVENIA_ARG1 + '\"') -Wait",
                file, printer);
            // 받은 인쇄는 프린터 PC 의 접근 기록에 보낸 사람 몫의 print 로 남긴다 — 보낸 PC 의 print-send 와 같은 꼴.
            try
            {
                audit.Add(fromDeviceId, company.NameOf(fromDeviceId) ?? "", "print", PrintText.Target(title, printer, pages, 1,
                    job.State == "취소" ? PrintText.Canceled : ok ? PrintText.Printed : PrintText.Failed), size);
            }
            catch (Exception e) { log.LogWarning(e, "인쇄 기록을 남기지 못했습니다"); }
            if (job.State == "취소") return;
            job.State = ok ? "완료" : "실패";
            job.Error = ok ? "" : err;
            if (!ok) log.LogWarning("받은 인쇄 실패: {Err}", err);
            try { File.Delete(file); } catch (IOException) { }
        });
        return id;
    }

    /// <summary>받은 인쇄를 취소합니다. 이미 끝났으면 false.</summary>
    public async Task<bool> CancelAsync(string jobId, string? by)
    {
        if (!_jobs.TryGetValue(jobId, out var j) || j.State is not ("대기" or "인쇄 중")) return false;
        j.State = "취소";
        j.Error = by is null ? "" : by + " 님이 취소";
        await PowerShellRunner.RunAsync(
            "Get-PrintJob -PrinterName $env:SYVENIA_ARG0 | Where-Object { $_.DocumentName -like ('*' + $env:SYVENIA_ARG1 + '*') } | Remove-PrintJob",
            j.Printer, Path.GetFileName(j.File));
        return true;
    }

    /// <summary>프린터 대기열을 비웁니다. 원하면 스풀러도 다시 시작합니다.</summary>
    public async Task<string> ClearQueueAsync(string printer, bool restartSpooler)
    {
        var (ok, err, _) = await PowerShellRunner.RunAsync(
            "Get-PrintJob -PrinterName $env:SYVENIA_ARG0 | Remove-PrintJob; if ($env:SYVENIA_ARG1 -eq '1') { Restart-Service Spooler -Force }",
            printer, restartSpooler ? "1" : "0");
        if (!ok) return "대기열을 비우지 못했습니다: " + err;
        return restartSpooler ? "대기열을 비우고 스풀러를 다시 시작했습니다." : "대기열을 비웠습니다.";
    }
}
