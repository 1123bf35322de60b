/*
 * The serving side of PeerNetwork: HTTPS on AppInfo.PeerPort with this PC's company certificate,
 * answering the /p2p/... calls of the other company PCs and the /join/... calls of a PC that is
 * joining. The client certificate is asked for but checked here, not in the handshake: a /p2p/
 * caller must authenticate as a current device of the company through CompanyStore.Authenticate,
 * or gets 403, while /join/ routes answer without one. Each route hands the request to the part
 * that owns it, with the same wire records the calling side uses, and a refusal comes back as
 * {"error": "..."} for PeerNetwork.ErrorText. Before the company exists there is no certificate:
 * the port listens from the service's start, but each TLS handshake takes the certificate the
 * company store holds at that moment, so no connection is accepted until the PC is in a company
 * and a changed certificate is served from the next connection on.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Syvenia.Core;
using ValtaLio.Audit;
using ValtaLio.Backup;
using ValtaLio.Handover;
using ValtaLio.Messages;
using ValtaLio.Net;
using ValtaLio.Printing;
using ValtaLio.Scan;
using ValtaLio.Space;
using ValtaLio.Work;

namespace ValtaLio.Api;

/// <summary>다른 PC 가 부르는 HTTPS 창구. 회사에 들어온 뒤에만 연결을 받는다.</summary>
public sealed class PeerEndpoint(IServiceProvider services, CompanyStore company, ILogger<PeerEndpoint> log) : BackgroundService
{
    /// <summary>듣는 포트 (기본: AppInfo.PeerPort).</summary>
    public int Port { get; init; } = AppInfo.PeerPort;

    /// <summary>
    /// Used by the list and tree routes when the host has no shared-space root yet; the trash route
    /// sends its own wording for the same case.
    /// </summary>
    private const string NoSpace = "관리자 PC 에서 아직 공용 공간을 만들지 않았습니다.";

    /// <summary>
    /// Runs for the whole life of the hosted service: Build registers every route, StartAsync opens
    /// the port, and the infinite delay keeps the method alive until ct is cancelled.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var app = Build();
        try
        {
            // A port that cannot be bound fails here with an IOException, which is only logged as
            // a warning, so the rest of the service keeps running without peer connections.
            await app.StartAsync(ct);
            await Task.Delay(Timeout.Infinite, ct);
        }
        catch (OperationCanceledException) { }
        catch (IOException ex) { log.LogWarning(ex, "PC 간 연결 포트 {Port} 를 열지 못했습니다.", Port); }
        finally
        {
            // CancellationToken.None is passed because ct is usually already cancelled here, and
            // stopping with it would cut the graceful stop short.
            await app.StopAsync(CancellationToken.None);
            await app.DisposeAsync();
        }
    }

    /// <summary>
    /// Services are resolved on each request rather than held in fields; an unregistered type
    /// throws InvalidOperationException, which Answer turns into a 400.
    /// </summary>
    private T Get<T>() where T : notnull => services.GetRequiredService<T>();

    private WebApplication Build()
    {
        // The slim builder is enough here because every endpoint is mapped by hand below.
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(k =>
        {
            // 공용 공간·백업·인쇄 본문은 크다.
            k.Limits.MaxRequestBodySize = null;
            // ListenAnyIP accepts both IPv4 and IPv6, which is why Ip has to unwrap IPv4-mapped
            // addresses.
            k.ListenAnyIP(Port, l => l.UseHttps(new HttpsConnectionAdapterOptions
            {
                // 연결마다 지금의 인증서를 낸다: 회사에 들기 전에는 없어 연결을 받지 않고, 바뀌면 새 인증서로 답한다.
                ServerCertificateSelector = (_, _) => company.TlsCert,
                ClientCertificateMode = ClientCertificateMode.AllowCertificate,
                // 회사 CA 는 이 PC 의 신뢰 저장소에 없다: 누구의 인증서인지는 Authenticate 가 본다.
                ClientCertificateValidation = (_, _, _) => true,
            }));
        });
        // All route groups must be mapped before StartAsync; their order does not matter because
        // every path is distinct.
        var app = builder.Build();
        Join(app);
        P2p(app);
        Space(app);
        Backup(app);
        Work(app);
        return app;
    }

    // ── 도우미 ──

    private static IResult Error(int status, string text) => Results.Json(new { error = text }, Signing.Json, statusCode: status);
    /// <summary>
    /// Uses the same Signing.Json options as Error, so successful replies and refusals are
    /// serialized alike.
    /// </summary>
    private static IResult Json<T>(T value) => Results.Json(value, Signing.Json);
    /// <summary>
    /// An empty 200, used where the caller only needs to know the call was accepted.
    /// </summary>
    private static IResult Ok() => Results.Ok();
    /// <summary>
    /// A null stream becomes a 404 that carries the given text in the {"error"} body.
    /// </summary>
    private static IResult File(Stream? s, string missing) =>
        s == null ? Error(404, missing) : Results.Stream(s, "application/octet-stream");
    /// <summary>
    /// A missing query parameter gives "", not null, so callers can parse it or compare it without
    /// a null check.
    /// </summary>
    private static string Q(HttpContext c, string name) => c.Request.Query[name].ToString();
    /// <summary>
    /// A body of JSON null throws InvalidOperationException and malformed JSON throws
    /// JsonException; Answer turns both into a 400.
    /// </summary>
    private static async Task<T> Body<T>(HttpContext c) =>
        await c.Request.ReadFromJsonAsync<T>(Signing.Json, c.RequestAborted) ?? throw new InvalidOperationException("요청이 비어 있습니다.");
    private static string Ip(HttpContext c) =>
        c.Connection.RemoteIpAddress is { IsIPv4MappedToIPv6: true } ip ? ip.MapToIPv4().ToString() : c.Connection.RemoteIpAddress?.ToString() ?? "";

    // 받는 쪽이 던진 사유를 그대로 {"error"} 로 돌려준다.
    private async Task Answer(HttpContext c, Func<Task<IResult>> handle)
    {
        // Exceptions are mapped by type: missing file or folder to 404, denied access to 403, and
        // bad input or state to 400; any other exception type is not caught here.
        IResult result;
        try { result = await handle(); }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { result = Error(404, ex.Message); }
        catch (UnauthorizedAccessException ex) { result = Error(403, ex.Message); }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or ArgumentException or FormatException or JsonException)
        { result = Error(400, ex.Message); }
        // Both success and refusal results are written to the response through this single call.
        await result.ExecuteAsync(c);
    }

    // 인증서 없이 답하는 참가 경로.
    private void Route(WebApplication app, string verb, string path, Func<HttpContext, Task<IResult>> handle) =>
        app.MapMethods(path, [verb], c => Answer(c, () => handle(c)));

    // 회사 PC 만: 부른 PC 를 넘긴다.
    private void Route(WebApplication app, string verb, string path, Func<HttpContext, PolicyDevice, Task<IResult>> handle) =>
        app.MapMethods(path, [verb], c => Answer(c, () =>
            c.Connection.ClientCertificate is { } x && company.Authenticate(x) is { } from
                ? handle(c, from) : Task.FromResult(Error(403, "회사 PC 가 아닙니다."))));

    /// <summary>
    /// Lets handlers that need no awaiting return an IResult directly; they still pass the
    /// company-device check of the async overload.
    /// </summary>
    private void Route(WebApplication app, string verb, string path, Func<HttpContext, PolicyDevice, IResult> handle) =>
        Route(app, verb, path, (c, from) => Task.FromResult(handle(c, from)));

    // 관리자 PC 가 모으는 기록은 관리자 PC 에만 준다.
    private void Admin(WebApplication app, string path, Func<HttpContext, PolicyDevice, IResult> handle) =>
        Route(app, "GET", path, (c, from) => from.IsAdmin ? handle(c, from) : Error(403, "관리자 PC 에서만 볼 수 있습니다."));

    // ── 참가 ──

    private void Join(WebApplication app)
    {
        // Needs no client certificate, but the TLS handshake still needs company.TlsCert, so this
        // route answers only after the company exists.
        Route(app, "GET", "/join/ca", c => Task.FromResult(Json(new JoinCaResponse(company.CaPem!))));
        // The caller's address goes in as a plain string, already unwrapped from its IPv4-mapped
        // form.
        Route(app, "POST", "/join/request", async c => Json(company.ReceiveJoin(await Body<JoinHttpRequest>(c), Ip(c))));
        // A missing route id or deviceId reaches JoinStatus as "".
        Route(app, "GET", "/join/status/{id}", c =>
            Task.FromResult(Json(company.JoinStatus(c.Request.RouteValues["id"]?.ToString() ?? "", Q(c, "deviceId")))));
    }

    // ── PC 끼리: 인사·정책·검색·파일·쪽지 ──

    private void P2p(WebApplication app)
    {
        // Hello takes the raw IPAddress, with IPAddress.None when the remote address is unknown,
        // rather than the string form from Ip.
        Route(app, "POST", "/p2p/hello", async (c, from) =>
            Json(Get<PeerNetwork>().HandleHello(from, await Body<HelloRequest>(c), c.Connection.RemoteIpAddress ?? IPAddress.None)));
        Route(app, "POST", "/p2p/policy", async (c, _) =>
        {
            // The reply is 200 whatever TryAcceptPolicy decides, so the sender cannot tell from it
            // whether the policy was taken.
            company.TryAcceptPolicy(await Body<SignedEnvelope>(c));
            return Ok();
        });
        Route(app, "POST", "/p2p/search", async (c, from) =>
        {
            // The caller's device id goes to ShareIndex.Search with the query and limit.
            var q = await Body<SearchRequest>(c);
            var hits = Get<ShareIndex>().Search(q.Query, q.Limit, from.DeviceId);
            // 관리자 PC 라면 공용 공간의 파일도 함께 찾아 준다.
            if (q.Space) hits = [.. Get<SpaceClient>().Search(q.Query, q.Limit), .. hits];
            // When q.Space is set, shared-space hits come before this PC's own share hits in the
            // returned list.
            return Json(hits);
        });
        Route(app, "GET", "/p2p/file/{id}", (c, from) =>
        {
            // A non-numeric id skips the lookup, so it ends in the same 404 as an unknown file and
            // nothing is logged.
            var got = long.TryParse(c.Request.RouteValues["id"]?.ToString(), out var id) ? Get<ShareIndex>().OpenFile(id, from.DeviceId) : null;
            // The download is logged before streaming starts, using the stream's full length.
            if (got is { } f) Get<AccessLog>().Add(from.DeviceId, from.UserName, "download", f.Name, f.Stream.Length);
            return File(got?.Stream, "파일을 찾을 수 없습니다. 공유가 바뀌었을 수 있습니다.");
        });
        Route(app, "POST", "/p2p/message", async (c, from) =>
        {
            var m = await Body<MessageWire>(c);
            var messages = Get<MessageStore>();
            // 쪽지방 쪽지는 방을 받아 두고 방 id 아래에 보낸 사람과 함께 둔다.
            if (m.RoomId != null)
            {
                // A bad room id is refused before anything is saved, so neither the room nor the
                // message is stored.
                if (!Room.ValidId(m.RoomId)) return Error(400, "쪽지방 형식이 올바르지 않습니다.");
                // When the wire gives no room owner, the sending PC is recorded as owner.
                messages.SaveRoom(new Room(m.RoomId, m.RoomName ?? "", m.RoomMembers ?? [], m.RoomOwner ?? from.DeviceId));
            }
            // Direct messages are filed under the sender's device id; room messages are filed
            // under the room id with the sender passed separately.
            messages.AddIncoming(m.RoomId ?? from.DeviceId, m.Id, m.Text ?? "", m.FileName, m.FileSize, m.FileToken, m.SentAt,
                m.RoomId == null ? null : from.DeviceId, m.Notice);
            return Ok();
        });
        Route(app, "POST", "/p2p/message-read", async (c, from) =>
        {
            // Marks the listed message ids, grouped under the caller's device id, as read.
            Get<MessageStore>().MarkReadOutgoing(from.DeviceId, (await Body<ReadWire>(c)).Ids);
            return Ok();
        });
        Route(app, "POST", "/p2p/message-nudge", async (c, from) =>
        {
            // Takes the same ReadWire id list as message-read.
            Get<MessageStore>().Nudge(from.DeviceId, (await Body<ReadWire>(c)).Ids);
            return Ok();
        });
        // The token is looked up for the calling device only; when no path is found the reply is a
        // 404.
        Route(app, "GET", "/p2p/outbox/{token}", (c, from) =>
            File(Get<MessageStore>().OutboxFileFor(from.DeviceId, c.Request.RouteValues["token"]?.ToString() ?? "") is { } path
                ? System.IO.File.OpenRead(path) : null, "보낸 사람 PC 에 그 파일이 없습니다."));
    }

    // ── 공용 공간 (관리자 PC 쪽) ──

    private void Space(WebApplication app)
    {
        Route(app, "GET", "/p2p/space/list", (c, _) =>
        {
            var space = Get<SharedSpace>();
            // The paused state is sent with every listing so the caller can show it together with
            // the entries.
            return space.Root == null ? Error(404, NoSpace) : Json(new SpaceListWire(space.List(Q(c, "path")), space.Paused));
        });
        Route(app, "GET", "/p2p/space/file", (c, from) =>
        {
            // The version is returned with the stream and goes out in the x-syvenia-version
            // header, written before the body starts.
            var (fs, version) = Get<SharedSpace>().OpenRead(Q(c, "path"));
            c.Response.Headers["x-syvenia-version"] = version.ToString();
            Get<AccessLog>().Add(from.DeviceId, from.UserName, "space-download", Q(c, "path"), fs.Length);
            return File(fs, "");
        });
        Route(app, "PUT", "/p2p/space/file", async (c, from) =>
        {
            // A missing or unparsable base leaves baseVersion at 0, the same value
            // SpacePage.BaseVersion sends when the user does not overwrite.
            long.TryParse(Q(c, "base"), out var baseVersion);
            var saved = await Get<SharedSpace>().PutAsync(Q(c, "path"), c.Request.Body, baseVersion, from.UserName, c.RequestAborted, from.DeviceId);
            // A chunked upload has no Content-Length, so the log records 0 bytes.
            Get<AccessLog>().Add(from.DeviceId, from.UserName, "space-upload", Q(c, "path"), c.Request.ContentLength ?? 0);
            return Json(saved);
        });
        // The result of TryLock is wrapped unchanged in SpaceLockWire.
        Route(app, "POST", "/p2p/space/lock", async (c, from) =>
            Json(new SpaceLockWire(Get<SharedSpace>().TryLock((await Body<SpacePathWire>(c)).Path, from.UserName, from.DeviceId))));
        Route(app, "POST", "/p2p/space/unlock", async (c, from) =>
        {
            Get<SharedSpace>().Unlock((await Body<SpacePathWire>(c)).Path, from.DeviceId);
            // Unlock answers with an empty SpaceLockWire, so callers read both lock routes with
            // one wire record.
            return Json(new SpaceLockWire(null));
        });
        // SpaceClient.SimpleAsync 의 관리자 PC 쪽과 같다. 지우기·이름 바꾸기만 기록한다.
        Route(app, "POST", "/p2p/space/mkdir", async (c, _) =>
        {
            Get<SharedSpace>().Mkdir((await Body<SpacePathWire>(c)).Path);
            return Ok();
        });
        Route(app, "POST", "/p2p/space/delete", async (c, from) =>
        {
            var p = (await Body<SpacePathWire>(c)).Path;
            Get<SharedSpace>().Delete(p, from.UserName);
            Get<AccessLog>().Add(from.DeviceId, from.UserName, "space-delete", p);
            return Ok();
        });
        Route(app, "POST", "/p2p/space/restore", async (c, from) =>
        {
            var rb = await Body<SpaceRestoreArgs>(c);
            // The restoring user's name goes to Restore; this route writes no access-log entry.
            Get<SharedSpace>().Restore(rb.Path, rb.VersionId, from.UserName);
            return Ok();
        });
        Route(app, "POST", "/p2p/space/rename", async (c, from) =>
        {
            var rn = await Body<SpaceRenameArgs>(c);
            Get<SharedSpace>().Rename(rn.From, rn.To);
            Get<AccessLog>().Add(from.DeviceId, from.UserName, "space-rename", $"{rn.From} → {rn.To}");
            return Ok();
        });
        Route(app, "GET", "/p2p/space/tree", (c, _) =>
        {
            var space = Get<SharedSpace>();
            if (space.Root == null) return Error(404, NoSpace);
            // A missing stamp parses to 0. For example, if the caller sends 7 and Stamp is still
            // 7, the tree is null and the caller keeps its copy; any other value sends the full
            // tree.
            long.TryParse(Q(c, "stamp"), out var stamp);
            var s = space.Stamp;
            return Json(new SpaceTreeView(true, true, null, s, s == stamp ? null : space.Tree(), space.Paused));
        });
        Route(app, "GET", "/p2p/space/versions", (c, _) => Json(Get<SharedSpace>().Versions(Q(c, "path"))));
        Route(app, "GET", "/p2p/space/trash", (c, _) =>
        {
            // Expired entries are purged before listing, so a caller never sees items past the
            // retention days.
            var (space, client) = (Get<SharedSpace>(), Get<SpaceClient>());
            if (space.Root == null) return Error(404, "공용 공간이 아직 없습니다.");
            client.PurgeExpired();
            return Json(new SpaceTrashView(space.TrashList(), client.TrashDays, false, null));
        });
        Route(app, "POST", "/p2p/space/trash-restore", async (c, from) =>
        {
            // The logged path is the one TrashRestore actually used, which may differ from the
            // trashed name when it had to rename.
            var r = Get<SharedSpace>().TrashRestore((await Body<SpacePathWire>(c)).Path, from.UserName);
            Get<AccessLog>().Add(from.DeviceId, from.UserName, "space-trash-restore", r.RestoredPath);
            return Json(r);
        });
    }

    // ── PC 끼리 백업 (맡아 주는 쪽) ──

    private void Backup(WebApplication app)
    {
        // 맡긴 사람은 부른 PC 다. 다른 사람의 백업은 관리자 PC 만 받아 간다 (맡긴 열쇠로 복구).
        static string Owner(HttpContext c, PolicyDevice from) =>
            from.IsAdmin && Q(c, "owner") is { Length: > 0 } o ? o : from.DeviceId;
        // The room figure is the same for every caller.
        Route(app, "GET", "/p2p/backup/room", (_, _) => Json(new BackupRoomWire(Get<PeerBackup>().Room())));
        // Each backup write and query below is keyed by the caller's own device id, so a PC can
        // only see or fill its own slot.
        Route(app, "GET", "/p2p/backup/ids", (_, from) => Json(new BackupIdsWire(Get<PeerBackup>().HeldIds(from.DeviceId))));
        Route(app, "PUT", "/p2p/backup/blob", async (c, from) =>
        {
            await Get<PeerBackup>().PutBlobAsync(from.DeviceId, Q(c, "id"), c.Request.Body, c.RequestAborted);
            return Ok();
        });
        Route(app, "PUT", "/p2p/backup/manifest", async (c, from) =>
        {
            await Get<PeerBackup>().PutManifestAsync(from.DeviceId, c.Request.Body, c.RequestAborted);
            return Ok();
        });
        Route(app, "POST", "/p2p/backup/keep", async (c, from) =>
        {
            Get<PeerBackup>().Keep(from.DeviceId, (await Body<BackupIdsWire>(c)).Ids);
            return Ok();
        });
        Route(app, "POST", "/p2p/backup/key", async (c, from) =>
        {
            Get<PeerBackup>().StoreEscrow(from.DeviceId, (await Body<BackupKeyWire>(c)).Key);
            return Ok();
        });
        // A null owner lists the backups held for every PC, and only admin callers get that.
        Route(app, "GET", "/p2p/backup/held", (_, from) => Json(Get<PeerBackup>().Held(from.IsAdmin ? null : from.DeviceId)));
        // Owner ignores the owner query for non-admin callers; a null id opens the manifest rather
        // than a blob.
        Route(app, "GET", "/p2p/backup/manifest", (c, from) =>
            File(Get<PeerBackup>().OpenHeld(Owner(c, from), null), "맡아 둔 백업이 없습니다."));
        Route(app, "GET", "/p2p/backup/blob", (c, from) =>
            File(Get<PeerBackup>().OpenHeld(Owner(c, from), Q(c, "id")), "맡아 둔 백업 조각이 없습니다."));
    }

    // ── 스캔·USB·인쇄·기록·디스크·인수인계 ──

    private void Work(WebApplication app)
    {
        // ReceiveAssigned returns a refusal text or null, and the text becomes a 400; the USB
        // routes below follow the same pattern.
        Route(app, "POST", "/p2p/scan/assigned", async (c, from) =>
            Get<ScanInbox>().ReceiveAssigned(await Body<ScanAssignedWire>(c), from) is { } why ? Error(400, why) : Ok());
        Route(app, "POST", "/p2p/scan/done", async (c, from) =>
        {
            Get<ScanInbox>().DoneFrom((await Body<ScanIdWire>(c)).Id, from);
            return Ok();
        });
        Route(app, "GET", "/p2p/scan/file", (c, from) =>
            File(Get<ScanInbox>().OpenForAssignee(Q(c, "id"), from), "맡은 문서를 찾을 수 없습니다."));
        Route(app, "POST", "/p2p/usb/request", async (c, from) =>
            Get<UsbApproval>().Receive(await Body<UsbRequest>(c), from) is { } why ? Error(400, why) : Ok());
        Route(app, "POST", "/p2p/usb/decision", async (c, from) =>
            Get<UsbApproval>().ApplyDecision(await Body<UsbRequest>(c), from) is { } why ? Error(400, why) : Ok());

        // Lists only the printers this PC shares.
        Route(app, "GET", "/p2p/printers", (_, _) => Json(new RemotePrinterWire(Get<LocalPrinters>().SharedNames())));
        Route(app, "POST", "/p2p/print", async (c, from) =>
        {
            var printers = Get<LocalPrinters>();
            // The print body is streamed into PrintAsync, and the reply pairs the new job id with
            // its state at that moment.
            var id = await printers.PrintAsync(Q(c, "printer"), Q(c, "title"), from.DeviceId, c.Request.Body, c.RequestAborted);
            return Json(new PrintStatusWire(id, printers.State(id)));
        });
        // An id with no recorded state gives a 404.
        Route(app, "GET", "/p2p/print-status", (c, _) =>
            Get<LocalPrinters>().State(Q(c, "id")) is { } state ? Json(new PrintStatusWire(Q(c, "id"), state)) : Error(404, "받은 인쇄가 없습니다."));
        // A false result from CancelAsync is reported as a 400.
        Route(app, "POST", "/p2p/print-cancel", async (c, from) =>
            await Get<LocalPrinters>().CancelAsync(Q(c, "id"), from.UserName) ? Ok() : Error(400, "이미 끝난 인쇄라 취소할 수 없습니다."));

        // Admin refuses non-admin callers with a 403 before this handler runs.
        Admin(app, "/p2p/logon-log", (c, _) =>
        {
            // This PC's own name and user come from the signed policy entry that matches its
            // device id.
            var self = company.Policy!.Devices.First(d => d.DeviceId == company.File!.DeviceId);
            // Only the exact string "true" in fails turns the failures filter on.
            return Json(Get<LogonLog>().Query(Q(c, "from"), Q(c, "to"), Q(c, "fails") == "true", self.Name, self.UserName));
        });
        // 관리자 PC 가 회사 전체로 모으는 파기 기록·PC 점검 결과·근무 기록 — 이 PC 것만 답한다.
        Admin(app, "/p2p/destroy-log", (c, _) => Json(Get<DestroyLog>().List(int.TryParse(Q(c, "days"), out var d) ? d : 0)));
        // A 404 means this PC has no check result stored yet.
        Admin(app, "/p2p/pc-check", (_, _) => Get<PcChecks>().Mine is { } m ? Json(m) : Error(404, "이 PC 는 아직 점검하지 않았습니다."));
        Admin(app, "/p2p/work-log", (c, _) =>
        {
            var self = company.Policy!.Devices.First(d => d.DeviceId == company.File!.DeviceId);
            return Json(Get<WorkLog>().Query(Q(c, "from"), Q(c, "to"), self.UserName, self.Name));
        });
        Admin(app, "/p2p/access-log", (c, _) =>
        {
            var access = Get<AccessLog>();
            // until is optional, but since must be present and numeric: long.Parse on "" throws
            // FormatException, which Answer returns as a 400.
            var until = long.TryParse(Q(c, "until"), out var u) ? DateTimeOffset.FromUnixTimeSeconds(u) : (DateTimeOffset?)null;
            return Json(new PeerNetwork.AccessWire(
                access.Query(DateTimeOffset.FromUnixTimeSeconds(long.Parse(Q(c, "since"))), until), access.Verify()));
        });
        // Any company PC may call this, not only the admin; the tip id and hash are passed twice
        // into the wire record along with the verify result.
        Route(app, "POST", "/p2p/access-anchor", (_, _) =>
        {
            var access = Get<AccessLog>();
            var (id, hash) = access.Tip();
            return Json(new AccessTipWire(id, hash, id, hash, access.Verify()));
        });
        // Any company PC can read this PC's disk list and low-space flag.
        Route(app, "GET", "/p2p/disk-health", (_, _) =>
        {
            var disks = Get<DiskMonitor>();
            return Json(new DiskWire(disks.Disks, disks.LowSpace));
        });
        // Only an admin caller reaches this, and the file list is built for that caller's device
        // id.
        Admin(app, "/p2p/handover/files", (_, from) => Json(Get<ShareIndex>().HandoverFiles(from.DeviceId)));
    }
}
