using Syvenia.Core;
using ValtaLio.Net;
using Xunit;
using static ValtaLio.Tests.StartTests;

namespace ValtaLio.Tests;

public sealed class ShareTests
{
    static string TempDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "share-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(d);
        return d;
    }

    static async Task<T> Until<T>(Func<Task<T>> get, Func<T, bool> ok, int seconds = 30)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); ; await Task.Delay(200))
        {
            var v = await get();
            if (ok(v) || DateTime.UtcNow > end) return v;
        }
    }

    [Fact]
    public async Task IndexFindsNewFileAndHonoursVisibility()
    {
        var dir = TempDir();
        var root = Directory.CreateDirectory(Path.Combine(dir, "문서")).FullName;
        var company = new CompanyStore(dir);
        company.CreateCompany("회사", "가");
        var me = company.File!.DeviceId;
        using var index = new ShareIndex(company, dir);
        var entry = index.Add(root, ShareVisibility.Company, "owner-1");
        await Until(() => Task.FromResult(index.List()[0].Scanning), s => !s);
        // Written after the first scan, so only the watcher can bring it in.
        File.WriteAllText(Path.Combine(root, "견적서-alpha.txt"), "hello");
        var hits = await Until(() => Task.FromResult(index.Search("ALPHA 견적", 10, "pc-b")), h => h.Count == 1);
        Assert.Equal("견적서-alpha.txt", Assert.Single(hits).FileName);
        Assert.Empty(index.Search("nowhere", 10, "pc-b"));

        index.SetVisibility(entry.Id, ShareVisibility.Private, null, null);
        Assert.Empty(index.Search("alpha", 10, "pc-b"));
        Assert.Null(index.OpenFile(hits[0].FileId, "pc-b"));
        Assert.Single(index.Search("alpha", 10));
        index.SetVisibility(entry.Id, ShareVisibility.Selected, [me], null);
        Assert.Single(index.Search("alpha", 10, me));
        Assert.Empty(index.Search("alpha", 10, "pc-c"));
        using (var open = index.OpenFile(hits[0].FileId, me)!.Value.Stream)
            Assert.Equal("hello", new StreamReader(open).ReadToEnd());

        // The list outlives the service, and a restart scans the folder again.
        using var again = new ShareIndex(company, dir);
        Assert.Equal("owner-1", again.Get(entry.Id)?.OwnerSid);
        Assert.Single(await Until(() => Task.FromResult(again.Search("alpha", 10)), h => h.Count == 1));
        again.Remove(entry.Id);
        Assert.Empty(again.List());
        Assert.Empty(again.Search("alpha", 10));
    }

    [Fact]
    public void GateRefusesDriveRootAndServiceData()
    {
        Assert.NotNull(ShareIndex.BlockReason(Path.GetPathRoot(Path.GetTempPath())!, null));
        Assert.NotNull(ShareIndex.BlockReason(AppInfo.DataDir, null));
        Assert.Null(ShareIndex.BlockReason(TempDir(), null));
    }

    // ── two copies of the service as two PCs of one company ──

    [Fact]
    public async Task SearchOverPeerRouteFindsAndDownloadsBsFile()
    {
        using var pa = Start(TempDir(), out var a, out var portA);
        using var pb = Start(TempDir(), out var b, out _);
        try
        {
            await Until(async () => { try { return (await Call(a, "company")).Ok && (await Call(b, "company")).Ok; } catch (Exception) { return false; } }, ok => ok);
            Assert.True((await Call(a, "create-company", new CreateCompanyArgs("회사", "가"))).Ok);
            var invite = (await Call(a, "create-invite")).As<InviteView>()!;
            Assert.True((await Call(b, "join-company", new JoinCompanyArgs($"127.0.0.1:{portA}", invite.Code, "나"))).Ok);
            var pending = await Until(async () => (await Call(a, "company")).As<CompanyView>()!.PendingRequests, r => r.Count > 0);
            Assert.True((await Call(a, "approve", pending[0].RequestId)).Ok);
            await Until(async () => (await Call(b, "company")).As<CompanyView>()!.State, s => s == CompanyState.InCompany);

            var folder = TempDir();
            var bytes = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(Path.Combine(folder, "report-alpha.bin"), bytes);
            var shares = (await Call(b, "add-share", new AddShareArgs(folder, ShareVisibility.Company))).As<List<ShareView>>()!;

            var found = await Until(async () => (await Call(a, "search", "alpha")).As<SearchView>()!, v => v.Hits.Count > 0);
            var hit = Assert.Single(found.Hits);
            var target = Path.Combine(TempDir(), "got.bin");
            Assert.True((await Call(a, "download", new DownloadArgs(hit.DeviceId, hit.FileId, hit.FileName, target, false))).Ok);
            var done = await Until(async () => (await Call(a, "transfers")).As<List<TransferView>>()!, t => t.Count == 1 && t[0].State != TransferState.Running);
            Assert.Equal(TransferState.Done, done[0].State);
            Assert.Equal(bytes, File.ReadAllBytes(target));

            Assert.Empty((await Call(a, "search", "zzqx")).As<SearchView>()!.Hits);
            Assert.True((await Call(b, "set-share-visibility", new SetShareVisibilityArgs(shares[0].Id, ShareVisibility.Private))).Ok);
            Assert.Empty((await Call(a, "search", "alpha")).As<SearchView>()!.Hits);
        }
        finally
        {
            pa.Kill(true);
            pb.Kill(true);
        }
    }
}
