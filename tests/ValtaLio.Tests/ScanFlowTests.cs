using System.Net.Http.Json;
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using Syvenia.Core;
using ValtaLio.Audit;
using ValtaLio.Net;
using ValtaLio.Scan;
using Xunit;

namespace ValtaLio.Tests;

public sealed class ScanFlowTests
{
    // Each PC's inbox as Program registers it; the endpoint makes it on the first request.
    static void Inbox(IServiceCollection s, Action<ScanInbox> keep) =>
        s.AddSingleton<AccessLog>().AddSingleton<DestroyLog>().AddSingleton(sp =>
        {
            var inbox = ActivatorUtilities.CreateInstance<ScanInbox>(sp);
            keep(inbox);
            return inbox;
        });

    [Fact]
    public async Task OtherPcTakesAssignmentOnlyFromScanHost()
    {
        // Both inboxes share this process's scan folder; only B writes to it here (mine.json and mine/), under a fresh id.
        var (a, b) = PeerEndpointTests.Company();
        ScanInbox? inboxA = null, inboxB = null;
        var (netA, portA) = await PeerEndpointTests.Pc(a, s => Inbox(s, x => inboxA = x));
        var (netB, portB) = await PeerEndpointTests.Pc(b, s => Inbox(s, x => inboxB = x));
        var id = "scan-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
        var wire = new ScanAssignedWire(id, @"C:\스캔\견적서.pdf", 8, new string('a', 64), "1층 복합기", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow);
        Task<HttpResponseMessage> Assign(PeerNetwork from, string to) =>
            from.PeerRequestAsync(to, HttpMethod.Post, "/p2p/scan/assigned", JsonContent.Create(wire, options: Signing.Json), default);

        // A PC that is not the scan host cannot hand out documents. (In one process every PC announces the same
        // AppInfo.PeerPort in its hello, so the PC that answers keeps a wrong port: each PC says hello just before it calls.)
        Assert.True(await netB.AddPeerAsync($"127.0.0.1:{portA}", default));
        using (var res = await Assign(netB, a.File!.DeviceId))
            Assert.Equal("받은 문서함 PC 가 아닙니다.", await PeerNetwork.ErrorText(res, default));
        Assert.False(inboxA!.HasMine(id));

        // The scan host (the admin PC while none is chosen) sends the assignment as ScanInbox.SyncAsync does.
        Assert.True(await netA.AddPeerAsync($"127.0.0.1:{portB}", default));
        using (var res = await Assign(netA, b.File!.DeviceId)) Assert.True(res.IsSuccessStatusCode);
        Assert.True(inboxB!.HasMine(id));
        Assert.Equal("견적서.pdf", inboxB.NameOfItem(id, true));
        // Without a key the copy is not fetched, so it does not open yet.
        Assert.StartsWith("아직 받는 중입니다.", Assert.Throws<InvalidOperationException>(() => inboxB.OpenRead(id, true)).Message);

        // Done is kept for the report to the host, as a restart loads it; then the person deletes it.
        inboxB.MineDone(id);
        Assert.True(JsonFile.Load<List<ScanMine>>(Path.Combine(AppInfo.DataDir, "scan", "mine.json"))!.Single(m => m.Id == id) is { Done: true, DoneSent: false });
        inboxB.MineDelete(id);
        Assert.False(inboxB.HasMine(id));
    }
}
