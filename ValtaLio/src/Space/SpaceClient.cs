/*
 * Fronts the team's shared storage so callers need not know where the files live. Most public
 * operations first check the plan through NotAllowed. On the host PC they then call SharedSpace on
 * local disk. On any other PC they send an HTTP request through PeerNetwork.HostRequestAsync and
 * turn a failed response into InvalidOperationException with the host's error text. The host is
 * the first non-revoked admin device in the company policy, and host-side deletes, renames, trash
 * restores and purges are written to AccessLog, with purged items handed to DestroyLog. A timer
 * runs PurgeExpired ten seconds after construction and then hourly until Dispose.
 */
using System.Net;
using System.Net.Http.Json;
using Syvenia.Core;
using ValtaLio.Audit;
using ValtaLio.Net;

namespace ValtaLio.Space;

/// <summary>
/// 공용 공간 — 공유 폴더처럼 쓰는 파일/폴더 저장공간. 관리자 PC 하나에 둔다.
///
/// 두 가지 모습으로 갈라진다.
/// - 관리자 PC(<see cref="IsHost"/>) — 디스크에 직접 둔다. 잠금·휴지통·이력을 직접 유지한다.
/// - 일반 PC — 요청을 관리자 PC 의 HTTP 엔드포인트로 보낸다.
/// </summary>
public sealed class SpaceClient : IDisposable
{
    readonly CompanyStore company;
    readonly PeerNetwork peers;
    readonly SharedSpace space;
    readonly AccessLog audit;
    readonly DestroyLog destroy;
    /// <summary>
    /// Kept only so Dispose can stop the hourly purge; its callback runs on a thread-pool thread,
    /// so PurgeExpired can run at the same time as request calls.
    /// </summary>
    readonly Timer _purge;

    public SpaceClient(CompanyStore company, PeerNetwork peers, SharedSpace space, AccessLog audit, DestroyLog destroy)
    {
        this.company = company;
        this.peers = peers;
        this.space = space;
        this.audit = audit;
        this.destroy = destroy;
        // 보관 기간 지난 휴지통 항목을 매시간 한 번씩 치운다. 시작 10초 뒤 처음 돈다.
        _purge = new Timer(_ => PurgeExpired(), null, TimeSpan.FromSeconds(10), TimeSpan.FromHours(1));
    }

    /// <summary>공용 공간을 호스팅하는 PC — 권한 있는 관리자 중 하나.</summary>
    public PolicyDevice? Host => company.Policy?.Devices.FirstOrDefault(d => d.IsAdmin && !d.Revoked);
    /// <summary>이 PC 가 호스트(관리자 PC) 본인인지 — 파일을 디스크에서 직접 다루는 쪽.</summary>
    public bool IsHost => Host?.DeviceId == company.File?.DeviceId;

    /// <summary>
    /// First throws when this PC's device id is not in the policy, so Me is read only inside host
    /// branches, where the host device is this PC.
    /// </summary>
    PolicyDevice Me => company.Policy!.Devices.First(d => d.DeviceId == company.File!.DeviceId);

    /// <summary>요금제상 지금 이 PC 에서 공용 공간을 쓸 수 있는지 — 안 되면 사유를, 되면 null.</summary>
    public string? NotAllowed()
    {
        var paid = company.PaidFeature();
        // Only the generic plan message is reworded for the shared space; any other reason from
        // PaidFeature is returned unchanged.
        return paid == null ? null : paid.Replace("Team 요금제부터 쓸 수 있는 기능입니다", "공용 공간은 Team 요금제부터 쓸 수 있습니다");
    }

    /// <summary>
    /// Null becomes an empty value, and reserved characters are escaped so a path stays one query
    /// value, e.g. "a b/c&amp;d" becomes "a%20b%2Fc%26d".
    /// </summary>
    static string Q(string? path) => Uri.EscapeDataString(path ?? "");

    // --- 둘러보기 ---

    /// <summary>path 안의 항목들. 호스트에 연결돼 있을 때만 열린다.</summary>
    public async Task<SpaceView> ViewAsync(string path, CancellationToken ct)
    {
        var host = Host;
        // A plan refusal is returned as a view with an empty entry list and the reason, not
        // thrown, and only the host exposes its root folder.
        if (NotAllowed() is { } no)
            return new SpaceView(false, IsHost, false, host?.UserName, IsHost ? space.Root : null, path, new(), null, no);
        if (IsHost)
        {
            if (space.Root == null)
                return new SpaceView(false, true, true, Me.UserName, null, path, new(), null, null);
            return new SpaceView(true, true, true, Me.UserName, space.Root, path, space.List(path), space.Paused, null);
        }
        try
        {
            var r = await peers.HostRequestAsync(HttpMethod.Get, $"/p2p/space/list?path={Q(path)}", null, ct);
            // A 404 from the host becomes a view carrying the host's error text; any other
            // non-success status throws and is not caught below.
            if (r.StatusCode == HttpStatusCode.NotFound)
                return new SpaceView(false, false, true, host?.UserName, null, path, new(), null, await PeerNetwork.ErrorText(r, ct));
            if (!r.IsSuccessStatusCode)
                throw new InvalidOperationException(await PeerNetwork.ErrorText(r, ct));
            var v = await r.Content.ReadFromJsonAsync<SpaceListWire>(Syvenia.Core.Signing.Json, ct);
            return new SpaceView(true, false, true, host?.UserName, null, path, v?.Entries ?? new(), v?.Paused, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // Connection failures, timeouts and broken streams become an offline view instead of
            // an exception; TaskCanceledException is also what the caller's own cancellation
            // raises, so a cancelled call lands here too.
            return new SpaceView(true, false, false, host?.UserName, null, path, new(), null, "관리자 PC 가 꺼져 있어 공용 공간을 열 수 없습니다. 이미 받은 파일만 열 수 있습니다.");
        }
    }

    // --- 파일 내용 ---

    /// <summary>파일을 읽는다. 호스트면 디스크에서, 아니면 네트워크로.</summary>
    public async Task<(Stream Body, long Length, long Version)> OpenAsync(string path, CancellationToken ct)
    {
        if (NotAllowed() is { } no) throw new InvalidOperationException(no);
        if (IsHost)
        {
            var (fs, v) = space.OpenRead(path);
            // In both branches the caller owns the returned stream and must dispose it.
            return (fs, fs.Length, v);
        }
        var r = await peers.HostRequestAsync(HttpMethod.Get, $"/p2p/space/file?path={Q(path)}", null, ct, true);
        if (!r.IsSuccessStatusCode) throw new InvalidOperationException(await PeerNetwork.ErrorText(r, ct));
        // A missing or unparsable version header yields version 0.
        var version = r.Headers.TryGetValues("x-syvenia-version", out var vs) && long.TryParse(vs.FirstOrDefault(), out var n) ? n : 0;
        // HttpClient 가 본문을 메모리에 다 모으지 않도록, 스트림째 넘긴다.
        return (await r.Content.ReadAsStreamAsync(ct), r.Content.Headers.ContentLength ?? -1, version);
    }

    /// <summary>써 넣은 내용을 저장소에 반영한다. 호스트면 직접, 아니면 호스트에 올린다.</summary>
    public async Task<SpaceUploadResult> PutAsync(string path, Stream body, long baseVersion, CancellationToken ct)
    {
        if (NotAllowed() is { } no) throw new InvalidOperationException(no);
        if (IsHost)
            return await space.PutAsync(path, body, baseVersion, Me.UserName, ct, Me.DeviceId);
        // The body is copied in 256 KiB chunks rather than buffered whole. baseVersion is the
        // version the caller read and is forwarded unchanged as "base", so the host can judge the
        // write against it.
        var content = new StreamContent(body, 256 * 1024);
        var r = await peers.HostRequestAsync(HttpMethod.Put, $"/p2p/space/file?path={Q(path)}&base={baseVersion}", content, ct);
        if (!r.IsSuccessStatusCode) throw new InvalidOperationException(await PeerNetwork.ErrorText(r, ct));
        // The null-forgiving operator assumes the host always sends a result object; a JSON null
        // body would come back as null.
        return (await r.Content.ReadFromJsonAsync<SpaceUploadResult>(Syvenia.Core.Signing.Json, ct))!;
    }

    /// <summary>잠근다(<paramref name="unlock"/> 가 true 면 잠금을 푼다). 잠겨 있으면 누가 잠갔는지 돌려준다.</summary>
    public async Task<string?> LockAsync(string path, bool unlock, CancellationToken ct)
    {
        if (NotAllowed() is { } no) throw new InvalidOperationException(no);
        if (IsHost)
        {
            // Unlocking reports no lock holder.
            if (unlock) { space.Unlock(path, Me.DeviceId); return null; }
            return space.TryLock(path, Me.UserName, Me.DeviceId);
        }
        var r = await peers.HostRequestAsync(HttpMethod.Post, unlock ? "/p2p/space/unlock" : "/p2p/space/lock", JsonContent.Create(new SpacePathWire(path), null, Syvenia.Core.Signing.Json), ct);
        if (!r.IsSuccessStatusCode) throw new InvalidOperationException(await PeerNetwork.ErrorText(r, ct));
        // An empty or null response body yields null.
        return (await r.Content.ReadFromJsonAsync<SpaceLockWire>(Syvenia.Core.Signing.Json, ct))?.LockedBy;
    }

    /// <summary>만들기·삭제·복원·이름 바꾸기 — 호스트면 직접, 아니면 호스트에 보낸다.</summary>
    public async Task SimpleAsync(string op, object body, CancellationToken ct)
    {
        if (NotAllowed() is { } no) throw new InvalidOperationException(no);
        if (IsHost)
        {
            // The body must be the record type that matches op, or the cast throws
            // InvalidCastException. An unknown op does nothing here, while on other PCs it is
            // still posted to "/p2p/space/" + op. Of these four, only delete and rename are
            // audited.
            switch (op)
            {
                case "mkdir": space.Mkdir(((SpacePathWire)body).Path); break;
                case "delete":
                    var p = ((SpacePathWire)body).Path;
                    space.Delete(p, Me.UserName);
                    audit.Add(Me.DeviceId, Me.UserName, "space-delete", p);
                    break;
                case "restore":
                    var rb = (SpaceRestoreArgs)body;
                    space.Restore(rb.Path, rb.VersionId, Me.UserName);
                    break;
                case "rename":
                    var rn = (SpaceRenameArgs)body;
                    space.Rename(rn.From, rn.To);
                    audit.Add(Me.DeviceId, Me.UserName, "space-rename", $"{rn.From} → {rn.To}");
                    break;
            }
            return;
        }
        // Passing body.GetType() serializes the concrete record's properties instead of treating
        // the body as a plain object.
        var r = await peers.HostRequestAsync(HttpMethod.Post, "/p2p/space/" + op, JsonContent.Create(body, body.GetType(), null, Syvenia.Core.Signing.Json), ct);
        if (!r.IsSuccessStatusCode) throw new InvalidOperationException(await PeerNetwork.ErrorText(r, ct));
    }

    /// <summary>전체 트리. <paramref name="stamp"/> 가 같으면 트리를 돌려주지 않는다.</summary>
    public async Task<SpaceTreeView> TreeAsync(long stamp, CancellationToken ct)
    {
        if (NotAllowed() is { } no)
            return new SpaceTreeView(false, false, no, 0, null, null);
        if (IsHost)
        {
            if (space.Root == null)
                return new SpaceTreeView(true, true, "관리자 PC 에서 아직 공용 공간을 만들지 않았습니다.", 0, new(), null);
            var s = space.Stamp;
            // A matching stamp means the caller's tree is current, so only the stamp is sent. A
            // caller passing 0 gets the full tree unless the current stamp is also 0.
            return new SpaceTreeView(true, true, null, s, s == stamp ? null : space.Tree(), space.Paused);
        }
        try
        {
            var r = await peers.HostRequestAsync(HttpMethod.Get, $"/p2p/space/tree?stamp={stamp}", null, ct);
            if (r.StatusCode == HttpStatusCode.NotFound)
                return new SpaceTreeView(true, true, await PeerNetwork.ErrorText(r, ct), 0, new(), null);
            if (!r.IsSuccessStatusCode) throw new InvalidOperationException(await PeerNetwork.ErrorText(r, ct));
            // A JSON null body is reported as a view with no tree and no error text.
            return await r.Content.ReadFromJsonAsync<SpaceTreeView>(Syvenia.Core.Signing.Json, ct) ?? new SpaceTreeView(true, false, null, 0, null, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return new SpaceTreeView(true, false, "관리자 PC 가 꺼져 있습니다. 이미 받은 파일만 열 수 있습니다.", 0, null, null);
        }
    }

    public async Task<List<SpaceVersion>> VersionsAsync(string path, CancellationToken ct)
    {
        if (NotAllowed() is { } no) throw new InvalidOperationException(no);
        if (IsHost) return space.Versions(path);
        var r = await peers.HostRequestAsync(HttpMethod.Get, $"/p2p/space/versions?path={Q(path)}", null, ct);
        if (!r.IsSuccessStatusCode) throw new InvalidOperationException(await PeerNetwork.ErrorText(r, ct));
        return await r.Content.ReadFromJsonAsync<List<SpaceVersion>>(Syvenia.Core.Signing.Json, ct) ?? new();
    }

    // --- 검색 ---

    public List<SearchHit> Search(string query, int limit)
    {
        // Search runs only on the host in Team state; other PCs get an empty list without asking
        // the host.
        if (company.State != CompanyState.Team || !IsHost || space.Root == null || NotAllowed() != null) return new();
        // The leading SearchHit fields are left empty, and the modified time is stamped with a
        // zero offset.
        return space.SearchFiles(query, limit).Select(f => new SearchHit("", "", "", 0, "공용 공간", f.Path, Path.GetFileName(f.Path), f.Size, new DateTimeOffset(f.Modified, TimeSpan.Zero), f.Path)).ToList();
    }

    // --- 휴지통 ---

    /// <summary>보관 기간 — 유료 기능을 쓸 수 없으면 7일, 쓸 수 있으면 30일.</summary>
    public int TrashDays => company.PaidFeature() == null ? 30 : 7;
    /// <summary>시험 전용 날짜 조작 — 환경 변수가 없으면 0.</summary>
    static int ShiftDays => int.TryParse(Environment.GetEnvironmentVariable("SYVENIA_TRASH_SHIFT_DAYS"), out var n) ? n : 0;

    /// <summary>휴지통에서 보관 기간을 넘긴 항목을 완전히 지운다.</summary>
    public void PurgeExpired()
    {
        try
        {
            // Runs without the NotAllowed check, but gated on Team state. IO, access and
            // invalid-operation errors are swallowed so a failed run does not stop the timer, and
            // the next hourly tick retries.
            if (company.State != CompanyState.Team || !IsHost || space.Root == null) return;
            var days = TrashDays;
            // Cutoff is now plus (shift minus retention). With 30 days and no shift it is 30 days
            // ago. With SYVENIA_TRASH_SHIFT_DAYS=31 it becomes tomorrow, so everything already in
            // the trash counts as expired.
            var cutoff = DateTimeOffset.UtcNow.AddDays(ShiftDays - days);
            foreach (var p in space.TrashEmpty(cutoff))
            {
                // Each automatic purge gets an audit entry with an empty device id, then a destroy
                // record.
                audit.Add("", "Syvenia 자동", "space-purge", $"{p.Item.OriginalPath} (보관 {days}일 지남)", p.Item.Size);
                Destroy(p, "", "Syvenia 자동", $"보관 기간 만료 (휴지통 {days}일 지남)");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { }
    }

    public async Task<SpaceTrashView> TrashAsync(CancellationToken ct)
    {
        if (NotAllowed() is { } no) return new SpaceTrashView(new(), TrashDays, false, no);
        if (IsHost)
        {
            if (space.Root == null) return new SpaceTrashView(new(), TrashDays, false, "공용 공간이 아직 없습니다.");
            // Expired items are purged before listing, so the host never shows entries past
            // retention.
            PurgeExpired();
            return new SpaceTrashView(space.TrashList(), TrashDays, true, null);
        }
        var r = await peers.HostRequestAsync(HttpMethod.Get, "/p2p/space/trash", null, ct);
        if (!r.IsSuccessStatusCode) throw new InvalidOperationException(await PeerNetwork.ErrorText(r, ct));
        // CanPurge is forced false because Purge throws on any PC but the host.
        return (await r.Content.ReadFromJsonAsync<SpaceTrashView>(Syvenia.Core.Signing.Json, ct) ?? new SpaceTrashView(new(), TrashDays, false, null)) with { CanPurge = false };
    }

    public async Task<SpaceTrashRestoreResult> TrashRestoreAsync(string id, CancellationToken ct)
    {
        if (NotAllowed() is { } no) throw new InvalidOperationException(no);
        if (IsHost)
        {
            // The audit entry is written only after the restore returns, so a failed restore
            // leaves no record.
            var r = space.TrashRestore(id, Me.UserName);
            audit.Add(Me.DeviceId, Me.UserName, "space-trash-restore", r.RestoredPath);
            return r;
        }
        var resp = await peers.HostRequestAsync(HttpMethod.Post, "/p2p/space/trash-restore", JsonContent.Create(new SpacePathWire(id), null, Syvenia.Core.Signing.Json), ct);
        if (!resp.IsSuccessStatusCode) throw new InvalidOperationException(await PeerNetwork.ErrorText(resp, ct));
        return (await resp.Content.ReadFromJsonAsync<SpaceTrashRestoreResult>(Syvenia.Core.Signing.Json, ct))!;
    }

    /// <summary>완전히 지운다 — 관리자 PC 에서만. 파기 기록도 남긴다.</summary>
    public void Purge(string? id)
    {
        if (!IsHost) throw new InvalidOperationException("완전히 지우기는 관리자 PC 에서만 할 수 있습니다.");
        if (id == null)
        {
            // Emptying the whole trash writes one summary audit entry with the item count and
            // total size, but still one destroy record per item. Nothing is audited when the trash
            // was already empty.
            var all = space.TrashEmpty(null);
            if (all.Count > 0)
                audit.Add(Me.DeviceId, Me.UserName, "space-purge", $"휴지통 비우기 ({all.Count}개)", all.Sum(x => x.Item.Size));
            foreach (var p in all)
                Destroy(p, Me.DeviceId, Me.UserName, "관리자가 [휴지통 비우기]");
        }
        else
        {
            // A single id is purged with its own audit entry and destroy record.
            var p = space.TrashPurge(id);
            audit.Add(Me.DeviceId, Me.UserName, "space-purge", p.Item.OriginalPath, p.Item.Size);
            Destroy(p, Me.DeviceId, Me.UserName, "관리자가 [완전히 지우기]");
        }
    }

    void Destroy(SharedSpace.Purged p, string deviceId, string by, string reason)
    {
        var it = p.Item;
        // The displayed path is prefixed with the space name and a backslash, and the note about
        // earlier versions is added only when at least one version was purged with the item.
        destroy.Start("공용 공간 휴지통", it.Name, "공용 공간\\" + it.OriginalPath, it.IsFolder, it.FileCount, it.Size, deviceId, by, reason, p.Staging,
            p.Versions > 0 ? $"이전 버전 {p.Versions}개 포함" : null);
    }

    /// <summary>
    /// Stops future ticks; a purge already running may still finish.
    /// </summary>
    public void Dispose() => _purge.Dispose();
}
