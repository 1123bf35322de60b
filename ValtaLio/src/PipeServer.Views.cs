/*
 * The views and small steps that the command cases call by name: the company, message and access
 * rule views, the audit line for permission changes, sending a message, the destruction log, the
 * work report and the evidence of a management plan period. Each reads the same objects as the
 * cases; the destruction log, and the work report for an admin, gather from the company's PCs.
 */
using System.IO.Pipes;
using Syvenia.Core;
using ValtaLio.Audit;
using ValtaLio.Messages;
using ValtaLio.Net;

namespace ValtaLio;

public sealed partial class PipeServer
{
    /// <summary>이 PC 에서 일하는 사람 — 기록과 작업의 주인 이름.</summary>
    private string Me() => company.File?.DeviceId is { } id ? company.NameOf(id) ?? company.File.UserName : "";

    /// <summary>권한이 바뀐 일을 이 PC 의 접근 기록에 남긴다.</summary>
    private void Perm(string action, string text) => access.Add(company.File?.DeviceId ?? "", Me(), action, text, 0L);

    /// <summary>
    /// Each device id is shown by its user name from the policy, or as the raw id when NameOf finds
    /// none; for example, ["a1","b2"] with only a1 known as Kim gives "Kim, b2".
    /// </summary>
    private string Names(IEnumerable<string> devices) => string.Join(", ", devices.Select(d => company.NameOf(d) ?? d));

    /// <summary>
    /// Company visibility reads as the whole company and Selected lists device names then team
    /// names, each falling back to its id; any other visibility reads as only me. Null allowed
    /// lists count as empty.
    /// </summary>
    private string Scope(ShareEntry e) => e.Visibility switch
    {
        ShareVisibility.Company => "회사 전체",
        ShareVisibility.Selected => "고른 사람·팀: " + string.Join(", ", [.. (e.AllowedDevices ?? []).Select(d => company.NameOf(d) ?? d),
            .. (e.AllowedTeams ?? []).Select(t => company.Policy?.Teams?.FirstOrDefault(x => x.Id == t)?.Name ?? t)]),
        _ => "나만",
    };

    /// <summary>
    /// True only when one check item matches both the key and the level.
    /// </summary>
    private static bool Pc(PcCheck c, string key, string level) => c.Items.Any(i => i.Key == key && i.Level == level);

    private CompanyView CompanyView()
    {
        var f = company.File;
        // Peers and licence usage are filled in only when the state is InCompany; otherwise the
        // view gets an empty peer list and null usage.
        var member = company.State == CompanyState.InCompany;
        // The company name from the signed policy wins over the one stored in the file, and the
        // version is 0 when there is no policy.
        return new CompanyView(company.State, company.Policy?.CompanyName ?? f?.CompanyName, f?.DeviceId, f?.DeviceName, f?.UserName,
            company.IsAdmin, company.Policy?.Version ?? 0, member ? network.Peers() : [],
            company.PendingRequests().Select(r => new JoinRequestView(r.DeviceId, r.DeviceName, r.UserName, r.Address, r.RequestedAt)).ToList(),
            PeerNetwork.LocalAddresses(), company.JoinMessage, member ? company.Usage() : null, company.Policy?.Teams);
    }

    private AccessRulesView AccessRulesView()
    {
        var r = company.Rules;
        // The Business reason is passed as is, so it is null when Business features are allowed.
        return new AccessRulesView(r.Usb, r.UsbAllowed ?? [], network.Peers(), company.BusinessFeature()!,
            r.PrintMark, r.PrintLogAll, r.LogonLog);
    }

    /// <summary>대화 목록(방 먼저, 최근 순)과 고른 대화의 쪽지들.</summary>
    private MessagesView MessagesView(string? current)
    {
        // File is read without a null check, so this view expects the PC to have a company file.
        var self = company.File.DeviceId;
        var summary = messages.Summary();
        // A conversation with no summary entry gets 0 unread and no last message.
        ConversationView Of(string id, string name, string user, bool online, bool room, List<string>? members) =>
            summary.TryGetValue(id, out var s)
                ? new(id, name, user, online, s.Unread, s.Last.View(), room, members)
                : new(id, name, user, online, 0, null, room, members);
        // Direct conversations cover every peer but this PC, and rooms cover only those listing
        // this device as a member; rooms are always marked online and show member names as their
        // user text.
        var list = network.Peers().Where(p => !p.IsSelf).Select(p => Of(p.DeviceId, p.Name, p.UserName, p.Online, false, null))
            .Concat(messages.Rooms().Where(r => r.Members.Contains(self)).Select(r => Of(r.Id, r.Name, Names(r.Members), true, true, r.Members)))
            .OrderBy(RoomFirst).ThenByDescending(When).ToList();
        // With no conversation chosen, the thread is empty and no receipts are looked up.
        var thread = current is null ? [] : messages.Thread(current);
        // Receipts are fetched only for thread messages that IsOut selects, keyed by message id.
        var receipts = messages.Receipts(thread.Where(IsOut).Select(MidOf));
        // A message with no receipts gets zero counts and null UnreadNames.
        var views = thread.Select(m => m.View() with
        {
            SenderName = m.Sender is { } who ? NameOf(who) : null,
            Recipients = receipts.GetValueOrDefault(m.Id)?.Count ?? 0,
            DeliveredCount = receipts.GetValueOrDefault(m.Id)?.Count(Arrived) ?? 0,
            ReadCount = receipts.GetValueOrDefault(m.Id)?.Count(r => r.ReadAt.HasValue) ?? 0,
            UnreadNames = receipts.GetValueOrDefault(m.Id)?.Where(StillUnread).Select(r => NameOf(r.Device)).ToList(),
        }).ToList();
        // The notice time is the later of sent and nudged seconds; sent 100 and nudged 160 gives
        // 160. A missing room gives an empty room name, and a missing sender falls back to the
        // peer.
        var alert = messages.LatestUnreadNotice() is { } n
            ? new NoticeAlert(n.Id, n.Peer, messages.GetRoom(n.Peer)?.Name ?? "", NameOf(n.Sender ?? n.Peer), n.Text,
                DateTimeOffset.FromUnixTimeSeconds(Math.Max(n.SentAt, n.NudgedAt ?? 0)))
            : null;
        return new MessagesView(list, views, list.Sum(UnreadOf), current, alert);
    }

    /// <summary>쪽지를 보낼 편지함에 넣고 받는 PC(방이면 나를 뺀 사람 모두)에 보낸다.</summary>
    private async Task<IpcResponse> SendAsync(SendMessageArgs a, string text, Room? room, PolicyDevice? to, string? fileName,
        long fileSize, string? fileToken, string self, CancellationToken ct)
    {
        // A room message is stored once for the room; a direct message is stored for the single
        // recipient.
        if (room is not null) messages.AddOutgoingRoom(room, self, text, fileName, fileSize, fileToken, a.Notice);
        else messages.AddOutgoing(to!.DeviceId, text, fileName, fileSize, fileToken);
        // Targets are every room member except this PC, or only the recipient. Deliveries are
        // awaited one after another, so a slow PC delays the rest.
        foreach (var device in room?.Members.Where(d => d != self) ?? [to!.DeviceId])
            await network.DeliverAsync(device, ct);
        return Data(MessagesView(a.ToDeviceId));
    }

    /// <summary>복구 연습 파일을 호출한 사람으로 만든다. 되살릴 파일이 없으면 (null, null).</summary>
    private static (FileStream? Target, string? Path) OpenDrillTarget(NamedPipeServerStream pipe, string folder, string? rel)
    {
        if (rel is null) return (null, null);
        // Only the file name part of rel is kept, so "docs/a.txt" becomes "a.txt" after the local
        // time stamp.
        var path = Path.Combine(folder, "복구 연습 " + DateTime.Now.ToString("yyyyMMdd-HHmmss") + " " + Path.GetFileName(rel));
        (FileStream? Target, Exception? Err) opened = (null, null);
        // The folder and file are made under the pipe client's identity. CreateNew refuses a name
        // that already exists.
        pipe.RunAsClient(() => opened = EnsureFolder(folder) ? OpenTarget(path, FileMode.CreateNew) : (null, null));
        // The open error's message, when there is one, is added to the thrown text.
        return opened.Target is { } target ? (target, path)
            : throw new InvalidOperationException("복구할 폴더에 파일을 만들 수 없습니다." + (opened.Err is { } e ? " " + e.Message : ""));
    }

    /// <summary>회사 PC 모두의 파기 기록 — days 가 0 이면 전부. 답하지 않은 PC 는 MissingPcs.</summary>
    private Task<DestroyView> DestroyViewAsync(int days, CancellationToken ct) =>
        destroy.CompanyAsync(network, company.Policy!.Devices.First(d => d.DeviceId == company.File.DeviceId).Name, days, ct);

    /// <summary>근무 기록 — 관리자는 회사 PC 모두에서 모으고, 아니면 이 PC 에 쌓인 것.</summary>
    private async Task<WorkReport> WorkReportAsync(WorkQuery q, bool admin, CancellationToken ct)
    {
        // Recording counts as on only when the company rule is set and the paid-plan check passes.
        var enabled = company.Rules.WorkLog && company.PaidFeature() is null;
        var self = company.Policy!.Devices.First(d => d.DeviceId == company.File.DeviceId);
        // A licence reason takes precedence over the rule being off.
        var notice = company.PaidFeature() ?? (enabled ? null : "회사에서 근무 기록을 켜지 않았습니다.");
        // Company-wide gathering needs both the caller's admin flag and this PC holding the CA
        // key.
        var all = admin && company.IsAdmin;
        List<WorkDay> days = [];
        List<string> missed = [];
        // The company-wide path fills both days and missed; the local path only fills days for
        // this PC's user and name.
        if (notice is null && all) (days, missed) = await workLog.CompanyAsync(network, q.From, q.To, self, ct);
        else if (notice is null) days = workLog.Query(q.From, q.To, self.UserName, self.Name);
        // When a notice is set, days and missed stay empty.
        return new WorkReport(enabled, all, days, missed, notice);
    }

    /// <summary>점검 기간의 근거 — 기간 안의 접근 기록, PC 점검 결과, 백업 상태.</summary>
    private async Task<PlanEvidence> PlanEvidenceAsync(PlanPeriod period, CancellationToken ct)
    {
        // Dates are parsed into local-offset times, and the end is pushed one day later so the To
        // date counts in full.
        var from = new DateTimeOffset(DateTime.Parse(period.From));
        var log = await network.CollectAccessAsync(access, from, ct, new DateTimeOffset(DateTime.Parse(period.To)).AddDays(1));
        var e = log.Entries;
        var facts = await PlanFactsAsync(ct);
        var assets = pcCheck.Assets();
        // Passing 0 days takes every destruction record.
        var destroyed = (await DestroyViewAsync(0, ct)).Items;
        // Each item shows its count with 건, is "ok" when the count is zero and otherwise takes the
        // given level, and keeps at most 20 detail lines.
        PlanEvidenceItem Item(string key, string title, int count, string level, string page, string? arg, IEnumerable<string> details) =>
            new(key, title, $"{count}건", count == 0 ? "ok" : level, page, arg ?? "", details.Take(20).ToList());
        var prints = e.Select(PrintRow).ToList();
        // The bulk print item counts user-day groups that pass BulkDay. The backup item counts 1
        // when a warning text exists and lists the warning and drill hint that are not empty. PCs
        // that did not answer the access collection are passed on as missing.
        return new PlanEvidence(period,
        [
            Item("perm", "권한 변경", e.Count(PermGrant), "look", "access", "perm",
                e.Where(PermGrant).OrderBy(PermAt).Select(x => $"{x.At.ToLocalTime():MM-dd} {x.UserName}: {x.Target}")),
            Item("usb", "USB 반출", e.Count(AccOut), "look", "access", "usb",
                e.Where(AccOut).OrderBy(AccOutAt).Select(x => $"{x.At.ToLocalTime():MM-dd} {x.UserName}: {x.Target}")),
            Item("print-after", "근무 시간 밖 인쇄", e.Count(x => AccPrn(x) && AccPrnAfter(x)), "look", "printers", null,
                e.Where(x => AccPrnOut(x) && AccPrnAfter(x)).OrderBy(AccPrnAfterAt).Select(x => $"{x.At.ToLocalTime():MM-dd HH:mm} {x.UserName}: {x.Target}")),
            Item("print-bulk", "하루 100장 넘는 인쇄", prints.Where(Printed).GroupBy(UserDay).Count(BulkDay), "look", "printers", null,
                prints.Where(Printed).GroupBy(UserDay).Where(BulkDay).Select(g => $"{g.Key.Item2:MM-dd} {g.Key.Item1}")),
            Item("destroy", "파기 확인 안 된 기록", destroyed.Count(Destroyable), "bad", "destroy", null,
                destroyed.Where(Destroyable).Select(x => $"{x.Name} ({x.State})")),
            Item("pc", "위험한 PC", assets.Count(HasDanger), "bad", "check", null, assets.Where(HasDanger).Select(DangerLine)),
            Item("backup", "백업 경고", facts.BackupWarning is { Length: > 0 } ? 1 : 0, "bad", "backup", null,
                new[] { facts.BackupWarning, facts.DrillHint }.Where(x => !string.IsNullOrEmpty(x))!),
        ], log.MissingPcs);
    }
}
