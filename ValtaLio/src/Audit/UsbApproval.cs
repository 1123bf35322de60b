/*
 * Runs the USB export approval flow: a requesting device records each chosen file's name, path,
 * size and SHA-256 with a reason, an admin device approves for a time window or rejects, and the
 * requester copies only files whose bytes still give the same hash. Requests live in two lists
 * saved to disk, the requester's own list and the admin's inbox, guarded by one lock and saved
 * together after every change. SyncAsync carries unsent requests to the admin and unsent decisions
 * back to staff, and marks each one sent only after a success response. The background loop
 * repeats that every 15 seconds. When the admin device handles its own request, Receive and
 * ApplyDecision are called directly instead of over the network.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using Syvenia.Core;
using ValtaLio.Messages;
using ValtaLio.Net;

namespace ValtaLio.Audit;

// USB 반출 승인. 흐름:
//   회사원: 파일을 골라 요청 → 파일(이름·경로·크기·해시)과 사유를 남기고,
//     요청은 관리자에게 보낸다.
//   관리자: 승인(N분) 또는 거절. 결정은 요청자에게 전한다.
//   회사원: 승인 뒤 USB 로 복사 → 요청할 때의 내용과 다르면 쓰지 않는다.
public sealed class UsbApproval(
    CompanyStore company,
    PeerNetwork peers,
    UsbGuard usb,
    AccessLog audit,
    MessageStore messages,
    ILogger<UsbApproval> log) : BackgroundService {

    // 한 요청에 담을 수 있는 파일 수.
    public const int MaxFiles = 50;

    // 개발·데모용: SYVENIA_USB_WINDOW_SECONDS=30 처럼 두면 승인한 시각부터 그 초만큼만
    // 열린다.
    private static readonly int? WindowSeconds =
        int.TryParse(Environment.GetEnvironmentVariable("SYVENIA_USB_WINDOW_SECONDS"), out var ws) ? ws : null;

    /// <summary>
    /// Guards both lists, and every call to Save happens while it is held, so the two files are
    /// written from the same moment.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Allows one SyncAsync at a time; a second caller returns at once instead of queuing behind
    /// the first.
    /// </summary>
    private readonly SemaphoreSlim _syncGate = new(1, 1);
    /// <summary>
    /// Loaded once at construction; when the load yields null the list starts empty.
    /// </summary>
    private readonly List<UsbRequest> _mine = JsonFile.Load<List<UsbRequest>>(MinePath) ?? new();   // 내가 보낸 요청
    private readonly List<UsbRequest> _inbox = JsonFile.Load<List<UsbRequest>>(InboxPath) ?? new();  // 회사원이 보낸 요청(관리자 쪽 보드)

    private static string Dir => Path.Combine(AppInfo.DataDir, "usb");
    private static string MinePath => Path.Combine(Dir, "mine.json");
    private static string InboxPath => Path.Combine(Dir, "inbox.json");

    /// <summary>
    /// Retries delivery every 15 seconds, so anything that failed to post earlier is sent again
    /// without user action.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken ct) {
        while (!ct.IsCancellationRequested) {
            // A non-null BusinessFeature result is shown by View as the reason the feature is
            // unavailable, so syncing only happens when it is null.
            if (company.State == CompanyState.Joined && company.BusinessFeature() == null)
                await SyncAsync(ct);
            // Cancellation during the delay is swallowed so the loop condition ends the service
            // without an exception.
            try { await Task.Delay(TimeSpan.FromSeconds(15), ct); } catch (OperationCanceledException) { }
        }
    }

    public UsbView View() {
        var c = company.State == CompanyState.Joined;
        string? reason = c ? company.BusinessFeature() : "먼저 회사를 만들거나 참가해 주세요.";
        // Copying is offered only when the company is joined, the feature has no blocking reason
        // and the USB guard is in Active mode; otherwise the drive list is empty.
        var ok = reason == null && usb.Mode() == UsbMode.Active;
        var admin = c && company.IsAdmin;
        // The admin board lists waiting requests first, then newest first, capped at 200; a
        // non-admin gets an empty board.
        lock (_gate) return new UsbView(ok, admin,
            _mine.OrderByDescending(r => r.RequestedAt).Take(100).ToList(),
            admin ? _inbox.OrderByDescending(r => r.State == UsbRequestState.Waiting)
                .ThenByDescending(r => r.RequestedAt).Take(200).ToList() : [],
            ok ? usb.Drives() : [],
            company.Now(), reason);
    }

    // 관리자 보드의 대기 건수
    public int WaitingCount() {
        lock (_gate) return company.IsAdmin
            ? _inbox.Count(r => r.State == UsbRequestState.Waiting)
            : 0;
    }

    /// <summary>
    /// Throws if this device is absent from the policy.
    /// </summary>
    private PolicyDevice Me() => company.Policy.Devices.First(d => d.DeviceId == company.File.DeviceId);

    /// <summary>
    /// Takes the first admin device that is not revoked; with none, requests and decisions cannot
    /// be sent.
    /// </summary>
    private PolicyDevice Admin() =>
        company.Policy.Devices.FirstOrDefault(d => d.IsAdmin && !d.Revoked)
        ?? throw new InvalidOperationException("관리자 PC 를 찾을 수 없습니다.");

    /// <summary>
    /// For five files named a to e this gives the first three names followed by a note of 2 more.
    /// </summary>
    public static string Describe(List<UsbFile> files) =>
        $"파일 {files.Count}개: {string.Join(", ", files.Take(3).Select(f => f.Name))}" +
        (files.Count > 3 ? $" 외 {files.Count - 3}개" : "");

    // ---- 회사원 쪽 --------------------------------------------------

    public async Task<UsbView> RequestAsync(
        List<(string path, Stream stream)> files, string reason, CancellationToken ct) {

        var out_ = new List<UsbFile>();
        try {
        foreach (var (path, stream) in files) {
            await using (stream) {
                // Length is read before hashing, and hashing reads the stream to its end before it
                // is disposed.
                out_.Add(new UsbFile(
                    Path.GetFileName(path), path, stream.Length,
                    Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct))));
            }
        }
        } finally {
            foreach (var (_, s) in files) await s.DisposeAsync();
        }
        var me = Me();
        // The id is "usb-" plus 16 hex characters, 20 in all, which fits the 8 to 40 length check
        // in Receive.
        var req = new UsbRequest(
            "usb-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)),
            me.DeviceId, me.UserName, me.Name, out_, reason,
            DateTimeOffset.UtcNow, UsbRequestState.Waiting, null, null, null, null, false, 0);
        // Saved before any delivery attempt, with Sent false, so a failed send is picked up by a
        // later SyncAsync.
        lock (_gate) { _mine.Add(req); Save(); }

        audit.Add(me.DeviceId, me.UserName, "usb-request", Describe(out_) + " — 사유: " + reason,
            out_.Sum(f => f.Size));

        var target = Admin();
        // On the admin's own PC the request goes straight into the inbox; SyncAsync skips toAdmin
        // for admins, so it is not posted as well.
        if (target.DeviceId == me.DeviceId) {
            Receive(req, me);
        } else {
            messages.AddOutgoing(target.DeviceId,
                $"[USB 반출 승인 요청] {Describe(out_)}\n사유: {reason}\nSyvenia › USB 반출 화면에서 승인하거나 거절해 주세요.");
            await peers.DeliverAsync(target.DeviceId, ct);
        }
        await SyncAsync(ct);
        return View();
    }

    // 결정(서명·기기 확인은 호출부가 이미 지남). 내 쪽에만 반영한다.
    public string? ApplyDecision(UsbRequest d, PolicyDevice from) {
        // The state check comes first: a decision still marked Waiting carries nothing to apply.
        if (!from.IsAdmin) return "관리자 PC 만 승인할 수 있습니다.";
        if (d.State == UsbRequestState.Waiting) return "결정이 없습니다.";
        lock (_gate) {
            var i = _mine.FindIndex(x => x.Id == d.Id && x.DeviceId == company.File?.DeviceId);
            if (i < 0) return "요청을 찾을 수 없습니다.";
            // A decision arriving again for an entry already decided returns success without
            // changing anything.
            if (_mine[i].State != UsbRequestState.Waiting) return null; // 이미 반영
            _mine[i] = _mine[i] with {
                State = d.State, DecidedAt = d.DecidedAt, Until = d.State == UsbRequestState.Approved ? d.Until : null,
                Note = Clip(d.Note, 200), DecidedBy = from.UserName, Sent = true,
            };
            Save();
        }
        return null;
    }

    // 승인받은 요청의 파일을 지정한 USB 로 복사한다.
    public async Task<UsbCopyResult> CopyAsync(UsbCopyArgs a, Func<string, Stream?> open, CancellationToken ct) {
        UsbRequest req;
        lock (_gate) req = _mine.FirstOrDefault(x => x.Id == a.Id) ?? throw new InvalidOperationException("요청을 찾을 수 없습니다.");
        if (req.State == UsbRequestState.Rejected) throw new InvalidOperationException("거절된 요청입니다.");
        if (req.State != UsbRequestState.Approved) throw new InvalidOperationException("아직 승인되지 않았습니다. 관리자가 승인하면 복사할 수 있습니다.");
        // 승인 시간이 없거나 지났으면 복사하지 않는다.
        if (req.Until is not { } until || company.Now() > until)
            throw new InvalidOperationException("승인 시간이 끝났습니다. 필요하면 다시 요청해 주세요.");
        // The drive must be one the guard currently lists, compared without case.
        var drive = usb.Drives().FirstOrDefault(d => string.Equals(d, a.Drive, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("그 USB 디스크를 찾을 수 없습니다. 다시 꽂고 골라 주세요.");
        var me = Me();
        var tmpDir = Path.Combine(Dir, "tmp");
        Directory.CreateDirectory(tmpDir);
        var saved = new List<string>();
        var failed = new List<string>();
        foreach (var f in req.Files) {
            var src = open(f.Path);
            if (src == null) { failed.Add(f.Name + ": 파일을 열 수 없습니다(옮기거나 지웠는지 확인해 주세요)."); continue; }
            // A fresh random name with CreateNew means two copies never share a temp file.
            var tmp = Path.Combine(tmpDir, Guid.NewGuid().ToString("N"));
            try {
                // 요청한 내용과 복사하는 내용이 같은지 확인한다(바뀌면 쓰지 않는다).
                string hash;
                // The hash is computed over the same bytes written to the temp file, so what
                // reaches the USB is exactly what was checked.
                await using (src)
                await using (var dst = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 262144, FileOptions.Asynchronous))
                using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256)) {
                    var buf = new byte[262144];
                    int n;
                    while ((n = await src.ReadAsync(buf, ct)) > 0) {
                        sha.AppendData(buf, 0, n);
                        await dst.WriteAsync(buf.AsMemory(0, n), ct);
                    }
                    hash = Convert.ToHexStringLower(sha.GetHashAndReset());
                }
                // On a mismatch the temp copy is discarded by the finally block and nothing
                // reaches the drive.
                if (hash != f.Sha256) { failed.Add(f.Name + ": 승인 뒤에 내용이 바뀌어 복사하지 않았습니다. 바뀐 파일은 다시 요청해 주세요."); continue; }
                var written = usb.WriteApproved(tmp, drive, f.Name);
                saved.Add(written);
                audit.Add(me.DeviceId, me.UserName, "usb-copy", $"{UsbGuard.Label(drive)} › {Path.GetFileName(written)} · 승인 받은 반출({req.DecidedBy})", f.Size);
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                // Only IO and access errors are recorded per file; any other exception, such as
                // cancellation, ends the whole copy.
                log.LogWarning(ex, "승인 받은 USB 복사 실패 {File}", f.Name);
                failed.Add(f.Name + ": USB 에 쓰지 못했습니다(" + ex.Message + ").");
            } finally {
                try { File.Delete(tmp); } catch (IOException) { }
            }
        }
        // 복사한 수를 남긴다.
        lock (_gate) {
            // Looked up again by id because the list may have changed while copying ran outside
            // the lock.
            var i = _mine.FindIndex(x => x.Id == req.Id);
            if (i >= 0) { _mine[i] = _mine[i] with { Copies = _mine[i].Copies + saved.Count }; Save(); }
        }
        return new UsbCopyResult(saved, failed);
    }

    // 요청에 담긴 파일 경로
    public List<string> PathsOf(string id) {
        lock (_gate) return _mine.FirstOrDefault(x => x.Id == id)?.Files.Select(f => f.Path).ToList() ?? new();
    }

    // ---- 관리자 쪽 --------------------------------------------------

    // 회사원이 보낸 요청 접수(서명·기기 확인은 호출부가 이미 지남).
    public string? Receive(UsbRequest r, PolicyDevice from) {
        if (!company.IsAdmin) return "관리자 PC 가 아닙니다.";
        // Device and signature checks are done by the caller; these lines check only shape: an id
        // of 8 to 40 characters starting with "usb-", 1 to 50 files, and a reason of 1 to 300
        // characters.
        if (r.DeviceId != from.DeviceId) return "다른 PC 의 요청입니다.";
        if (r.Id.Length is < 8 or > 40 || !r.Id.StartsWith("usb-")) return "요청 형식이 올바르지 않습니다.";
        if (r.Files is not { Count: > 0 } || r.Files.Count > MaxFiles) return "요청 형식이 올바르지 않습니다.";
        if ((r.Reason?.Length ?? 0) is 0 or > 300) return "요청 형식이 올바르지 않습니다.";
        lock (_gate) {
            // A request received again, for example after a retry, is accepted without a second
            // entry.
            if (_inbox.Any(x => x.Id == r.Id)) return null; // 이미 받음 — 멱등
            // 보낸 사람이 적어 보낸 이름은 믿지 않는다(다른 PC 이름 사칭 방지).
            _inbox.Add(r with {
                UserName = from.UserName, PcName = from.Name,
                State = UsbRequestState.Waiting, DecidedAt = null, Until = null, Note = null, DecidedBy = null,
                Sent = false, Copies = 0,
                Files = r.Files.Select(f => f with { Name = Path.GetFileName(f.Name) }).ToList(),
            });
            Save();
        }
        return null;
    }

    // 승인/거절. 승인하면 분을 정한다(10~1440분).
    public async Task<UsbView> DecideAsync(UsbDecideArgs a, CancellationToken ct) {
        var me = Me();
        var now = company.Now();
        UsbRequest req;
        lock (_gate) {
            var i = _inbox.FindIndex(x => x.Id == a.Id);
            if (i < 0) throw new InvalidOperationException("요청을 찾을 수 없습니다.");
            if (_inbox[i].State != UsbRequestState.Waiting) throw new InvalidOperationException("이미 승인하거나 거절한 요청입니다.");
            // The value is in seconds: Minutes 5 clamps to 10, giving 600 seconds; 2000 clamps to
            // 1440, giving 86400. With the environment value 30, the window is 30 seconds whatever
            // was asked.
            var minutes = WindowSeconds is { } ws ? ws : Math.Clamp(a.Minutes, 10, 1440) * 60;
            _inbox[i] = _inbox[i] with {
                State = a.Approve ? UsbRequestState.Approved : UsbRequestState.Rejected,
                DecidedAt = now, Until = a.Approve ? now.AddSeconds(minutes) : null,
                Note = Clip(a.Note, 200), DecidedBy = me.UserName, Sent = false,
            };
            req = _inbox[i];
            Save();
        }
        var who = $"{req.UserName} ({req.PcName})";
        var memo = req.Note is { } n ? " · 남긴 말: " + n : "";
        if (a.Approve) audit.Add(me.DeviceId, me.UserName, "usb-approve",
            $"{who} · {Describe(req.Files)} · {req.Until!.Value.ToLocalTime():M/d HH:mm}까지" + memo,
            req.Files.Sum(f => f.Size));
        else audit.Add(me.DeviceId, me.UserName, "usb-reject",
            $"{who} · {Describe(req.Files)}" + memo, req.Files.Sum(f => f.Size));

        // Here the decision is applied locally and marked sent, so SyncAsync never posts it to
        // this same device.
        if (req.DeviceId == me.DeviceId) {
            // 같은 PC — 보내지 않고 바로 반영한다.
            ApplyDecision(req, me);
            MarkPushed(req.Id);
        } else {
            messages.AddOutgoing(req.DeviceId,
                a.Approve ? $"[USB 반출 승인] {Describe(req.Files)}\n{req.Until!.Value.ToLocalTime():M월 d일 HH:mm}까지 Syvenia › USB 반출 화면에서 USB 로 복사할 수 있습니다." + (req.Note is { } an ? "\n" + an : "")
                          : "[USB 반출 거절] " + Describe(req.Files) + (req.Note is { } rn ? "\n" + rn : ""));
            // The chat message only informs the user; the decision record itself travels through
            // SyncAsync below.
            await peers.DeliverAsync(req.DeviceId, ct);
        }
        await SyncAsync(ct);
        return View();
    }

    private void MarkPushed(string id) {
        lock (_gate) {
            var i = _inbox.FindIndex(x => x.Id == id);
            if (i >= 0) { _inbox[i] = _inbox[i] with { Sent = true }; Save(); }
        }
    }

    // 아직 보내지 않은 요청을 보낸다(요청은 관리자에게, 결정은 요청자에게).
    public async Task SyncAsync(CancellationToken ct) {
        // A zero timeout returns false at once if another sync holds the gate.
        if (!await _syncGate.WaitAsync(0)) return; // 이미 보내는 중이면 건너뛴다

        try {
        List<UsbRequest> toAdmin;
        List<UsbRequest> toStaff;
        lock (_gate) {
            // 내 PC 가 관리자라면 요청은 이미 내 요청함에 바로 썼다.
            toAdmin = company.IsAdmin ? new() : _mine.Where(r => !r.Sent).ToList();
            toStaff = company.IsAdmin
                ? _inbox.Where(r => !r.Sent && r.State != UsbRequestState.Waiting && r.DeviceId != company.File?.DeviceId).ToList()
                : new();
        }
        foreach (var r in toAdmin) {
            // 보낸 표시는 받는 쪽에 닿은 뒤에만 붙인다.
            if (await PostAsync(() => peers.HostRequestAsync(HttpMethod.Post, "/p2p/usb/request", JsonContent.Create(r with { Sent = false }, null, Signing.Json), ct))) {
                lock (_gate) {
                    var i = _mine.FindIndex(x => x.Id == r.Id);
                    if (i >= 0) { _mine[i] = _mine[i] with { Sent = true }; Save(); }
                }
            }
        }
        foreach (var r in toStaff) {
            // Failed posts stay unsent and are retried on the next loop.
            if (await PostAsync(() => peers.PeerRequestAsync(r.DeviceId, HttpMethod.Post, "/p2p/usb/decision", JsonContent.Create(r, null, Signing.Json), ct)))
                MarkPushed(r.Id);
        }
        } finally { _syncGate.Release(); }
    }

    private static async Task<bool> PostAsync(Func<Task<HttpResponseMessage>> send) {
        // Listed network and cancellation errors count as a failed send; other exceptions
        // propagate to the caller.
        try { using var r = await send(); return r.IsSuccessStatusCode; }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or InvalidOperationException) { return false; }
    }

    private static string? Clip(string? s, int max) {
        // Blank or whitespace-only text becomes null; "  ok  " becomes "ok", and a 250-character
        // note keeps its first 200 characters.
        s = (s ?? "").Trim();
        return s.Length == 0 ? null : s[..Math.Min(s.Length, max)];
    }

    private void Save() {
        // Both files are rewritten on every change; an IO failure is only logged, and the
        // in-memory lists stay as they are.
        try {
            JsonFile.Save(MinePath, _mine);
            JsonFile.Save(InboxPath, _inbox);
        } catch (IOException ex) { log.LogWarning(ex, "USB 반출 요청 저장 실패"); }
    }
}
