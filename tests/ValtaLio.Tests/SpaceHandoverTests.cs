using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Syvenia.Core;
using ValtaLio.Audit;
using ValtaLio.Handover;
using ValtaLio.Net;
using ValtaLio.Space;
using Xunit;

namespace ValtaLio.Tests;

// Behind the licence check: the admin PC A hosts the space, B is a PC of the company; both answer on their own endpoints.
public sealed class SpaceHandoverTests
{
    static string TempDir(string name) => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), name + "-" + Guid.NewGuid().ToString("N")[..8])).FullName;

    // B says hello to A; A keeps B's real port (in one process both PCs would announce AppInfo.PeerPort).
    internal static async Task Link(PeerNetwork netA, int portA, PeerNetwork netB, string bId, int portB)
    {
        Assert.True(await netB.AddPeerAsync($"127.0.0.1:{portA}", default));
        netA.Remember(bId, $"127.0.0.1:{portB}");
    }

    // A with its space, its access log and a SpaceClient over its own network, as Program joins them.
    static async Task<(PeerNetwork Net, int Port, SharedSpace Space, SpaceClient Client)> Host(CompanyStore a, AccessLog audit)
    {
        var space = new SharedSpace(NullLogger<SharedSpace>.Instance);
        space.Setup(TempDir("space"));
        SpaceClient? client = null;
        var (net, port) = await PeerEndpointTests.Pc(a, s => s.AddSingleton(space).AddSingleton(audit).AddSingleton(_ => client!));
        client = new SpaceClient(a, net, space, audit, new DestroyLog(audit));
        return (net, port, space, client);
    }

    [Fact]
    public async Task PcWorksInHostsSpaceOverPeerRoutes()
    {
        var (a, b) = PeerEndpointTests.Company();
        var audit = new AccessLog();
        var (netA, portA, space, client) = await Host(a, audit);
        var (netB, portB) = await PeerEndpointTests.Pc(b);
        await Link(netA, portA, netB, b.File!.DeviceId, portB);
        var name = $"보고서-{Guid.NewGuid():N}.txt";
        var since = DateTimeOffset.UtcNow.AddMinutes(-1);
        // B's SpaceClient refuses below the plan; past that gate it sends these requests to the host.
        async Task<SpaceUploadResult> Put(string text, long baseVersion) => (await (await netB.HostRequestAsync(HttpMethod.Put,
            $"/p2p/space/file?path={Uri.EscapeDataString(name)}&base={baseVersion}", new StringContent(text), default))
            .Content.ReadFromJsonAsync<SpaceUploadResult>(Signing.Json))!;
        async Task<T> Post<T>(string route, object body) => (await (await netB.HostRequestAsync(HttpMethod.Post, route,
            JsonContent.Create(body, body.GetType(), null, Signing.Json), default)).Content.ReadFromJsonAsync<T>(Signing.Json))!;
        try
        {
            var v1 = await Put("v1", 0);
            Assert.False(v1.Conflict);

            // While A holds the lock, B's save goes to B's own copy and B cannot lock.
            Assert.Null(space.TryLock(name, "김관리", a.File!.DeviceId));
            Assert.True((await Put("b", v1.Version)).Conflict);
            Assert.Equal("김관리", (await Post<SpaceLockWire>("/p2p/space/lock", new SpacePathWire(name))).LockedBy);
            space.Unlock(name, a.File.DeviceId);

            // Replacing keeps the old content as a version; a save from a stale version forks.
            var v2 = await Put("v2", v1.Version);
            Assert.False(v2.Conflict);
            Assert.True((await Put("old", v1.Version)).Conflict);
            Assert.Equal("이직원", Assert.Single(space.Versions(name)).By);
            using (var got = await netB.HostRequestAsync(HttpMethod.Get, $"/p2p/space/file?path={Uri.EscapeDataString(name)}", null, default))
                Assert.Equal("v2", await got.Content.ReadAsStringAsync());

            // Deleting moves it to the trash, from which B restores it.
            await netB.HostRequestAsync(HttpMethod.Post, "/p2p/space/delete", JsonContent.Create(new SpacePathWire(name), null, Signing.Json), default);
            Assert.False(File.Exists(Path.Combine(space.Root!, name)));
            var trash = await (await netB.HostRequestAsync(HttpMethod.Get, "/p2p/space/trash", null, default)).Content.ReadFromJsonAsync<SpaceTrashView>(Signing.Json);
            var item = trash!.Items.Single(x => x.Name == name);
            Assert.Equal(name, (await Post<SpaceTrashRestoreResult>("/p2p/space/trash-restore", new SpacePathWire(item.Id))).RestoredPath);
            Assert.Equal("v2", File.ReadAllText(Path.Combine(space.Root!, name)));

            // An upload cut off before its end leaves no part file in the space.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => space.PutAsync("끊김.txt", new MemoryStream(new byte[64]), 0, "이직원", new CancellationToken(true)));
            Assert.Empty(Directory.GetFiles(space.Root!, "*.part", SearchOption.AllDirectories));

            var rows = audit.Query(since).Where(e => e.Target.Contains(name) && e.DeviceId == b.File.DeviceId).Select(e => e.Action).ToList();
            Assert.Equal(["space-delete", "space-download", "space-trash-restore", "space-upload"], rows.Distinct().Order(StringComparer.Ordinal));
        }
        finally { client.Dispose(); space.Setup(null); }
    }

    [Fact]
    public async Task HandoverIntoSpaceDoesNotPauseIt()
    {
        var (a, b) = PeerEndpointTests.Company();
        var audit = new AccessLog();
        var (netA, portA, space, client) = await Host(a, audit);
        // B's shared folder holds more files than the space lets change in a minute.
        var share = TempDir("leaver");
        for (var i = 0; i < 320; i++) File.WriteAllText(Path.Combine(share, $"문서{i}.txt"), $"내용 {i}");
        using var index = new ShareIndex(b, TempDir("shares"));
        index.Add(share, ShareVisibility.Company, null);
        for (var end = DateTime.UtcNow.AddSeconds(20); index.List()[0].Scanning && DateTime.UtcNow < end;) await Task.Delay(100);
        var (netB, portB) = await PeerEndpointTests.Pc(b, s => s.AddSingleton(index).AddSingleton(audit));
        await Link(netA, portA, netB, b.File!.DeviceId, portB);
        var worker = new HandoverWorker(a, netA, space, client, audit, NullLogger<HandoverWorker>.Instance);
        try
        {
            worker.Start(b.File.DeviceId, false);
            HandoverView v;
            for (var end = DateTime.UtcNow.AddSeconds(60); (v = worker.View()).Running && DateTime.UtcNow < end;) await Task.Delay(200);
            Assert.Equal((false, 320, 0), (v.Running, v.Copied, v.FailedCount));
            Assert.StartsWith("공용 공간\\인수인계\\이직원_", v.Folder);
            var folder = Path.Combine(space.Root!, "인수인계", v.Folder![("공용 공간\\인수인계\\".Length)..]);
            Assert.Equal("내용 7", File.ReadAllText(Path.Combine(folder, Path.GetFileName(share), "문서7.txt")));
            await Task.Delay(1000);   // the watcher's last events
            Assert.Null(space.Paused);
        }
        finally { client.Dispose(); space.Setup(null); }
    }
}
