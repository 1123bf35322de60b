/*
 * Tests external backup to a plain folder standing in for a disk, and the destroy log. The first
 * test backs up a shared space, deletes most of its files to make the run stop and wait for
 * confirmation, and then runs two restore drills: one that restores a file and one against a
 * tampered copy. The second test starts a destroy job on a staging folder, waits for it to finish,
 * and checks that its confirmation can be given once, survives a fresh DestroyLog, is written to
 * the access log, and is HTML-escaped in the report.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Syvenia.Core;
using ValtaLio.Audit;
using ValtaLio.Backup;
using ValtaLio.Net;
using ValtaLio.Space;
using Xunit;

namespace ValtaLio.Tests;

public sealed class BackupDestroyTests
{
    /// <summary>
    /// An 8-hex-digit random suffix gives each test its own folder. Nothing here deletes it
    /// afterwards.
    /// </summary>
    static string TempDir(string name)
    {
        var d = Path.Combine(Path.GetTempPath(), name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(d);
        return d;
    }

    [Fact]
    public async Task ExternalBackupCopiesPausesOnMassChangeAndDrills()
    {
        var root = TempDir("ext");
        // Creates space/sub and keeps its parent, so spaceDir is root/space and already holds the
        // sub folder.
        var spaceDir = Directory.CreateDirectory(Path.Combine(root, "space", "sub")).Parent!.FullName;
        var disk = Directory.CreateDirectory(Path.Combine(root, "disk")).FullName;
        // Sixty top-level files plus sub/b.txt make 61. Deleting the sixty later changes nearly
        // all of the space in one run.
        for (var i = 0; i < 60; i++) File.WriteAllText(Path.Combine(spaceDir, $"f{i}.txt"), "v1");
        File.WriteAllText(Path.Combine(spaceDir, "sub", "b.txt"), "hello");
        var space = new SharedSpace(NullLogger<SharedSpace>.Instance);
        space.Setup(spaceDir);
        var company = new CompanyStore(root);
        var ext = new ExternalBackup(company, space, NullLogger<ExternalBackup>.Instance);
        ext.Add(disk);
        var id = ext.List().Single(d => d.Drive == disk).Id;
        try
        {
            // No licence: the manual run is refused with the plan's message.
            Assert.Equal(company.PaidFeature(), ext.RunNow(false));
            // RunAsync is called directly and still produces the copy, even though RunNow was just
            // refused.
            await ext.RunAsync(false, default);
            var copy = Path.Combine(disk, "Syvenia 백업", "공용 공간");
            Assert.Equal("hello", File.ReadAllText(Path.Combine(copy, "sub", "b.txt")));
            Assert.StartsWith("백업 완료", ext.List().Single(d => d.Id == id).LastResult);

            // Every file changed at once (ransomware-like): the copy is kept until confirmed.
            for (var i = 0; i < 60; i++) File.Delete(Path.Combine(spaceDir, $"f{i}.txt"));
            await ext.RunAsync(false, default);
            Assert.True(ext.NeedsConfirm);
            Assert.True(File.Exists(Path.Combine(copy, "f0.txt")));
            // Passing true confirms the run, so the deletions now reach the copy.
            await ext.RunAsync(true, default);
            Assert.False(File.Exists(Path.Combine(copy, "f0.txt")));

            var plan = ext.PlanDrill(id);
            var target = Path.Combine(root, "drill.txt");
            // Only sub/b.txt is left, so the drill checks one file, it matches, and it is restored
            // to target.
            var r = await ext.RunDrillAsync(plan, new FileStream(target, FileMode.Create), target, "검사자", new IpcJob(null, default), default);
            Assert.Equal((1, 1, target), (r.Checked, r.Matched, r.Restored));
            Assert.Equal("hello", File.ReadAllText(target));

            // A copy that no longer matches its unchanged original fails the drill.
            var b = Path.Combine(copy, "sub", "b.txt");
            // The old write time is put back so that only the content differs from the original.
            var at = File.GetLastWriteTimeUtc(b);
            File.WriteAllText(b, "HELLO");
            File.SetLastWriteTimeUtc(b, at);
            // With no stream and no target, the drill only compares the copy and restores nothing.
            r = await ext.RunDrillAsync(ext.PlanDrill(id), null, null, "검사자", new IpcJob(null, default), default);
            Assert.Equal(0, r.Matched);
            Assert.False(ext.List().Single(d => d.Id == id).DrillOk);
        }
        finally
        {
            // Removes the disk entry and clears the space so that later tests do not see them.
            ext.Remove(id);
            space.Setup(null);
        }
    }

    [Fact]
    public async Task DestroyLogWipesRecordsAndConfirmsOnce()
    {
        var staging = TempDir("shred");
        File.WriteAllText(Path.Combine(staging, "명단.xlsx"), "secret");
        var where = "공용 공간\\" + Path.GetFileName(staging);
        var audit = new AccessLog();
        var log = new DestroyLog(audit);
        // The last argument is the staging folder, which the job deletes in the background.
        log.Start("공용 공간 휴지통", "명단", where, true, 1, 6, "pc-1", "관리자", "관리자가 [완전히 지우기]", staging);
        DestroyEntry e;
        // Polls for up to ten seconds while the entry is still in the "지우는 중" state.
        for (var end = DateTime.UtcNow.AddSeconds(10); (e = log.List(0).First(x => x.OriginalPath == where)).State == "지우는 중"
             && DateTime.UtcNow < end;) await Task.Delay(100);
        Assert.Equal("완료", e.State);
        Assert.False(Directory.Exists(staging));

        log.ConfirmEntry(e, "김확인", "pc-1", "관리자");
        // A confirmation cannot be made twice, and it survives a restart.
        Assert.Throws<InvalidOperationException>(() => log.ConfirmEntry(e, "다른 사람", "pc-1", "관리자"));
        // A new DestroyLog over the same access log reads back the stored confirmation.
        Assert.Equal("김확인", new DestroyLog(audit).List(0).First(x => x.Id == e.Id).ConfirmedBy);
        Assert.Contains(audit.Query(e.At.AddMinutes(-1)), a => a.Action == "destroy-confirm" && a.Target.Contains(where));
        Assert.Contains("&lt;b&gt;", DestroyLog.ReportHtml("<b>회사", "관리자", [e], "전체"));
    }
}
