/*
 * Runs the scanned-document inbox as a hosted background loop. The chosen host PC starts an FTP
 * receiver, stores each upload under a random id with its SHA-256, and routes it by rule or by
 * hand. Each assignment is pushed to the assignee's PC, which pulls and checks the file and later
 * reports completion back. Shared state is the config plus two lists: the host's items and this
 * PC's assigned copies ("mine"). All three are loaded from JSON at construction, changed only
 * under _gate, and rewritten after each change. Deleting only marks an item as trashed; Destroy
 * later moves the original to a shred folder and starts a destruction record.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using Syvenia.Core;
using ValtaLio.Audit;
using ValtaLio.Messages;
using ValtaLio.Net;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;

namespace ValtaLio.Scan;

/// <summary>받은 문서함 관리자의 할 일 묶음.</summary>
public sealed class ScanInbox : BackgroundService
{
    /// <summary>휴지통에서 기다리는 문서는 이만큼 지나면 영구 삭제된다.</summary>
    public const int TrashDays = 30;

    /// <summary>
    /// Everything lives in the "scan" folder under the app data directory. "inbox" holds host
    /// originals named by item id and "mine" holds copies assigned to this PC. The three JSON files
    /// persist config, host items and mine entries.
    /// </summary>
    private static string Dir => Path.Combine(AppInfo.DataDir, "scan");
    private static string InboxDir => Path.Combine(Dir, "inbox");
    private static string MineDir => Path.Combine(Dir, "mine");
    private static string ConfigPath => Path.Combine(Dir, "config.json");
    private static string ItemsPath => Path.Combine(Dir, "items.json");
    private static string MinePath => Path.Combine(Dir, "mine.json");

    private CompanyStore Company { get; }
    private readonly PeerNetwork _peers;
    private readonly AccessLog _audit;
    private readonly MessageStore _messages;
    private readonly DestroyLog _destroy;
    private readonly ILogger<ScanInbox> _log;

    /// <summary>
    /// _gate guards _config, _items and _mine for in-memory changes and saves; a lock body cannot
    /// contain an await, so it is never held across network or file-stream waits. _ftpGate
    /// serialises starting and stopping the receiver. _syncGate allows one SyncAsync pass at a
    /// time.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly SemaphoreSlim _ftpGate = new(1, 1);
    private readonly SemaphoreSlim _syncGate = new(1, 1);
    private readonly ScanConfig _config;
    private readonly List<ScanItem> _items;
    private readonly List<ScanMine> _mine;
    private FtpReceiver? _ftp;
    private string? _problem;   // 화면에 보여 줄 경고 (포트 충돌 등)
    /// <summary>
    /// Captured when ExecuteAsync starts, so FTP, assignment and sync work started from requests is
    /// cancelled at shutdown; before that it is the default token, which never cancels.
    /// </summary>
    private CancellationToken _stopping;

    public ScanInbox(
        CompanyStore company, PeerNetwork peers, AccessLog audit, MessageStore messages,
        DestroyLog destroy, ILogger<ScanInbox> log)
    {
        Company = company;
        _peers = peers;
        _audit = audit;
        _messages = messages;
        _destroy = destroy;
        _log = log;
        // A null load result falls back to an empty config or list, so a first run starts clean.
        _config = JsonFile.Load<ScanConfig>(ConfigPath) ?? new ScanConfig();
        _items = JsonFile.Load<List<ScanItem>>(ItemsPath) ?? [];
        _mine = JsonFile.Load<List<ScanMine>>(MinePath) ?? [];
    }

    /// <summary>
    /// Each pass, about every three seconds, brings the FTP receiver in line with the config. Sync
    /// and purge run only when the company is joined and the paid-feature check returns null.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        _stopping = ct;
        // n++ % 5 is 0 on the first pass, so sync and purge run at once on start and then every
        // fifth pass (0, 5, 10…).
        var n = 0;
        while (!ct.IsCancellationRequested)
        {
            await EnsureFtpAsync();
            // 밀린 배분·내려받기·완료 보고를 처리하고 기간이 지난 휴지통 문서를 지운다 (다섯 바퀴마다)
            if (n++ % 5 == 0 && Company.State == CompanyState.InFam && Company.PaidFeature() == null)
            {
                await SyncAsync(ct);
                Purge();
            }
            // Cancellation ends the delay early; swallowing it lets the while condition end the
            // loop normally.
            try { await Task.Delay(TimeSpan.FromSeconds(3), ct); } catch (OperationCanceledException) { }
        }
        // Waiting on _ftpGate without a token lets an EnsureFtpAsync already running finish before
        // the receiver is disposed.
        await _ftpGate.WaitAsync(CancellationToken.None);
        if (_ftp != null) await _ftp.DisposeAsync();
    }

    // ── 받은 PC · 역할 ──

    /// <summary>받은 문서함 PC = 규칙에서 고른 기기 (ScanHost). 고른 기기가 없으면 어드민 PC.</summary>
    public PolicyDevice? Host()
    {
        // Returns null when there is no policy, or when neither the chosen ScanHost nor any admin
        // device is un-revoked.
        var pol = Company.Policy;
        if (pol == null) return null;
        var chosen = Company.Rules.ScanHost;
        return pol.Devices.FirstOrDefault(d => d.DeviceId == chosen && !d.Revoked)
            ?? pol.Devices.FirstOrDefault(d => d.IsAdmin && !d.Revoked);   // 기준이 지워진 옛 상자 파일 대비
    }
    /// <summary>
    /// True only while joined and this PC's device id equals the host's; every host-only operation
    /// below checks this.
    /// </summary>
    public bool IsHost =>
        Company.State == CompanyState.InFam && Host()?.DeviceId == Company.File?.DeviceId;

    /// <summary>
    /// Throws (First) when the policy or company file is missing or this PC is not in the policy,
    /// so callers reach it after the joined or host checks.
    /// </summary>
    private PolicyDevice Me() =>
        Company.Policy!.Devices.First(d => d.DeviceId == Company.File!.DeviceId);

    // ── 보기 ──

    public ScanView View(bool winAdmin)
    {
        var joined = Company.State == CompanyState.InFam;
        var blocked = joined ? Company.PaidFeature() : "먼저 회사를 만들거나 참가해 주세요.";
        var host = joined ? Host() : null;
        var me = Company.File?.DeviceId;
        // OrderBy on "id != me" sorts false before true, so this PC comes first; the rest are
        // sorted by user name.
        var people = joined
            ? Company.Policy!.Devices
                .Where(d => !d.Revoked)
                .OrderBy(d => d.DeviceId != me)   // 맨 앞은 항상 이 PC
                .ThenBy(d => d.UserName)
                .Select(d => new ScanPerson(d.DeviceId,
                    d.DeviceId == me ? $"{d.UserName} (이 PC)" : $"{d.UserName} ({d.Name})")).ToList()
            : [];
        lock (_gate)
        {
            // The first ScanView argument is plain IsHost, while setup, items, trash, the running
            // flag and the warning use this stricter flag, which also requires the paid-feature
            // check to pass. Lists are capped: the 500 newest non-trashed items, all trash
            // newest-deleted first, and the 300 newest mine entries.
            var isHost = IsHost && blocked == null;
            return new ScanView(
                IsHost, joined && Company.IsAdmin && winAdmin,
                host?.DeviceId, host == null ? null : $"{host.UserName} ({host.Name})",
                isHost && _ftp != null, isHost ? _problem : null, blocked,
                // 설정은 받은 문서함 PC 에만, 복합기 비밀번호는 Windows 관리자에게만 보인다.
                isHost ? new ScanSetupView(_config.Enabled, _config.Port, PeerNetwork.LocalAddresses(),
                    _config.AllowAnonymous, _config.Devices.Select(d => winAdmin ? d : d with { Password = "" }).ToList(),
                    [.. _config.Rules]) : null,
                isHost ? _items.Where(i => i.DeletedAt == null).OrderByDescending(i => i.ReceivedAt).Take(500).ToList() : [],
                isHost ? _items.Where(i => i.DeletedAt != null).OrderByDescending(i => i.DeletedAt).ToList() : [],
                blocked == null ? _mine.OrderByDescending(m => m.AssignedAt).Take(300).ToList() : [],
                people, TrashDays);
        }
    }

    private void RequireHost()
    {
        // Checks run in order: joined, paid feature, then host. The last message names the host's
        // user, or is blank-named when there is no host.
        if (Company.State != CompanyState.InFam)
            throw new InvalidOperationException("먼저 회사를 만들거나 참가해 주세요.");
        var miss = Company.PaidFeature();
        if (miss != null) throw new InvalidOperationException(miss);
        if (!IsHost) throw new InvalidOperationException($"받은 문서함은 {Host()?.UserName}님 PC 에서 관리합니다.");
    }

    // ── 설정 (받은 사람만) ──

    public async Task SetupAsync(ScanSetupArgs a)
    {
        RequireHost();
        lock (_gate)
        {
            // Null fields in the args mean "leave unchanged". Port must be 1–65535 and differ from
            // the peer port, because both would listen on this PC.
            if (a.Port is { } p)
            {
                if (p is < 1 or > 65535) throw new InvalidOperationException("포트는 1~65535 사이 숫자로 적어 주세요.");
                if (p == AppInfo.PeerPort)
                    throw new InvalidOperationException("Syvenia 이 PC끼리 연결에 쓰는 포트입니다. 다른 번호를 적어 주세요.");
                _config.Port = p;
            }
            if (a.AllowAnonymous is { } anon) _config.AllowAnonymous = anon;
            if (a.Enabled is { } en) _config.Enabled = en;
            SaveConfig();
        }
        // Runs after the lock is released; a changed port or a disabled inbox makes it close the
        // running receiver.
        await EnsureFtpAsync();
    }

    public void AddDevice(string name)
    {
        RequireHost();
        // The name is trimmed, rejected if empty, then cut to 30 characters. The duplicate check
        // uses the cut name and is case-sensitive.
        name = (name ?? "").Trim();
        if (name.Length == 0) throw new InvalidOperationException("기기 이름을 적어 주세요. 예) 1층 복합기");
        if (name.Length > 30) name = name[..30];
        lock (_gate)
        {
            if (_config.Devices.Count >= 30) throw new InvalidOperationException("기기는 30대까지 등록할 수 있습니다.");
            if (_config.Devices.Any(d => d.Name == name)) throw new InvalidOperationException("같은 이름의 기기가 이미 있습니다.");
            // 아직 안 쓰는 계정 번호 고르기
            var n = 1;
            while (_config.Devices.Any(d => d.User == $"scan{n}")) n++;
            // The id is "dev-" plus 12 hex characters from 6 random bytes. The password is 10
            // characters drawn at random from the given set.
            _config.Devices.Add(new ScanDevice(
                "dev-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(6)), name, $"scan{n}",
                new string(RandomNumberGenerator.GetItems("abcdefghjkmnpqrstuvwxyz23456789".AsSpan(), 10)),
                DateTimeOffset.UtcNow));
            SaveConfig();
        }
    }

    public void RemoveDevice(string id)
    {
        RequireHost();
        lock (_gate)
        {
            if (_config.Devices.RemoveAll(d => d.Id == id) == 0) throw new InvalidOperationException("기기를 찾을 수 없습니다.");
            // Device rules that pointed at the removed device are dropped too, so no rule refers
            // to a missing id. Login reads _config.Devices, so the account stops working at once.
            _config.Rules.RemoveAll(r => r.Kind == ScanRuleKind.Device && r.Match == id);
            SaveConfig();
        }
    }

    /// <summary>
    /// Replaces the whole rule list, keeping its order; the first matching rule wins in
    /// OnReceivedAsync. The list is assigned only after every rule passes, so one bad rule throws
    /// and leaves the old list intact.
    /// </summary>
    public void SetRules(List<ScanRule> rules)
    {
        RequireHost();
        if (rules.Count > 50) throw new InvalidOperationException("규칙은 50개까지 만들 수 있습니다.");
        var people = Company.Policy!.Devices.Where(d => !d.Revoked).Select(d => d.DeviceId).ToHashSet();
        var kept = new List<ScanRule>();
        lock (_gate)
        {
            foreach (var r in rules)
            {
                // The assignee must be a non-revoked device. For device rules, the trimmed Match
                // must be an existing device id. For file-name rules, it must be a prefix of 1–40
                // characters.
                if (!people.Contains(r.Assignee)) throw new InvalidOperationException("맡을 사람을 골라 주세요.");
                var match = (r.Match ?? "").Trim();
                if (r.Kind == ScanRuleKind.Device && _config.Devices.All(d => d.Id != match))
                    throw new InvalidOperationException("규칙의 기기를 골라 주세요.");
                if (r.Kind == ScanRuleKind.FileName && (match.Length is > 40 or 0))
                    throw new InvalidOperationException("파일 이름 앞부분을 40자 안으로 적어 주세요.");
                kept.Add(new ScanRule(r.Kind, match, r.Assignee));
            }
            _config.Rules = kept;
            SaveConfig();
        }
    }

    // ── FTP 받기 ──

    private async Task EnsureFtpAsync()
    {
        // Waits on _stopping, so a call after shutdown throws instead of reopening the port.
        await _ftpGate.WaitAsync(_stopping);
        try
        {
            int port;
            bool want;
            // Config and host status are read under _gate; the receiver is then changed outside
            // it, guarded only by _ftpGate.
            lock (_gate)
            {
                port = _config.Port;
                want = _config.Enabled && IsHost && Company.PaidFeature() == null;
            }
            // 포트·설정이 바뀌었거나, 받는 사람이 바뀌어 들어야 하는 PC 가 바뀌었으면 문을 닫고 다시 만든다
            if (_ftp != null && (!want || _ftp.Port != port))
            { await _ftp.DisposeAsync(); _ftp = null; }
            if (!want) { _problem = null; return; }
            // Already running on the wanted port, so nothing changes; a port change was disposed
            // just above and falls through to a new receiver.
            if (_ftp != null) return;
            // The anonymous flag is passed as a lambda read under _gate each time, so toggling it
            // takes effect without a restart.
            var receiver = new FtpReceiver(port, Path.Combine(Dir, "part"), Login, () =>
            {
                lock (_gate) return _config.AllowAnonymous;
            }, OnReceivedAsync, _log);
            try
            {
                receiver.Start();
                _ftp = receiver;
                _problem = null;
                _log.LogInformation("스캔 받기(FTP) {Port} 포트에서 시작", port);
            }
            catch (SocketException)
            {
                // The port is busy: the failed receiver is disposed and _ftp stays null, so each
                // later pass retries and _problem shows the warning until one succeeds.
                await receiver.DisposeAsync();
                _problem = $"{port}번 포트를 열 수 없습니다. 이 PC 의 다른 프로그램(FTP 서버 등)이 쓰고 있을 수 있습니다. 포트를 바꿔 보세요.";
            }
        }
        finally { _ftpGate.Release(); }
    }

    /// <summary>사용자 이름으로 전용 계정을 찾는다. 비번은 상수 시간 비교.</summary>
    private ScanDevice? Login(string user, string password)
    {
        lock (_gate)
        {
            // The user name match ignores case; the password is compared byte for byte as UTF-8.
            // An unknown user or a mismatch returns null.
            var d = _config.Devices.FirstOrDefault(x => string.Equals(x.User, user, StringComparison.OrdinalIgnoreCase));
            if (d == null) return null;
            return CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.UTF8.GetBytes(d.Password), System.Text.Encoding.UTF8.GetBytes(password)) ? d : null;
        }
    }

    /// <summary>경로·제어 문자 걷어내기 (보내는 쪽이 비워 보낼 수도 있다).</summary>
    public static string CleanName(string name)
    {
        // Backslashes become slashes so only the last path segment survives; invalid file-name
        // characters are dropped, then spaces and trailing dots are trimmed. Example:
        // "C:\scans\..\doc?.pdf " → "doc?.pdf " → "doc.pdf".
        var n = new string(Path.GetFileName(name.Replace('\\', '/').Split('/').Last())
            .Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray()).Trim().TrimEnd('.');
        // Longer names keep their extension and cut the stem so the total is 120: a 130-character
        // name ending in ".pdf" keeps 116 stem characters plus ".pdf".
        if (n.Length > 120) n = Path.GetFileNameWithoutExtension(n)[..(120 - Path.GetExtension(n).Length)] + Path.GetExtension(n);
        // An empty result gets a timestamped .pdf name built from local time.
        return n.Length == 0 ? $"스캔_{DateTime.Now:yyyyMMdd_HHmmss}.pdf" : n;
    }

    private async Task OnReceivedAsync(FtpUpload u)
    {
        // An upload that arrives while not joined or not host is discarded rather than stored.
        if (Company.State != CompanyState.InFam || !IsHost) { File.Delete(u.TempPath); return; }
        Directory.CreateDirectory(InboxDir);
        // The stored name is "scan-" plus 16 hex characters, never the sender's name, so uploads
        // cannot collide or escape the inbox. ReceiveAssigned checks this exact shape.
        var id = "scan-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
        var path = Path.Combine(InboxDir, id);
        File.Move(u.TempPath, path);
        string sha;
        await using (var fs = File.OpenRead(path))
            sha = Convert.ToHexStringLower(await SHA256.HashDataAsync(fs, _stopping));
        var source = u.Account?.Name ?? $"이름 없이 받음 ({u.Remote})";
        var item = new ScanItem(id, CleanName(u.FileName), u.Size, sha, source, DateTimeOffset.UtcNow);
        ScanRule? rule;
        lock (_gate)
        {
            // The item is saved before routing, so it stays in the list even if the later
            // assignment fails.
            _items.Add(item);
            SaveItems();
            // Device rules match the uploading account's id; an anonymous upload has no account
            // and matches only file-name rules, by prefix ignoring case.
            rule = _config.Rules.FirstOrDefault(r => r.Kind switch
            {
                ScanRuleKind.Device => u.Account?.Id == r.Match,
                _ => item.FileName.StartsWith(r.Match, StringComparison.OrdinalIgnoreCase),
            });
        }
        var me = Me();
        _audit.Add(me.DeviceId, source, "scan-receive", $"{item.FileName} · {source}", item.Size);
        _log.LogInformation("스캔 받음 {Name} ({Source})", item.FileName, source);
        // 규칙 자동 배분 — 맡을 사람이 회사에서 빠져 있으면 일단 받는 사람에게 남겨 둔다
        if (rule != null && Company.Policy!.Devices.Any(d => d.DeviceId == rule.Assignee && !d.Revoked))
        {
            string by;
            lock (_gate)
                by = rule.Kind == ScanRuleKind.Device
                    ? $"기기 '{_config.Devices.FirstOrDefault(d => d.Id == rule.Match)?.Name}'" :
                    $"파일 이름 '{rule.Match}…'";
            // The label recorded as AssignedBy is "규칙", and the rule text describes which rule
            // matched, for the audit entry.
            await AssignAsync(id, rule.Assignee, "규칙", by);
        }
    }

    // ── 배분 · 완료 · 삭제 ──

    /// <summary>맡을 사람을 정한다 (null 이면 나에게 남겨 둔다). 받은 사람에게도 보낸다.</summary>
    public async Task AssignAsync(string id, string? assignee, string? by = null, string? rule = null)
    {
        // A null assignee returns the item to Unassigned. Assigning to the same person returns
        // early, so repeated calls add no audit entry or message.
        RequireHost();
        var me = Me();
        PolicyDevice? a = null;
        if (assignee != null)
            a = Company.Policy!.Devices.FirstOrDefault(d => d.DeviceId == assignee && !d.Revoked)
                ?? throw new InvalidOperationException("맡을 사람을 찾을 수 없습니다.");
        ScanItem item;
        lock (_gate)
        {
            var idx = _items.FindIndex(x => x.Id == id && x.DeletedAt == null);
            if (idx < 0) throw new InvalidOperationException("문서를 찾을 수 없습니다.");
            if (_items[idx].Assignee == assignee) return;
            // A new assignment clears Delivered and DoneAt, so the next sync pushes it again and
            // an earlier completion is forgotten.
            _items[idx] = _items[idx] with
            {
                State = a == null ? ScanState.Unassigned : ScanState.Assigned,
                Assignee = a?.DeviceId, AssigneeName = a?.UserName,
                AssignedAt = a == null ? null : DateTimeOffset.UtcNow,
                AssignedBy = a == null ? null : by ?? me.UserName, Delivered = false, DoneAt = null, Rule = rule,
            };
            item = _items[idx];
            SaveItems();
        }
        // Unassigning only saves; nothing is audited or sent.
        if (a == null) return;
        _audit.Add(me.DeviceId, by ?? me.UserName, "scan-assign",
            $"{item.FileName} → {a.UserName}{(rule == null ? "" : $" (규칙: {rule})")}", item.Size);
        if (a.DeviceId == me.DeviceId)
        {
            // When the host assigns to itself, the copy is written straight into mine via
            // ReceiveAssigned, which disposes the stream, and the item is marked delivered without
            // any network step.
            ReceiveAssigned(Wire(item), me, File.OpenRead(Path.Combine(InboxDir, id)));
            MarkDelivered(id);
            return;
        }
        // Otherwise a message is queued and delivery attempted; SyncAsync then posts the
        // assignment. If the peer is offline, Delivered stays false and later loop passes retry.
        _messages.AddOutgoing(a.DeviceId,
            $"[스캔 문서가 도착했습니다] {item.FileName}\n{item.Source} · {item.ReceivedAt.ToLocalTime():M월 d일 HH:mm} 받음\nSyvenia › 받은 문서함에서 열 수 있습니다.");
        await _peers.DeliverAsync(a.DeviceId, _stopping);
        await SyncAsync(_stopping);
    }

    public void SetDone(string id)
    {
        RequireHost();
        lock (_gate)
        {
            var idx = _items.FindIndex(x => x.Id == id && x.DeletedAt == null);
            if (idx < 0) throw new InvalidOperationException("문서를 찾을 수 없습니다.");
            // Toggles: a done item goes back to Assigned or Unassigned depending on whether it has
            // an assignee, and DoneAt is cleared.
            var toDone = _items[idx].State != ScanState.Done;
            _items[idx] = _items[idx] with
            {
                State = toDone ? ScanState.Done : _items[idx].Assignee == null ? ScanState.Unassigned : ScanState.Assigned,
                DoneAt = toDone ? DateTimeOffset.UtcNow : null,
            };
            SaveItems();
        }
    }

    public void Delete(string id, string by)
    {
        RequireHost();
        ScanItem item;
        lock (_gate)
        {
            var idx = _items.FindIndex(x => x.Id == id && x.DeletedAt == null);
            if (idx < 0) throw new InvalidOperationException("문서를 찾을 수 없습니다.");
            // Soft delete: only DeletedAt is set and the file stays in the inbox. Trashed items
            // are skipped by sync and by OpenForAssignee, and Restore clears the mark.
            item = _items[idx] = _items[idx] with { DeletedAt = DateTimeOffset.UtcNow };
            SaveItems();
        }
        _audit.Add(Me().DeviceId, by, "scan-delete", $"{item.FileName} · {item.Source}", item.Size);
    }

    /// <summary>휴지통에서 문서를 복원한다.</summary>
    public void Restore(string id)
    {
        RequireHost();
        lock (_gate)
        {
            var idx = _items.FindIndex(x => x.Id == id && x.DeletedAt != null);
            if (idx < 0) throw new InvalidOperationException("휴지통에서 문서를 찾을 수 없습니다.");
            _items[idx] = _items[idx] with { DeletedAt = null };
            SaveItems();
        }
    }

    /// <summary>기간이 지난 휴지통 문서를 영구 삭제한다.</summary>
    private void Purge()
    {
        // A missing or non-numeric variable gives 0.
        var shift = int.TryParse(Environment.GetEnvironmentVariable("SYVENIA_TRASH_SHIFT_DAYS"), out var s) ? s : 0;
        // limit = now + shift − 30 days. With shift 0, an item deleted 31 days ago is purged. With
        // shift 30, limit is now, so all trash is purged.
        var limit = DateTimeOffset.UtcNow.AddDays(shift - TrashDays);
        // Automatic purges record an empty device id; TrashEmpty records the host's own id.
        Destroy(i => i.DeletedAt is { } t && t < limit, "", "Syvenia 자동",
            $"보관 기간 만료 (휴지통 {TrashDays}일 지남)");
    }

    /// <summary>휴지통 문서를 한 번에 영구 삭제한다.</summary>
    public int TrashEmpty(string by)
    {
        RequireHost();
        return Destroy(i => i.DeletedAt != null, Me().DeviceId, by, "관리자가 [휴지통 비우기]");
    }

    /// <summary>
    /// 고른 문서를 목록에서 빼고 원본을 shred 폴더로 옮긴 뒤 파기 기록을 시작한다.
    /// 옮기지 못한 문서는 목록에 남겨 두고 다음 주기에 다시 한다.
    /// </summary>
    private int Destroy(Func<ScanItem, bool> pick, string deviceId, string by, string reason)
    {
        // Each entry pairs a removed item with its shred path, or "" when the original file was
        // already gone.
        var did = new List<(ScanItem item, string paths)>();
        lock (_gate)
        {
            var doomed = _items.Where(pick).ToList();
            if (doomed.Count == 0) return 0;
            var keep = Path.Combine(Dir, "shred");
            Directory.CreateDirectory(keep);
            foreach (var item in doomed)
            {
                var paths = Path.Combine(keep, DestroyLog.NewId());
                try
                {
                    var src = Path.Combine(InboxDir, item.Id);
                    if (File.Exists(src)) File.Move(src, paths);
                    else paths = "";
                }
                catch (IOException) { continue; }   // 쓰는 중 — 다음 주기에 다시 한다
                _items.Remove(item);
                did.Add((item, paths));
            }
            SaveItems();
        }
        // Destruction records are started after the lock is released, once per removed item.
        foreach (var (item, paths) in did)
            _destroy.Start("받은 문서함 휴지통", item.FileName, $"받은 문서함 (보낸 기기: {item.Source}, 받은 때 {item.ReceivedAt.ToLocalTime():yyyy-MM-dd HH:mm})", false, 1, item.Size, deviceId, by, reason, paths);
        return did.Count;
    }

    // ── 열람 ──

    /// <summary>받은 문서 원본을 연다.</summary>
    public FileStream OpenRead(string id, bool mine)
    {
        lock (_gate)
        {
            // A mine copy can be opened only once its download has finished.
            if (mine)
            {
                var m = _mine.FirstOrDefault(x => x.Id == id) ?? throw new InvalidOperationException("문서를 찾을 수 없습니다.");
                if (!m.Downloaded) throw new InvalidOperationException("아직 받는 중입니다. 받는 PC 가 켜져 있는지 확인해 주세요.");
            }
            else
            {
                // Host documents can be opened only on the host. Trashed items still pass this
                // check.
                RequireHost();
                if (_items.All(x => x.Id != id)) throw new InvalidOperationException("문서를 찾을 수 없습니다.");
            }
        }
        // The stream is opened after the lock is released; the caller disposes it.
        return new FileStream(Path.Combine(mine ? MineDir : InboxDir, id), FileMode.Open, FileAccess.Read,
            FileShare.Read, 256 * 1024, useAsync: true);
    }

    /// <summary>미리보기 — PDF 는 첫 쪽, 그림은 그대로 (640px, JPEG base64).</summary>
    public async Task<string?> PreviewAsync(string id, bool mine)
    {
        // An unknown id yields "" and thus no extension, so it returns null before any file
        // access.
        var ext = Path.GetExtension(NameOfItem(id, mine)).ToLowerInvariant();
        if (ext is not (".pdf" or ".png" or ".jpg" or ".bmp" or ".gif" or ".tif" or ".jpeg" or ".tiff")) return null;
        // Opening and disposing runs OpenRead's checks; its exceptions are outside the try and
        // reach the caller.
        await using (OpenRead(id, mine)) { }   // 권한·존재 확인
        var path = Path.Combine(mine ? MineDir : InboxDir, id);
        try
        {
            System.Drawing.Bitmap bmp;
            if (ext == ".pdf")
            {
                // Windows 내장 PDF 엔진
                var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
                // Only the first page is rendered, at 640 pixels wide; a PDF with no pages gives
                // no preview.
                var doc = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file);
                if (doc.PageCount == 0) return null;
                using var page = doc.GetPage(0);
                using var s = new Windows.Storage.Streams.InMemoryRandomAccessStream();
                await page.RenderToStreamAsync(s, new Windows.Data.Pdf.PdfPageRenderOptions { DestinationWidth = 640 });
                await using var rs = s.AsStreamForRead();
                using var src = new System.Drawing.Bitmap(rs);
                bmp = new System.Drawing.Bitmap(src);
            }
            else
            {
                using var img = System.Drawing.Image.FromFile(path);
                // Images are scaled to 640 wide, keeping the aspect ratio, with at least 1 pixel
                // each way: 2480×3508 gives 3508×640/2480 = 905.3 → 905.
                bmp = new System.Drawing.Bitmap(img, 640, Math.Max(1, (int)(img.Height * 640.0 / Math.Max(1, img.Width))));
            }
            using (bmp)
            using (var ms = new MemoryStream())
            {
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                return Convert.ToBase64String(ms.ToArray());
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogDebug(ex, "미리보기 실패 {Id}", id);
            return null;
        }
    }

    public string NameOfItem(string id, bool mine)
    {
        lock (_gate)
        {
            return (mine ? _mine.FirstOrDefault(x => x.Id == id)?.FileName : _items.FirstOrDefault(x => x.Id == id)?.FileName) ?? "";
        }
    }

    /// <summary>받은 사람이 이 문서를 저장해 둔 위치.</summary>
    public void MarkSaved(string id, string path)
    {
        lock (_gate)
        {
            var idx = _mine.FindIndex(x => x.Id == id);
            // An unknown id is ignored without an error.
            if (idx >= 0) { _mine[idx] = _mine[idx] with { SavedPath = path }; SaveMine(); }
        }
    }

    /// <summary>내가 처리했다고 표시한다 (받은 문서함 PC 로도 보낸다). 다시 대기 중으로 되돌릴 수도 있다.</summary>
    public void MineDone(string id)
    {
        lock (_gate)
        {
            var idx = _mine.FindIndex(x => x.Id == id);
            if (idx < 0) throw new InvalidOperationException("문서를 찾을 수 없습니다.");
            // Marking done clears DoneSent so the next sync reports it to the host. Undoing sets
            // DoneSent, so nothing is sent for the undo.
            _mine[idx] = _mine[idx].Done
                ? _mine[idx] with { Done = false, DoneSent = true }
                : _mine[idx] with { Done = true, DoneSent = false };
            SaveMine();
        }
        // Not awaited: if a pass is already running this call returns at once, and a later loop
        // pass reports it.
        _ = SyncAsync(_stopping);
    }

    /// <summary>내게 온 문서를 목록과 파일에서 지운다.</summary>
    public void MineDelete(string id)
    {
        lock (_gate)
        {
            if (_mine.RemoveAll(x => x.Id == id) == 0) throw new InvalidOperationException("문서를 찾을 수 없습니다.");
            // A failed file delete is ignored; the list entry is still removed.
            try { File.Delete(Path.Combine(MineDir, id)); } catch (IOException) { }
            SaveMine();
        }
    }

    public bool HasMine(string id) { lock (_gate) return _mine.Any(x => x.Id == id); }

    /// <summary>받은 배분(경량 사본) — 받은 문서함 관리자에게서 온다. body 가 있으면 바로 저장한다.</summary>
    public string? ReceiveAssigned(ScanAssignedWire w, PolicyDevice from, Stream? body = null)
    {
        using (body)
        {
            // Only the current host may send assignments. A string return is the refusal message;
            // null means accepted.
            if (Host()?.DeviceId != from.DeviceId) return "받은 문서함 PC 가 아닙니다.";
            // The id must be "scan-" plus 16 hex digits (21 characters) and the hash 64
            // characters, the same shape OnReceivedAsync creates, so the id is a safe file name in
            // MineDir.
            if (!w.Id.StartsWith("scan-") || w.Id.Length != 5 + 16 || !w.Id[5..].All(char.IsAsciiHexDigit)
                || w.Sha256.Length != 64)
                return "형식이 올바르지 않습니다.";
            lock (_gate)
            {
                var idx = _mine.FindIndex(x => x.Id == w.Id);
                var m = new ScanMine(w.Id, CleanName(w.FileName), w.Size, w.Sha256,
                    (w.Source ?? "").Trim() is var s && s.Length > 0 ? s[..Math.Min(s.Length, 60)] : "복합기",
                    w.ReceivedAt, from.DeviceId, from.UserName, w.AssignedAt);
                // A repeat of a known id refreshes AssignedAt and clears Done, keeping the
                // existing copy; any body sent is not written.
                if (idx >= 0) { _mine[idx] = _mine[idx] with { AssignedAt = w.AssignedAt, Done = false }; SaveMine(); return null; }
                // With a body the copy is written at once and flagged downloaded; without one the
                // entry waits for DownloadAsync.
                if (body != null)
                {
                    Directory.CreateDirectory(MineDir);
                    using var f = File.Create(Path.Combine(MineDir, w.Id));
                    body.CopyTo(f);
                    m = m with { Downloaded = true };
                }
                _mine.Add(m);
                SaveMine();
            }
            // 몸통 없이 온 건 바로 끌어온다 (꺼져 있었으면 나중에 올라오는 루프가 받는다)
            if (body == null) _ = SyncAsync(_stopping);
            return null;
        }
    }

    /// <summary>맡은 사람이 문서를 달라고 온다 (본체는 받은 문서함 관리자를 거친다).</summary>
    public FileStream? OpenForAssignee(string id, PolicyDevice from)
    {
        // Serves the file only from the host, and only for a non-trashed item currently assigned
        // to the asking device; otherwise null. The caller disposes the stream.
        lock (_gate)
            if (!IsHost || _items.All(x => x.Id != id || x.Assignee != from.DeviceId || x.DeletedAt != null))
                return null;
        return File.OpenRead(Path.Combine(InboxDir, id));
    }

    /// <summary>받은 사람 PC 에서 온 완료 표시.</summary>
    public bool DoneFrom(string id, PolicyDevice from)
    {
        lock (_gate)
        {
            // Matches on id and current assignee, so a report from a PC no longer assigned returns
            // false.
            var idx = _items.FindIndex(x => x.Id == id && x.Assignee == from.DeviceId);
            if (idx < 0) return false;
            _items[idx] = _items[idx] with { State = ScanState.Done, DoneAt = DateTimeOffset.UtcNow };
            SaveItems();
            return true;
        }
    }

    // ── 내보내기 · 가져오기 ──

    private static ScanAssignedWire Wire(ScanItem i) =>
        new(i.Id, i.FileName, i.Size, i.Sha256, i.Source, i.ReceivedAt, i.AssignedAt ?? DateTimeOffset.UtcNow);

    private void MarkDelivered(string id)
    {
        lock (_gate)
        {
            var idx = _items.FindIndex(x => x.Id == id);
            if (idx >= 0) { _items[idx] = _items[idx] with { Delivered = true }; SaveItems(); }
        }
    }

    /// <summary>보낼 것·가져올 것을 한 바퀴 처리한다. 도착 신호에도 바로 부른다.</summary>
    public async Task SyncAsync(CancellationToken ct)
    {
        if (Company.State != CompanyState.InFam || Company.PaidFeature() != null) return;
        // WaitAsync(0) does not wait: an overlapping call returns at once instead of queueing.
        if (!await _syncGate.WaitAsync(0, CancellationToken.None)) return;   // 이미 도는 중
        try
        {
            List<ScanItem> send;
            List<ScanMine> pull, done;
            lock (_gate)
            {
                // Lists are copied under the lock so network calls run without it. Only the host
                // pushes undelivered, non-trashed assignments; every PC pulls missing copies and
                // reports completions.
                send = IsHost ? _items.Where(i => i.Assignee != null && !i.Delivered && i.DeletedAt == null).ToList() : [];
                pull = _mine.Where(m => !m.Downloaded).ToList();
                done = _mine.Where(m => m.Done && !m.DoneSent).ToList();
            }
            foreach (var item in send)
                if (await PostAsync(item.Assignee!, "/p2p/scan/assigned", Wire(item), ct)) MarkDelivered(item.Id);
            foreach (var m in pull) await DownloadAsync(m, ct);
            foreach (var m in done)
            {
                var ok = true;
                // When this PC is the host that assigned the document, the completion is applied
                // locally through DoneFrom.
                if (m.FromDevice == Company.File?.DeviceId) DoneFrom(m.Id, Me());   // 내가 받은 문서함 PC 면 바로 처리
                else ok = await PostAsync(m.FromDevice, "/p2p/scan/done", new ScanIdWire(m.Id), ct);
                // DoneSent is set only after success, so failed reports stay pending and are
                // retried on later passes.
                if (ok) lock (_gate)
                {
                    var idx = _mine.FindIndex(x => x.Id == m.Id);
                    if (idx >= 0) { _mine[idx] = _mine[idx] with { DoneSent = true }; SaveMine(); }
                }
            }
        }
        finally { _syncGate.Release(); }
    }

    private async Task<bool> PostAsync(string device, string path, object body, CancellationToken ct)
    {
        try
        {
            using var res = await _peers.PeerRequestAsync(device, HttpMethod.Post, path, JsonContent.Create(body, options: Signing.Json), ct, false);
            // Network, timeout, I/O and invalid-operation failures all become false, so callers
            // leave the work pending for a later pass.
            return res.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or InvalidOperationException)
        { return false; }
    }

    private async Task DownloadAsync(ScanMine m, CancellationToken ct)
    {
        Directory.CreateDirectory(MineDir);
        // Data goes to a ".part" file first, so a half-written download never sits under the final
        // name that OpenRead uses.
        var part = Path.Combine(MineDir, m.Id + ".part");
        try
        {
            using var res = await _peers.PeerRequestAsync(m.FromDevice, HttpMethod.Get,
                "/p2p/scan/file?id=" + Uri.EscapeDataString(m.Id), null, ct, true);
            // A non-success status returns quietly; the entry stays undownloaded and is retried.
            if (!res.IsSuccessStatusCode) return;
            await using var body = await res.Content.ReadAsStreamAsync(ct);
            string sha;
            await using (var dst = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 256 * 1024, useAsync: true))
            using (var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buf = new byte[256 * 1024];
                int r;
                // Hashes and writes the same chunks in one pass, 256 KiB at a time.
                while ((r = await body.ReadAsync(buf, ct)) > 0)
                {
                    h.AppendData(buf, 0, r);
                    await dst.WriteAsync(buf.AsMemory(0, r), ct);
                }
                sha = Convert.ToHexStringLower(h.GetHashAndReset());
            }
            // A hash mismatch discards the data and leaves Downloaded false, so the next pass
            // downloads again.
            if (sha != m.Sha256) { File.Delete(part); _log.LogWarning("스캔 문서 해시가 달라 버림 {Name}", m.FileName); return; }
            // Only a verified file replaces the final name, and only then is the entry flagged
            // downloaded.
            File.Move(part, Path.Combine(MineDir, m.Id), overwrite: true);
            lock (_gate)
            {
                var idx = _mine.FindIndex(x => x.Id == m.Id);
                if (idx >= 0) { _mine[idx] = _mine[idx] with { Downloaded = true }; SaveMine(); }
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or InvalidOperationException)
        { try { File.Delete(part); } catch (IOException) { } }
    }

    // ── 저장 ──

    private void SaveConfig() { try { JsonFile.Save(ConfigPath, _config); } catch (IOException ex) { _log.LogWarning(ex, "스캔 설정 저장 실패"); } }
    /// <summary>
    /// Each save rewrites the whole file, and every call is made while holding _gate. An I/O error
    /// is logged as a warning while memory keeps the change, which is written again on the next
    /// save.
    /// </summary>
    private void SaveItems() { try { JsonFile.Save(ItemsPath, _items); } catch (IOException ex) { _log.LogWarning(ex, "받은 문서함 저장 실패"); } }
    private void SaveMine() { try { JsonFile.Save(MinePath, _mine); } catch (IOException ex) { _log.LogWarning(ex, "내게 온 문서 저장 실패"); } }
}
