using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Syvenia.Core;
using ValtaLio.Backup;
using ValtaLio.Net;
using Xunit;

namespace ValtaLio.Tests;

public sealed class PeerBackupTests
{
    static object? Private(object o, string name, params object[] args) =>
        o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(o, args);

    // A damaged legacy secret is kept as it was, so the backup start that upgrades it goes on.
    [Fact]
    public void DamagedLegacySecretIsKeptUnchanged() => Assert.Equal("손상된 값!", Protect.Upgrade("손상된 값!"));

    // A held copy with its last chunk dropped, two chunks swapped or cut inside a length field fails, not a shorter file.
    [Fact]
    public async Task CutOrReorderedBackupFailsToDecrypt()
    {
        var key = new byte[32];
        var data = new byte[(2 << 20) + 10];
        new Random(1).NextBytes(data);
        var sealedBytes = await BackupCrypto.EncryptBytesAsync(data, key, default);
        Assert.Equal(data, await BackupCrypto.DecryptBytesAsync(new MemoryStream(sealedBytes), key, default));
        const int chunk = 4 + 12 + 16 + (1 << 20);
        var head = sealedBytes.Length - 2 * chunk - (4 + 12 + 16 + 10);
        var swapped = sealedBytes[..head].Concat(sealedBytes[(head + chunk)..(head + 2 * chunk)])
            .Concat(sealedBytes[head..(head + chunk)]).Concat(sealedBytes[(head + 2 * chunk)..]).ToArray();
        foreach (var bad in new[] { sealedBytes[..(head + 2 * chunk)], sealedBytes[..(head + 2 * chunk + 2)], swapped })
            await Assert.ThrowsAnyAsync<System.Security.Cryptography.CryptographicException>(
                () => BackupCrypto.DecryptBytesAsync(new MemoryStream(bad), key, default));
    }

    [Fact]
    public async Task FolderBackedUpToOtherPcAndRestored()
    {
        // The holder is a service process with its own data folder: its held/ must not be this process's shared one.
        var a = CompanyTests.Admin();
        var (netA, portA) = await PeerEndpointTests.Pc(a);
        using var service = StartTests.Start(Directory.CreateTempSubdirectory("holder-").FullName, out var pipe, out var portB);
        try
        {
            var join = await StartTests.Call(pipe, "join-company", new JoinCompanyArgs($"127.0.0.1:{portA}", a.CreateInvite([]).Code, "이직원"));
            Assert.True(join.Ok, join.Error);
            var b = a.PendingRequests().Single().DeviceId;
            a.Approve(b);
            for (var end = DateTime.UtcNow.AddSeconds(30); (await StartTests.Call(pipe, "company")).As<CompanyView>()!.State != CompanyState.Joined;)
            {
                Assert.True(DateTime.UtcNow < end);
                await Task.Delay(200);
            }
            Assert.True(await netA.AddPeerAsync($"127.0.0.1:{portB}", default));

            var folder = Directory.CreateTempSubdirectory("docs-").FullName;
            File.WriteAllText(Path.Combine(folder, "견적서.txt"), "견적 100만원");
            File.WriteAllText(Path.Combine(folder, "명단.txt"), "김, 이, 박");
            var backup = new PeerBackup(a, netA, NullLogger<PeerBackup>.Instance);
            backup.AddFolder(folder);
            // No key: the run stops at the licence check and sends nothing.
            await backup.RunAsync(false, default);
            Assert.Equal(a.BusinessFeature(), backup.Status);
            Assert.Empty(await backup.RestorableAsync(default));

            // Behind that check, what RunAsync sends its holder, made with this PC's own key and snapshot.
            var key = (byte[])Private(backup, "Key")!;
            var snap = (List<(BackupEntry Entry, string Path)>)Private(backup, "Snapshot", key)!;
            async Task Send(HttpMethod method, string path, HttpContent body)
            {
                using var res = await netA.PeerRequestAsync(b, method, path, body, default);
                Assert.True(res.IsSuccessStatusCode, await PeerNetwork.ErrorText(res, default));
            }
            foreach (var (e, path) in snap)
            {
                var blob = new MemoryStream();
                await using (var src = File.OpenRead(path)) await BackupCrypto.EncryptAsync(src, blob, key, default);
                await Send(HttpMethod.Put, $"/p2p/backup/blob?id={e.Id}", new ByteArrayContent(blob.ToArray()));
            }
            var manifest = JsonSerializer.SerializeToUtf8Bytes(snap.Select(s => s.Entry).ToList(), Signing.Json);
            await Send(HttpMethod.Put, "/p2p/backup/manifest", new ByteArrayContent(await BackupCrypto.EncryptBytesAsync(manifest, key, default)));

            // The drill restores from the holder and checks every file against its original.
            var plan = await backup.PlanDrillAsync(default);
            Assert.Equal(b, plan.HolderId);
            var target = Path.Combine(Directory.CreateTempSubdirectory("restore-").FullName, "restored.txt");
            var r = await backup.RunDrillAsync(plan, new FileStream(target, FileMode.Create), target, new IpcJob(null, default), default);
            Assert.Equal((2, 2, target), (r.Checked, r.Matched, r.Restored));
            Assert.Equal(File.ReadAllText(Path.Combine(Path.GetDirectoryName(folder)!, plan.Restore!.Rel)), File.ReadAllText(target));

            // A file gone from the folder is dropped by the holder on the next keep list.
            File.Delete(Path.Combine(folder, "명단.txt"));
            var kept = ((List<(BackupEntry Entry, string Path)>)Private(backup, "Snapshot", key)!).Select(s => s.Entry.Id).ToList();
            await Send(HttpMethod.Post, "/p2p/backup/keep", JsonContent.Create(new BackupIdsWire(kept), options: Signing.Json));
            using var ids = await netA.PeerRequestAsync(b, HttpMethod.Get, "/p2p/backup/ids", null, default);
            Assert.Equal(kept, (await ids.Content.ReadFromJsonAsync<BackupIdsWire>(Signing.Json))!.Ids);
        }
        finally { service.Kill(true); }
    }
}
