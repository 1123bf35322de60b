using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Syvenia.Core;
using ValtaLio.Audit;
using ValtaLio.Printing;
using Xunit;

namespace ValtaLio.Tests;

// Behind the licence check, with the admin PC A and the PC B answering on their own endpoints. In this process every
// access log writes the one access.db of AppInfo.DataDir, so each test asserts on its own rows.
public sealed class AuditPrintTests
{
    // B is a copy of the service with its own access log, so its chain is its own; A is the admin PC in this process.
    [Fact]
    public async Task RewrittenLogOfPcIsRecordedAndShownInCompanyReport()
    {
        var a = CompanyTests.Admin();
        var audit = new AccessLog();
        var (netA, portA) = await PeerEndpointTests.Pc(a, s => s.AddSingleton(audit));
        var dir = Directory.CreateTempSubdirectory("pc-b-").FullName;
        using var pb = StartTests.Start(dir, out var pipe, out var portB);
        try
        {
            var since = DateTimeOffset.UtcNow.AddMinutes(-1);
            Assert.True((await StartTests.Call(pipe, "join-company", new JoinCompanyArgs($"127.0.0.1:{portA}", a.CreateInvite(["127.0.0.1"]).Code, "이직원"))).Ok);
            for (var end = DateTime.UtcNow.AddSeconds(20); a.PendingRequests().Count == 0 && DateTime.UtcNow < end;) await Task.Delay(200);
            var bId = a.Approve(a.PendingRequests().Single().DeviceId).DeviceId;
            for (var end = DateTime.UtcNow.AddSeconds(20); (await StartTests.Call(pipe, "company")).As<CompanyView>()!.State != CompanyState.Joined && DateTime.UtcNow < end;) await Task.Delay(300);
            Assert.True(await netA.HelloAsync(bId, $"127.0.0.1:{portB}", default));
            // Sharing a folder on B is a logged action there.
            Task<IpcResponse> Share() => StartTests.Call(pipe, "add-share", new AddShareArgs(Directory.CreateTempSubdirectory("share-").FullName, ShareVisibility.Company));
            Assert.True((await Share()).Ok);
            var anchors = new AccessAnchors(a, netA, audit, NullLogger<AccessAnchors>.Instance);
            Assert.Equal(1, await anchors.CheckAllAsync(default));

            // B's last row is cut and B logs on: the chain still verifies, but the row at the anchor's height is another.
            using (var db = new SqliteConnection($"Data Source={Path.Combine(dir, "access.db")}"))
            {
                db.Open();
                using var cut = db.CreateCommand();
                cut.CommandText = "DELETE FROM access WHERE id = (SELECT MAX(id) FROM access)";
                Assert.Equal(1, cut.ExecuteNonQuery());
            }
            Assert.True((await Share()).Ok);
            await anchors.CheckAllAsync(default);
            await anchors.CheckAllAsync(default);   // the anchor moved on: no second entry
            var tamper = Assert.Single(audit.Query(since), e => e.Action == "access-tamper" && e.DeviceId == bId);
            Assert.Equal("이직원", tamper.UserName);

            // The company report gathers B's log (its rows tagged with B's PC) and carries the tamper entry.
            var report = await netA.CollectAccessAsync(audit, since, default);
            Assert.Empty(report.MissingPcs);
            Assert.Contains(report.Entries, e => e.Action == "perm-share" && e.DeviceId == bId && e.Owner == "이직원");
            Assert.Contains(report.Entries, e => e.Action == "access-tamper" && e.UserName == "이직원");
            Assert.False(report.AllIntact);
        }
        finally { pb.Kill(true); }
    }

    [Fact]
    public async Task JobSentToSharedPrinterReachesPrinterPcAndIsLoggedThere()
    {
        var (a, b) = PeerEndpointTests.Company();
        var audit = new AccessLog();
        var printers = new LocalPrinters(b, audit, NullLogger<LocalPrinters>.Instance);
        var printer = "Laser-" + Guid.NewGuid().ToString("N")[..6];
        printers.SetShared(printer, true);
        var (netA, portA) = await PeerEndpointTests.Pc(a);
        var (netB, portB) = await PeerEndpointTests.Pc(b, s => s.AddSingleton(printers).AddSingleton(audit));
        await SpaceHandoverTests.Link(netA, portA, netB, b.File!.DeviceId, portB);
        // A's virtual printer port for B's printer, read from the spool file's name (the code's own test switch).
        Environment.SetEnvironmentVariable("SYVENIA_SPOOL_TEST", "1");
        var sender = new VirtualPrinters(a, netA, audit, NullLogger<VirtualPrinters>.Instance);
        await sender.StartAsync(default);
        var title = "quote-" + Guid.NewGuid().ToString("N")[..8];
        try
        {
            var port = Path.Combine(AppInfo.DataDir, "spool", $"{b.File.DeviceId}-{Convert.ToHexStringLower(System.Text.Encoding.UTF8.GetBytes(printer))}.pdf");
            Directory.CreateDirectory(Path.GetDirectoryName(port)!);
            File.WriteAllText(port, $"%PDF-1.4\n1 0 obj << /Title ({title}) >> endobj\n%%EOF\n");
            PrintJobView? sent = null;
            for (var end = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < end && sent?.State != "실패"; await Task.Delay(300))
            {
                sender.Refresh();
                sent = sender.SentJobs().FirstOrDefault(j => j.Title == title);
            }
            // No spooler here: the printer PC takes the job and reports it failed, which the sender reads back.
            Assert.Equal(("실패", printer, "이직원"), (sent?.State, sent?.Printer, sent?.Peer));
            var got = Assert.Single(printers.Jobs(), j => j.Title == title);
            Assert.Equal(("김관리", "실패"), (got.Peer, got.State));
            var row = Assert.Single(audit.Query(DateTimeOffset.UtcNow.AddMinutes(-1)), e => e.Target.StartsWith(title));
            Assert.Equal((a.File!.DeviceId, "print", PrintText.Target(title, printer, 0, 1, PrintText.Failed)), (row.DeviceId, row.Action, row.Target));
            // A finished job cannot be cancelled: the printer PC's refusal comes back to the sender.
            Assert.Equal("이미 끝난 인쇄라 취소할 수 없습니다.", await sender.CancelAsync(sent!.Id, default));
        }
        finally
        {
            await sender.StopAsync(default);
            printers.SetShared(printer, false);
            Environment.SetEnvironmentVariable("SYVENIA_SPOOL_TEST", null);
        }
    }
}
