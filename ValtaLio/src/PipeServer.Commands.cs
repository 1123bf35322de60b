/*
 * Takes one parsed pipe request, runs the command it names, and turns the outcome into an
 * IpcResponse, either through Data with a refreshed view or through Fail with a user-facing
 * message. Most cases first run guards: the caller's Windows admin rights, whether this PC is the
 * company admin PC, company membership, and the paid tier. They then call the company, share,
 * message, space, backup, print, USB, scan, plan or report components. File and folder access for
 * the caller goes through pipe.RunAsClient, which impersonates the client, and the opened streams
 * are handed to those components. Longer copies run through BackgroundAsync, and the "job" command
 * later returns a job's result once its task has completed, or a running view until then.
 */
using System.IO;
using System.Globalization;
using System.IO.Pipes;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Syvenia.Core;
using ValtaLio.Audit;
using ValtaLio.Backup;
using ValtaLio.Messages;
using ValtaLio.Net;
using ValtaLio.Scan;
using ValtaLio.Space;

namespace ValtaLio;

public sealed partial class PipeServer : BackgroundService
{
    /// <summary>한 줄 요청 하나를 처리하고 응답을 돌려준다.</summary>
    private async Task<IpcResponse> HandleAsync(NamedPipeServerStream pipe, IpcRequest req, CancellationToken ct)
    {
        // Returned when CallerIsAdmin is false, meaning the client's token is not in the local
        // Administrators role. A non-elevated token of an admin user also reports false, which is
        // why the text asks the user to reopen the app with admin rights.
        const string NeedAdmin = "이 PC 의 관리자 권한이 필요합니다. Syvenia 을 ‘관리자 권한으로 다시 열기’로 연 뒤 해 주세요.";
        // Returned by commands that need CompanyState.InCompany before they touch policy, peers or
        // messages.
        const string NeedCompany = "먼저 회사를 만들거나 참가해 주세요.";

        // Impersonates the pipe client so that WindowsIdentity.GetCurrent reads the client's
        // token, not the service account's. The SID string is the owner key checked for jobs,
        // shares and backup folders. RunAsClient takes a delegate with no return value, so the
        // result comes back through the captured local. Each call impersonates again, so a case
        // that calls it twice does the work twice.
        string CallerSidOf()
        {
            if (!OperatingSystem.IsWindows()) return UnixCaller(pipe).Sid;
            string sid = "";
            pipe.RunAsClient(() =>
            {
                using var id = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
                sid = id.User!.Value;
            });
            return sid;
        }

        // Checks the Windows role of the desktop user on the other end of the pipe. This is
        // separate from AdminPc, which asks whether this machine holds the company admin role.
        // Several cases require both, and the order of the two checks decides which message a
        // caller sees when both fail.
        bool CallerIsAdmin()
        {
            if (!OperatingSystem.IsWindows()) return UnixCaller(pipe).Admin;
            var admin = false;
            pipe.RunAsClient(() =>
            {
                using var id = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
                admin = new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            });
            return admin;
        }

        (FileStream? Target, Exception? Error) CreateAsClient(string path, FileMode mode)
        {
            FileStream? target = null;
            Exception? error = null;
            pipe.RunAsClient(() =>
            {
                // Uses a 256 KiB buffer (262144 bytes) and asynchronous I/O for the long copies
                // that follow. FileShare.Read lets other programs read the file while it is still
                // being written.
                try { target = new FileStream(path, mode, FileAccess.Write, FileShare.Read, 262144, FileOptions.Asynchronous); }
                catch (Exception exc) { error = exc; }
            });
            return (target, error);
        }

        // Opens a source file for reading as the client. Any failure returns null and the reason
        // is dropped, so callers can show only a general message. FileShare.ReadWrite lets it open
        // a file that another program still has open for writing.
        FileStream? OpenAsClient(string path)
        {
            FileStream? src = null;
            pipe.RunAsClient(() =>
            {
                try { src = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 262144, FileOptions.Asynchronous); }
                catch (Exception) { }
            });
            return src;
        }

        // Writes a generated report as the client. It creates the parent folder first, then writes
        // UTF-8 text with a byte order mark (new UTF8Encoding(true)). It returns the exception
        // instead of throwing, and the report cases put its Message in the Fail text.
        Exception? WriteAsClient(string path, string text)
        {
            Exception? error = null;
            pipe.RunAsClient(() =>
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    File.WriteAllText(path, text, new UTF8Encoding(true));
                }
                catch (Exception exc) { error = exc; }
            });
            return error;
        }

        // Success response with the service state snapshot in the data slot, used after update and
        // license commands.
        IpcResponse Status() => new IpcResponse(true, null, state.Snapshot(), null, null);

        // True only when this machine is in a company and holds the admin role there. It says
        // nothing about the Windows rights of the person calling.
        bool AdminPc() => company.State == CompanyState.InCompany && company.IsAdmin;

        // 요청마다 호출자를 새로 채운다(이전 연결의 값이 남지 않게).
        CallerSid.Value = req.Command == "job" ? null : CallerSidOf();

        // Command names match exactly and case-sensitively, and anything unlisted falls to
        // default. Inside a case the guards run top to bottom, so the first failing guard decides
        // the message.
        switch (req.Command)
        {
            case "job":
            {
                // A missing Arg becomes an empty id, which is then treated like an unknown job.
                var job = jobs.Get(req.Arg ?? "");
                // A job with an OwnerSid can be read only by that SID, while a job without one can
                // be read by any caller. An unknown job and another user's job get the same
                // message. CallerSidOf is called here because CallerSid was left null for this
                // command.
                if (job is null || job.OwnerSid is { } owner && owner != CallerSidOf())
                    return Fail("작업을 찾을 수 없습니다. 서비스가 다시 시작되었다면 다시 해 주세요.");
                // Awaiting a completed task returns its stored response without waiting, and a
                // faulted task rethrows here. An unfinished job is reported through Running.
                return job.Task.IsCompleted ? await job.Task : Running(job);
            }
            case "status":
                return Status();
            // Any caller may ask for a check. It is refused only when update checking is set to
            // None.
            case "check-update":
                if (state.UpdateMode == UpdateMode.None) return Fail("업데이트 확인이 꺼져 있습니다.");
                updates.RequestCheck();
                return Status();
            case "install-update":
                // Installing needs Windows admin rights, while checking does not.
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                if (state.UpdateMode == UpdateMode.None) return Fail("업데이트 확인이 꺼져 있습니다.");
                updates.RequestInstall();
                return Status();
            case "set-update-mode":
            {
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                // Enum.TryParse is case-sensitive here and also accepts numeric strings. A null or
                // empty Arg fails and returns the unknown-mode message.
                if (!Enum.TryParse<UpdateMode>(req.Arg, out var mode)) return Fail("알 수 없는 업데이트 방식");
                state.SetUpdateMode(mode);
                // Turning checks on with any mode other than None requests a check at once, so the
                // status reflects the new mode soon.
                if (mode != UpdateMode.None) updates.RequestCheck();
                return Status();
            }
            case "set-license":
            {
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                // SetLicense returns an error string when it refuses the key and null when it
                // accepts it.
                if (state.SetLicense(req.Arg ?? "") is { } bad) return Fail(bad);
                // The policy broadcast is started and discarded, so the reply does not wait for
                // peers and broadcast errors do not reach this caller.
                if (company.State == CompanyState.InCompany) _ = network.BroadcastPolicyAsync();
                return Status();
            }
            case "company":
                // Any caller may read the company view, whatever their Windows rights.
                return Data(CompanyView());
            case "create-company":
            {
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                var args = Arg<CreateCompanyArgs>(req);
                if (string.IsNullOrWhiteSpace(args.CompanyName) || string.IsNullOrWhiteSpace(args.UserName))
                    return Fail("회사 이름과 내 이름을 적어 주세요.");
                // Both names are trimmed after the blank check, so "  A  " is stored as "A".
                company.CreateCompany(args.CompanyName.Trim(), args.UserName.Trim());
                // A license key already stored on this PC is carried into the new company, but
                // only when LicenseKey.TryParse accepts it.
                if (state.LocalLicenseKey is { } key && LicenseKey.TryParse(key, out _, out _))
                    company.SetLicense(key);
                return Data(CompanyView());
            }
            case "join-company":
            {
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                var args = Arg<JoinCompanyArgs>(req);
                if (string.IsNullOrWhiteSpace(args.Address) || string.IsNullOrWhiteSpace(args.UserName))
                    return Fail("관리자 PC 주소와 내 이름을 적어 주세요.");
                // Awaited before the view is built, so the returned view reflects whatever state
                // BeginAsync has set.
                await joiner.BeginAsync(args, ct);
                return Data(CompanyView());
            }
            case "create-invite":
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                // The invite is built from this PC's current local addresses, so an address change
                // later needs a new invite.
                return Data(company.CreateInvite(PeerNetwork.LocalAddresses()));
            case "approve":
            {
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                // Approve returns the approved request, whose user and device names go into the
                // perm-device audit line.
                var request = company.Approve(req.Arg ?? "");
                Perm("perm-device", $"PC 승인: {request.UserName} ({request.DeviceName})");
                _ = network.BroadcastPolicyAsync();
                return Data(CompanyView());
            }
            case "reject":
            {
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                // The pending request is looked up before Reject so its names are still available
                // for the audit line. If no request matches Arg, Reject still runs but nothing is
                // logged.
                var pending = company.PendingRequests().FirstOrDefault(r => r.DeviceId == req.Arg);
                company.Reject(req.Arg ?? "");
                if (pending is not null)
                    Perm("perm-device", $"참가 거절: {pending.UserName} ({pending.DeviceName})");
                return Data(CompanyView());
            }
            case "revoke":
            {
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                // The device is read from policy before Revoke for the same reason. Policy may be
                // null here, and then no audit line is written.
                var device = company.Policy?.Devices.FirstOrDefault(d => d.DeviceId == req.Arg);
                company.Revoke(req.Arg ?? "");
                if (device is not null)
                    Perm("perm-device", $"PC 차단: {device.UserName} ({device.Name})");
                _ = network.BroadcastPolicyAsync();
                return Data(CompanyView());
            }
            case "save-team":
            {
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                if (!AdminPc()) return Fail("팀은 관리자 PC 에서 정합니다.");
                if (company.PaidFeature() is { } paid) return Fail(paid);
                // SaveTeam returns the team before and after the save, with before null for a new
                // team.
                var (before, after) = company.SaveTeam(Arg<SaveTeamArgs>(req));
                // Picks one of three audit wordings. No previous team gives "created". A changed
                // name gives "renamed", with the old and new names. The same name gives "members
                // changed", listing the old and new members. For example, saving team "Sales"
                // under a new name "Sales 2" takes the middle wording.
                Perm("perm-team", before is null
                    ? $"팀 만들기: {after.Name} ({Names(after.Members)})"
                    : before.Name != after.Name
                        ? $"팀 바꾸기: {before.Name} → {after.Name} ({Names(after.Members)})"
                        : $"팀 구성원 바꾸기: {after.Name} ({Names(before.Members)} → {Names(after.Members)})");
                _ = network.BroadcastPolicyAsync();
                return Data(CompanyView());
            }
            case "delete-team":
            {
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                if (!AdminPc()) return Fail("팀은 관리자 PC 에서 정합니다.");
                // Unlike save-team, no paid-tier guard applies. DeleteTeam returns the removed
                // team so its name and members can be audited.
                var team = company.DeleteTeam(req.Arg ?? "");
                Perm("perm-team", $"팀 지우기: {team.Name} ({Names(team.Members)})");
                _ = network.BroadcastPolicyAsync();
                return Data(CompanyView());
            }
            case "add-peer":
            {
                // Only membership is needed, not Windows admin rights.
                if (company.State != CompanyState.InCompany) return Fail("먼저 회사에 참가해 주세요.");
                var address = (req.Arg ?? "").Trim();
                if (!address.Contains(':')) address += $":{AppInfo.DefaultPeerPort}";
                return await network.AddPeerAsync(address, ct)
                    ? Data(CompanyView())
                    : Fail("그 주소의 PC 에 연결할 수 없습니다.");
            }
            case "shares":
                return Data(share.List());
            case "add-share":
            {
                // Any caller may share a folder, provided the folder is readable under their own
                // account.
                var args = Arg<AddShareArgs>(req);
                var readable = false;
                pipe.RunAsClient(() =>
                {
                    try
                    {
                        // Reads at most one entry as the client to prove access. An empty folder
                        // still counts as readable.
                        _ = Directory.EnumerateFileSystemEntries(args.Path).Take(1).ToList();
                        readable = true;
                    }
                    catch (Exception exc) when (exc is UnauthorizedAccessException or IOException) { }
                });
                if (!readable) return Fail("이 계정으로 열 수 없는 폴더입니다.");
                // Selected visibility is refused at add time. People and teams are chosen
                // afterwards through set-share-visibility, which has its own paid-tier and
                // non-empty checks.
                if (args.Visibility == ShareVisibility.Selected) return Fail("사람·팀은 공유를 추가한 뒤 고릅니다.");
                // The caller's SID becomes the share owner, which remove-share and
                // set-share-visibility check later.
                var added = share.Add(args.Path, args.Visibility, CallerSidOf());
                Perm("perm-share", $"공유 시작: {added.Name} ({(args.Visibility == ShareVisibility.Company ? "회사 전체" : "나만")})");
                return Data(share.List());
            }
            case "remove-share":
            {
                var entry = share.Get(req.Arg ?? "");
                // Removal is allowed when the share has no owner, when the caller owns it, or when
                // the caller is a Windows admin. The admin check runs only when the owner differs.
                if (entry?.OwnerSid is { } owner && owner != CallerSidOf() && !CallerIsAdmin())
                    return Fail("공유를 등록한 사람이나 이 PC 의 관리자만 끌 수 있습니다.");
                // Runs even when no entry matched. Only a matched entry is audited.
                share.Remove(req.Arg ?? "");
                if (entry is not null) Perm("perm-share", "공유 끄기: " + entry.Name);
                return Data(share.List());
            }
            case "set-share-visibility":
            {
                var args = Arg<SetShareVisibilityArgs>(req);
                if (args.Visibility == ShareVisibility.Selected)
                {
                    if (company.PaidFeature() is { } paid) return Fail(paid);
                    // Null lists count as zero, so Selected needs at least one device or team in
                    // total. For example, 0 devices and 2 teams passes.
                    if ((args.Devices?.Count ?? 0) + (args.Teams?.Count ?? 0) == 0)
                        return Fail("볼 수 있는 사람이나 팀을 한 명(개) 이상 골라 주세요.");
                }
                // Same ownership rule as remove-share, checked before any change is made.
                if (share.Get(args.ShareId)?.OwnerSid is { } owner && owner != CallerSidOf() && !CallerIsAdmin())
                    return Fail("공유를 등록한 사람이나 이 PC 의 관리자만 공개 범위를 바꿀 수 있습니다.");
                var current = share.Get(args.ShareId);
                // The scope text is captured before the change and compared afterwards, so saving
                // an unchanged scope writes no audit line.
                var before = current is null ? "" : Scope(current);
                var changed = share.SetVisibility(args.ShareId, args.Visibility, args.Devices, args.Teams);
                if (Scope(changed) != before)
                    Perm("perm-share", $"공개 범위: {changed.Name} — {before} → {Scope(changed)}");
                return Data(share.List());
            }
            case "search":
            {
                if (company.State != CompanyState.InCompany) return Fail(NeedCompany);
                var query = (req.Arg ?? "").Trim();
                // An empty or blank query returns an empty result without contacting any peer.
                if (query.Length == 0)
                    return Data(new SearchView("", new List<SearchHit>(), 0, 0, new List<string>(), null));
                // Long queries are cut to 100 characters before they are sent to peers and to the
                // local space search.
                query = query.Substring(0, Math.Min(query.Length, 100));
                var view = await network.SearchAsync(query, ct);
                // Matches from the shared space on this PC are capped at 200.
                var spaceHits = space.Search(query, 200);
                if (spaceHits is { Count: > 0 })
                {
                    // Space hits are labelled with this PC's policy name and user. If this device
                    // is missing from policy, they are dropped and only network hits are returned.
                    var me = company.Policy?.Devices.FirstOrDefault(d => d.DeviceId == company.File.DeviceId);
                    if (me is not null)
                        view = view with { Hits = [.. spaceHits.Select(hit => StampDevice(hit, me)), .. view.Hits] };
                }
                return Data(view);
            }
            case "download":
            {
                if (company.State != CompanyState.InCompany) return Fail(NeedCompany);
                var args = Arg<DownloadArgs>(req);
                // CreateNew refuses to overwrite, so an IOException here is reported as an
                // existing file. The opened stream is handed to the transfer, which takes it over.
                var (target, error) = CreateAsClient(args.TargetPath, FileMode.CreateNew);
                if (target is null)
                    return Fail(error is IOException ? "같은 이름의 파일이 이미 있습니다." : "저장할 위치에 파일을 만들 수 없습니다.");
                return Data(transfers.Start(args, target));
            }
            case "transfers":
                return Data(transfers.List());
            case "messages":
                if (company.State != CompanyState.InCompany) return Fail(NeedCompany);
                return Data(MessagesView(req.Arg));
            case "send-message":
            {
                if (company.State != CompanyState.InCompany) return Fail(NeedCompany);
                var args = Arg<SendMessageArgs>(req);
                var self = company.File.DeviceId;
                // Ids starting with "room-" name a room. Any other id is treated as a single
                // device.
                var room = args.ToDeviceId.StartsWith("room-") ? messages.GetRoom(args.ToDeviceId) : null;
                // Sending to a room requires this device to be a member. A missing room and a room
                // without this device give the same message.
                if (args.ToDeviceId.StartsWith("room-") && room?.Members.Contains(self) != true)
                    return Fail("쪽지방을 찾을 수 없습니다.");
                // A direct message needs the recipient in company policy. Otherwise an
                // InvalidOperationException is thrown rather than a Fail response returned.
                var to = room is null
                    ? company.Policy.Devices.FirstOrDefault(d => d.DeviceId == args.ToDeviceId)
                      ?? throw new InvalidOperationException("받는 사람을 찾을 수 없습니다.")
                    : null;
                // A must-read notice can be sent only to a room, and only on a paid plan.
                if (args.Notice && room is null) return Fail("필독은 쪽지방에서 보낼 수 있습니다.");
                if (args.Notice && company.PaidFeature() is { } paid) return Fail(paid);
                var text = (args.Text ?? "").Trim();
                // The 4000-character limit applies after trimming, and it also applies when a file
                // is attached.
                if (text.Length > 4000) return Fail("쪽지는 4,000자까지 보낼 수 있습니다.");
                if (!string.IsNullOrWhiteSpace(args.FilePath))
                {
                    // The attachment is opened as the client before any background work starts.
                    // Only its file name and length travel with the message.
                    var opened = OpenAsClient(args.FilePath);
                    if (opened is null) return Fail("보낼 파일을 열 수 없습니다.");
                    // The send runs as a background job, and the stream is disposed once SendAsync
                    // ends, whether it succeeds or fails.
                    return await BackgroundAsync(async job =>
                    {
                        await using (opened)
                            return await SendFileAsync(job, args, opened, text, room!, to!, self);
                    });
                }
                // The empty-text check comes after the file branch, so a file may be sent with no
                // text but a text-only message must have content.
                if (text.Length == 0) return Fail("보낼 내용을 적어 주세요.");
                return await SendAsync(args, text, room, to, null, 0L, null, self, ct);
            }
            case "create-room":
            {
                if (company.State != CompanyState.InCompany) return Fail(NeedCompany);
                var args = Arg<CreateRoomArgs>(req);
                var name = (args.Name ?? "").Trim();
                if (name.Length == 0) return Fail("방 이름을 적어 주세요.");
                // Room names longer than 40 characters are cut after trimming rather than
                // rejected.
                if (name.Length > 40) name = name.Substring(0, 40);
                var self = company.File.DeviceId;
                var members = company.Resolve(args.Devices, args.Teams);
                // The creator is removed from the resolved set so that choosing yourself, or a
                // team you belong to, does not count as another member.
                members.Remove(self);
                if (members.Count == 0) return Fail("함께할 사람이나 팀을 골라 주세요.");
                var room = new Room(
                    "room-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)),
                    name,
                    [self, .. members.OrderBy(d => company.NameOf(d))],
                    self);
                messages.SaveRoom(room);
                // A creation note naming all members is stored as the first outgoing room message.
                messages.AddOutgoingRoom(room, self, $"‘{name}’ 방을 만들었습니다. 함께하는 사람: {Names(room.Members)}", null, 0L, null, false);
                // Delivery is awaited one member at a time, so the reply comes after every
                // delivery attempt.
                foreach (var device in members)
                    await network.DeliverAsync(device, ct);
                return Data(MessagesView(room.Id));
            }
            case "renotify":
            {
                // The paid-tier guard runs before the message lookup, so on a free plan every
                // renotify request fails with the plan message.
                if (company.PaidFeature() is { } paid) return Fail(paid);
                var message = messages.Find(req.Arg ?? "");
                // Only this PC's outgoing must-read messages qualify.
                if (message is null || !message.Outgoing || !message.Notice)
                    return Fail("다시 알릴 필독 쪽지를 찾을 수 없습니다.");
                // A message with no receipts yields an empty list, and nothing is sent.
                var unread = messages.Receipts([message.Id])
                    .GetValueOrDefault(message.Id, new List<Receipt>())
                    .Where(r => r.ReadAt is null)
                    .ToList();
                foreach (var receipt in unread)
                {
                    // Receipts never delivered get a full delivery. Delivered but unread receipts
                    // get a lighter nudge that carries the message id.
                    if (!receipt.Delivered) await network.DeliverAsync(receipt.Device, ct);
                    else await network.NudgeAsync(receipt.Device, [message.Id]);
                }
                return Data(MessagesView(message.Peer));
            }
            case "mark-read":
            {
                var peer = req.Arg ?? "";
                // Returns pairs of target device and message id for the messages just marked read.
                var read = messages.MarkReadIncoming(peer);
                // One read notice goes to each device, carrying all of its message ids. The sends
                // are discarded, so the reply does not wait for them.
                foreach (var group in read.GroupBy(x => x.Item1))
                    _ = network.SendReadAsync(group.Key, group.Select(x => x.Item2).ToList());
                return Data(MessagesView(peer));
            }
            case "receive-file":
            {
                var args = Arg<ReceiveFileArgs>(req);
                var message = messages.Find(args.MessageId);
                // Only incoming messages that carry both a file token and a file name can be
                // received.
                if (message is null || message.Outgoing || message.FileToken is null || message.FileName is null)
                    return Fail("받을 파일이 없습니다.");
                var (target, error) = CreateAsClient(args.TargetPath, FileMode.CreateNew);
                if (target is null)
                    return Fail(error is IOException ? "같은 이름의 파일이 이미 있습니다." : "저장할 위치에 파일을 만들 수 없습니다.");
                // The file is fetched from Sender, falling back to Peer when Sender is null. The
                // target stream passes to the transfer.
                return Data(transfers.StartMessageFile(message.Sender ?? message.Peer, message.FileToken, message.FileName, args.TargetPath, args.OpenWhenDone, target));
            }
            case "space":
                return Data(await space.ViewAsync(req.Arg ?? "", ct));
            case "space-setup":
            {
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                if (!space.IsHost) return Fail("관리자 PC 에서만 공용 공간을 정할 수 있습니다.");
                // NotAllowed returns a reason string when the space cannot be used, and null when
                // it can.
                if (space.NotAllowed() is { } why) return Fail(why);
                var args = Arg<SpaceSetupArgs>(req);
                // A null FolderPath skips the folder check and goes straight to Setup.
                if (args.FolderPath is { } folder)
                {
                    var readable = false;
                    pipe.RunAsClient(() =>
                    {
                        try
                        {
                            // The folder is created as the client if it is missing. It counts as
                            // usable only if it exists afterwards, and any exception counts as
                            // failure.
                            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
                            readable = Directory.Exists(folder);
                        }
                        catch { }
                    });
                    if (!readable) return Fail("그 폴더를 만들거나 열 수 없습니다.");
                }
                spaceService.Setup(args.FolderPath);
                return Data(await space.ViewAsync("", ct));
            }
            case "space-resume":
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                if (!space.IsHost) return Fail("관리자 PC 에서만 할 수 있습니다.");
                spaceService.Resume();
                return Data(await space.ViewAsync("", ct));
            case "space-download":
            {
                var args = Arg<SpaceDownloadArgs>(req);
                if (space.NotAllowed() is { } why) return Fail(why);
                // FileMode.Create overwrites an existing file, unlike the other downloads, so an
                // IOException here is reported as the file being open elsewhere.
                var (target, error) = CreateAsClient(args.TargetPath, FileMode.Create);
                if (target is null)
                    return Fail(error is IOException ? "파일이 다른 프로그램에서 열려 있습니다." : "저장할 위치에 파일을 만들 수 없습니다.");
                long version = 0;
                // The stream factory records the version when the transfer calls it.
                var transferId = transfers.StartSpaceFile(Path.GetFileName(args.Path), "공용 공간", args.TargetPath, args.OpenWhenDone, target, async () =>
                {
                    return await OpenSpaceAsync(args.Path, current => version = current);
                });
                // Polls up to 50 times at 100 ms, about 5 seconds, for a version. If the download
                // has not started by then, version is returned as 0.
                for (var i = 0; i < 50 && version == 0; i++)
                    await Task.Delay(100, ct);
                return Data(new { transferId, version });
            }
            case "space-upload":
            {
                var args = Arg<SpaceUploadArgs>(req);
                if (space.NotAllowed() is { } why) return Fail(why);
                // The source is opened as the client with read-write sharing, so a file another
                // program is writing can still be uploaded.
                var opened = OpenAsClient(args.LocalPath);
                if (opened is null) return Fail("올릴 파일을 열 수 없습니다. 다른 프로그램에서 쓰는 중인지 확인해 주세요.");
                return await BackgroundAsync(async job =>
                {
                    // The stream is disposed after UploadAsync ends, whether it succeeds or fails.
                    await using (opened)
                        return await UploadSpaceAsync(job, args, opened);
                });
            }
            case "space-lock":
            case "space-unlock":
            {
                // The command name decides between lock and unlock. A non-null result is the name
                // of the person holding the lock.
                var owner = await space.LockAsync(req.Arg ?? "", req.Command == "space-unlock", ct);
                return owner is not null
                    ? Fail(owner + "님이 수정 중인 파일입니다. 읽기 전용으로 열거나 나중에 다시 열어 주세요.")
                    : Data(new { ok = true });
            }
            case "space-mkdir":
                await space.SimpleAsync("mkdir", new SpacePathWire(req.Arg ?? ""), ct);
                return Data(new { ok = true });
            case "space-delete":
                await space.SimpleAsync("delete", new SpacePathWire(req.Arg ?? ""), ct);
                return Data(new { ok = true });
            case "space-rename":
                await space.SimpleAsync("rename", Arg<SpaceRenameArgs>(req), ct);
                return Data(new { ok = true });
            case "space-tree":
                // A missing or non-numeric Arg asks for tree version 0.
                return Data(await space.TreeAsync(long.TryParse(req.Arg, out var desired) ? desired : 0L, ct));
            case "space-versions":
                return Data(await space.VersionsAsync(req.Arg ?? "", ct));
            case "space-restore":
                await space.SimpleAsync("restore", Arg<SpaceRestoreArgs>(req), ct);
                return Data(new { ok = true });
            case "space-trash":
                return Data(await space.TrashAsync(ct));
            case "space-trash-restore":
                return Data(await space.TrashRestoreAsync(req.Arg ?? "", ct));
            case "space-trash-empty":
            case "space-purge":
            {
                // Both commands share these guards. Emptying passes null to Purge, while purge
                // passes the item in Arg.
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                if (!space.IsHost) return Fail("완전히 지우기는 관리자 PC 에서만 할 수 있습니다.");
                if (space.NotAllowed() is { } why) return Fail(why);
                space.Purge(req.Command == "space-purge" ? req.Arg ?? "" : null);
                return Data(await space.TrashAsync(ct));
            }
            case "handover":
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                return Data(handover.View());
            case "handover-start":
            {
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                if (!AdminPc()) return Fail("퇴사 처리는 관리자 PC 에서 합니다.");
                // Handover uses BusinessFeature, a different tier gate from the PaidFeature checks
                // used elsewhere.
                if (company.BusinessFeature() is { } paid) return Fail(paid);
                var args = Arg<HandoverArgs>(req);
                handover.Start(args.DeviceId, args.RetryFailed);
                return Data(handover.View());
            }
            case "handover-report":
            {
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                var args = Arg<HandoverReportArgs>(req);
                // ReportHtml returns null until a handover has finished, and that case throws.
                var html = handover.ReportHtml() ?? throw new InvalidOperationException("아직 끝난 인수인계가 없습니다.");
                // Written as the client, and the saved path is returned on success.
                var err = WriteAsClient(args.TargetPath, html);
                return err is null ? Data(args.TargetPath) : Fail("확인서를 저장할 수 없습니다: " + err.Message);
            }
            case "access-report":
            {
                if (!AdminPc()) return Fail("접근 기록은 관리자 PC 에서 봅니다.");
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                var usage = company.Usage();
                // The tier is read from the plan name: a plan containing "Business" or
                // "Enterprise" whose expiry is still ahead of company.Now. A plan with no expiry
                // does not count.
                var business = usage.Plan is { } tier && (tier.Contains("Business") || tier.Contains("Enterprise"))
                               && usage.ExpiresAt is { } expires && expires > company.Now();
                // Below that tier, an empty report with an explanation is returned as data rather
                // than as an error.
                if (!business)
                    return Data(new AccessReport(new List<AccessEntry>(), new List<string>(), true,
                        "접근 기록 보고서는 Business 요금제(체험 포함)에서 쓸 수 있습니다. 기록은 지금도 각 PC 에 쌓이고 있습니다."));
                // Days are clamped to 1..366, with 30 as the default. For example, "500" gives
                // 366, "0" gives 1 and "abc" gives 30.
                var days = int.TryParse(req.Arg, out var d) ? Math.Clamp(d, 1, 366) : 30;
                // A failed pre-check does not stop the report. Only cancellation propagates.
                try { await accessCheck.CheckAllAsync(ct); }
                catch (Exception exc) when (exc is not OperationCanceledException) { }
                // Collects entries from now minus days onward, using this PC's access log and the
                // peers' logs.
                return Data(await network.CollectAccessAsync(access, DateTimeOffset.UtcNow.AddDays(-days), ct));
            }
            case "set-rules":
            {
                if (!AdminPc()) return Fail("회사 규칙은 관리자 PC 에서 정합니다.");
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                var args = Arg<SetRulesArgs>(req);
                // Only a request to turn a feature on is gated. False or null values for these
                // rules, and UsbMode.Allow, go through on any plan.
                if (args.WorkLog == true && company.PaidFeature() is { } paid) return Fail(paid);
                if (args.Usb is { } usbMode && usbMode != UsbMode.Allow && company.BusinessFeature() is { } usbPaid) return Fail(usbPaid);
                if ((args.PrintMark == true || args.PrintLogAll == true || args.LogonLog == true)
                    && company.BusinessFeature() is { } businessPaid)
                    return Fail(businessPaid);
                company.SetRules(args);
                _ = network.BroadcastPolicyAsync();
                return Data(AccessRulesView());
            }
            case "access-rules":
                if (company.State != CompanyState.InCompany) return Fail(NeedCompany);
                return Data(AccessRulesView());
            case "access-month":
            {
                if (!AdminPc()) return Fail("접근 기록은 관리자 PC 에서 봅니다.");
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                if (company.BusinessFeature() is { } paid)
                    return Data(new AccessReport(new List<AccessEntry>(), new List<string>(), true, paid));
                // The month must be exactly "yyyy-MM", parsed with the invariant culture.
                if (!DateTime.TryParseExact(Arg<AccessMonthArgs>(req).Month, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var month))
                    return Fail("달을 yyyy-MM 형식으로 주세요.");
                // The month start is taken in local time, and the window ends one calendar month
                // later.
                var from = new DateTimeOffset(DateTime.SpecifyKind(month, DateTimeKind.Local));
                try { await accessCheck.CheckAllAsync(ct); }
                catch (Exception exc) when (exc is not OperationCanceledException) { }
                return Data(await network.CollectAccessAsync(access, from, ct, from.AddMonths(1)));
            }
            case "pc-check":
            {
                // "run", or having no own result yet, starts a local check. This happens before
                // the collect guards below.
                if (req.Arg == "run" || pcCheck.Mine is null) pcCheck.Kick();
                if (req.Arg == "collect")
                {
                    // Collecting from all PCs needs CanCollect and Windows admin rights, in that
                    // order.
                    if (pcCheck.CanCollect() is { } why) return Fail(why);
                    if (!CallerIsAdmin()) return Fail(NeedAdmin);
                    pcCheck.KickCollect();
                }
                return Data(pcCheck.View());
            }
            case "asset-report":
            {
                if (pcCheck.CanCollect() is { } why) return Fail(why);
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                var args = Arg<AssetReportArgs>(req);
                // Writes the asset register HTML as the client.
                var html = pcCheck.ReportHtml();
                var err = WriteAsClient(args.TargetPath, html);
                return err is null ? Data(args.TargetPath) : Fail("자산 대장을 저장할 수 없습니다: " + err.Message);
            }
            case "usb":
                return Data(usb.View());
            case "usb-request":
            {
                if (company.State != CompanyState.InCompany) return Fail(NeedCompany);
                if (company.BusinessFeature() is { } paid) return Fail(paid);
                // An approval request makes sense only when USB writing is read-only. Any other
                // mode is refused with a message.
                if (usbGuard.Mode() != UsbMode.ReadOnly)
                    return Fail("이 PC 는 USB 쓰기가 막혀 있지 않아 승인 없이 복사할 수 있습니다.");
                var args = Arg<UsbRequestArgs>(req);
                var reason = (args.Reason ?? "").Trim();
                if (reason.Length == 0) return Fail("반출 사유를 적어 주세요.");
                // The reason is trimmed and cut to 300 characters, while an empty reason is
                // refused.
                if (reason.Length > 300) reason = reason.Substring(0, 300);
                // Blank paths are dropped and duplicates removed ignoring case. For example,
                // "C:\a.txt" and "c:\A.TXT" count as one file.
                var paths = (args.Files ?? new List<string>())
                    .Where(p => !string.IsNullOrWhiteSpace(p))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (paths.Count == 0) return Fail("반출할 파일을 골라 주세요.");
                if (paths.Count > UsbApproval.MaxFiles) return Fail("한 번에 50개까지 요청할 수 있습니다.");
                var streams = new List<(string, Stream)>();
                string? bad = null;
                pipe.RunAsClient(() =>
                {
                    foreach (var path in paths)
                    {
                        // All files are opened as the client. The first failure stops the loop and
                        // remembers that file's name.
                        try { streams.Add((path, new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 262144, FileOptions.Asynchronous))); }
                        catch (Exception)
                        {
                            bad = Path.GetFileName(path);
                            break;
                        }
                    }
                });
                if (bad is not null)
                {
                    // Streams already opened are disposed before failing, so the request is all or
                    // nothing.
                    foreach (var (_, stream) in streams) stream.Dispose();
                    return Fail($"‘{bad}’ 파일을 열 수 없습니다.");
                }
                // The opened streams go to RequestAsync inside a background job.
                return await BackgroundAsync(job => RequestUsbAsync(job, streams, reason));
            }
            case "usb-decide":
            {
                if (!AdminPc()) return Fail("USB 반출은 관리자 PC 에서 승인합니다.");
                // This PC must be the admin PC before the Windows role is checked.
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                if (company.BusinessFeature() is { } paid) return Fail(paid);
                return Data(await usb.DecideAsync(Arg<UsbDecideArgs>(req), ct));
            }
            case "usb-copy":
            {
                if (company.BusinessFeature() is { } paid) return Fail(paid);
                var args = Arg<UsbCopyArgs>(req);
                var opened = new Dictionary<string, FileStream>(StringComparer.OrdinalIgnoreCase);
                pipe.RunAsClient(() =>
                {
                    foreach (var path in usb.PathsOf(args.Id))
                    {
                        // Files that cannot be opened are skipped silently, and only the ones that
                        // opened are passed to CopyAsync.
                        try { opened[path] = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 262144, FileOptions.Asynchronous); }
                        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException) { }
                    }
                });
                return await BackgroundAsync(job => CopyUsbAsync(job, args, opened));
            }
            case "scan":
                // The view's detail depends on the caller's Windows admin role.
                return Data(scanInbox.View(CallerIsAdmin()));
            case "scan-setup":
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                await scanInbox.SetupAsync(Arg<ScanSetupArgs>(req));
                return Data(scanInbox.View(true));
            case "scan-device-add":
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                scanInbox.AddDevice(req.Arg ?? "");
                return Data(scanInbox.View(true));
            case "scan-device-remove":
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                scanInbox.RemoveDevice(req.Arg ?? "");
                return Data(scanInbox.View(true));
            case "scan-rules":
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                scanInbox.SetRules(Arg<ScanRulesArgs>(req).Rules ?? new List<ScanRule>());
                return Data(scanInbox.View(true));
            case "scan-host":
            {
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                if (!AdminPc()) return Fail("받은 문서함 PC 는 관리자 PC 에서 정합니다.");
                if (company.PaidFeature() is { } paid) return Fail(paid);
                var device = company.Policy.Devices.FirstOrDefault(d => d.DeviceId == req.Arg)
                             ?? throw new InvalidOperationException("그 PC 를 찾을 수 없습니다.");
                // Only the scan-host slot is filled, with the chosen device's id, and every other
                // rule field is passed as null.
                company.SetRules(new SetRulesArgs(null, null, null, device.DeviceId, null, null, null));
                _ = network.BroadcastPolicyAsync();
                return Data(scanInbox.View(true));
            }
            case "scan-assign":
            {
                var args = Arg<ScanAssignArgs>(req);
                // An empty assignee string is passed as null.
                await scanInbox.AssignAsync(args.Id, args.Assignee is { Length: > 0 } assignee ? assignee : null, Me(), null);
                return Data(scanInbox.View(CallerIsAdmin()));
            }
            case "scan-done":
            {
                var args = Arg<ScanItemArgs>(req);
                // Mine chooses between the caller's own copy and the shared inbox item.
                if (args.Mine) scanInbox.MineDone(args.Id);
                else scanInbox.SetDone(args.Id);
                return Data(scanInbox.View(CallerIsAdmin()));
            }
            case "scan-delete":
            {
                var args = Arg<ScanItemArgs>(req);
                if (args.Mine) scanInbox.MineDelete(args.Id);
                else scanInbox.Delete(args.Id, Me());
                return Data(scanInbox.View(CallerIsAdmin()));
            }
            case "scan-restore":
                scanInbox.Restore(req.Arg ?? "");
                return Data(scanInbox.View(CallerIsAdmin()));
            case "scan-trash-empty":
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                scanInbox.TrashEmpty(Me());
                return Data(scanInbox.View(CallerIsAdmin()));
            case "scan-preview":
            {
                var args = Arg<ScanItemArgs>(req);
                // A null preview is returned as an empty string.
                return Data(await scanInbox.PreviewAsync(args.Id, args.Mine) ?? "");
            }
            case "scan-open":
            {
                var args = Arg<ScanOpenArgs>(req);
                // The source is opened before the target. If the target cannot be created, the
                // source is disposed here.
                var src = scanInbox.OpenRead(args.Id, args.Mine);
                var (target, error) = CreateAsClient(args.TargetPath, FileMode.CreateNew);
                if (target is null)
                {
                    await src.DisposeAsync();
                    return Fail(error is IOException ? "같은 이름의 파일이 있거나 다른 프로그램에서 열려 있습니다." : "저장할 위치에 파일을 만들 수 없습니다.");
                }
                var dst = target;
                return await BackgroundAsync(async job =>
                {
                    // Both streams are disposed when the copy ends, including on cancellation
                    // through job.Token.
                    await using (src)
                    await using (dst)
                        await src.CopyToAsync(dst, job.Token);
                    return Data(args.TargetPath);
                });
            }
            case "work-ping":
            {
                // Logging needs company membership, the work-log rule and a paid plan. The reply
                // reports whether it is on.
                var enabled = company.State == CompanyState.InCompany && company.Rules.WorkLog && company.PaidFeature() is null;
                if (enabled)
                {
                    var account = OperatingSystem.IsWindows() ? "" : UnixCaller(pipe).Sid[5..];
                    if (OperatingSystem.IsWindows()) pipe.RunAsClient(() =>
                    {
                        using var id = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
                        account = id.Name;
                    });
                    workLog.Add(Arg<WorkPing>(req).State, account, DateTimeOffset.UtcNow);
                }
                return Data(new { enabled });
            }
            case "work-report":
                if (company.State != CompanyState.InCompany) return Fail(NeedCompany);
                // Non-admin callers pass false, and the report is built for that limited view.
                return Data(await WorkReportAsync(Arg<WorkQuery>(req), CallerIsAdmin(), ct));
            case "logon-log":
                if (company.State != CompanyState.InCompany) return Fail(NeedCompany);
                return Data(await LogonViewAsync(Arg<LogonQuery>(req), CallerIsAdmin(), ct));
            case "logon-alerts":
                // Only the admin PC returns logon alerts. Other PCs get an empty list.
                return Data(AdminPc() ? logons.RecentAlerts : new List<LogonAlert>());
            case "backup":
                // "full" asks for the detailed backup view.
                return Data(await BackupViewAsync(req.Arg == "full", ct));
            case "backup-add-folder":
            {
                if (company.BusinessFeature() is { } paid) return Fail(paid);
                var path = req.Arg ?? "";
                var readable = false;
                pipe.RunAsClient(() =>
                {
                    try
                    {
                        // Reads at most one entry as the client. Any exception means the folder is
                        // unreadable.
                        _ = Directory.EnumerateFileSystemEntries(path).FirstOrDefault();
                        readable = true;
                    }
                    catch (Exception) { }
                });
                if (!readable) return Fail("그 폴더를 열 수 없습니다.");
                // The caller's SID becomes the folder owner. InvalidOperationException messages
                // from AddFolder go back as the failure text.
                try { backup.AddFolder(path, CallerSidOf()); }
                catch (InvalidOperationException exc) { return Fail(exc.Message); }
                return Data(await BackupViewAsync(false, ct));
            }
            case "backup-remove-folder":
            {
                // Same ownership rule as shares: no owner, the same SID, or Windows admin.
                if (backup.OwnerOf(req.Arg ?? "") is { } owner && owner != CallerSidOf() && !CallerIsAdmin())
                    return Fail("백업 폴더를 등록한 사람이나 이 PC 의 관리자만 뺄 수 있습니다.");
                backup.RemoveFolder(req.Arg ?? "");
                return Data(await BackupViewAsync(false, ct));
            }
            case "backup-run":
            {
                if (company.BusinessFeature() is { } paid) return Fail(paid);
                // "confirm" is passed through as a flag to Kick.
                backup.Kick(req.Arg == "confirm");
                return Data(await BackupViewAsync(false, ct));
            }
            case "backup-restore":
            {
                if (company.BusinessFeature() is { } paid) return Fail(paid);
                var args = Arg<RestoreArgs>(req);
                var self = company.File?.DeviceId;
                // Restoring this PC's own backup needs no admin rights. Restoring another device's
                // backup needs Windows admin rights.
                if (args.OwnerDeviceId != self && !CallerIsAdmin()) return Fail(NeedAdmin);
                var ok = false;
                WindowsIdentity? who = null;
                pipe.RunAsClient(() =>
                {
                    try
                    {
                        Directory.CreateDirectory(args.TargetFolder);
                        // Captures the client's full identity while impersonating, after the
                        // target folder has been created as the client.
                        who = WindowsIdentity.GetCurrent();
                        ok = true;
                    }
                    catch (Exception) { }
                });
                // On failure the captured identity is disposed here. On success StartRestoreAsync
                // receives it.
                if (!ok || who is null)
                {
                    who?.Dispose();
                    return Fail("복구할 폴더를 만들 수 없습니다.");
                }
                // StartRestoreAsync returns a failure message or null, and the identity is
                // disposed when it fails.
                if (await backup.StartRestoreAsync(args.OwnerDeviceId, args.TargetFolder, who, ct) is { } failure)
                {
                    who.Dispose();
                    return Fail(failure);
                }
                // A restore of another device's backup is written to the access log with that
                // device's name, or a fallback label when the name is unknown.
                if (args.OwnerDeviceId != self)
                    access.Add(self ?? "", Me(), "backup-restore",
                        $"{company.NameOf(args.OwnerDeviceId) ?? "알 수 없는 PC"}님 PC 백업을 이 PC 로 복구 → {args.TargetFolder}", 0L);
                return Data(await BackupViewAsync(true, ct));
            }
            case "external-add":
            {
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                if (!space.IsHost) return Fail("외장 디스크 백업은 공용 공간이 있는 PC 에서 합니다.");
                if (company.PaidFeature() is { } paid) return Fail(paid);
                try { externalBackup.Add(req.Arg ?? ""); }
                catch (Exception exc) when (exc is InvalidOperationException or IOException or UnauthorizedAccessException)
                {
                    return Fail(exc.Message);
                }
                return Data(await BackupViewAsync(false, ct));
            }
            case "external-remove":
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                externalBackup.Remove(req.Arg ?? "");
                return Data(await BackupViewAsync(false, ct));
            case "external-run":
            {
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                // "confirm" is passed as a flag. A non-null result is an error message.
                if (externalBackup.RunNow(req.Arg == "confirm") is { } runResult) return Fail(runResult);
                return Data(await BackupViewAsync(false, ct));
            }
            case "external-stale-days":
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                if (!space.IsHost) return Fail("외장 디스크 백업은 공용 공간이 있는 PC 에서 합니다.");
                // A missing or non-numeric Arg sets the stale threshold to 0.
                externalBackup.SetStaleDays(int.TryParse(req.Arg, out var staleDays) ? staleDays : 0);
                return Data(await BackupViewAsync(false, ct));
            case "external-drill":
            {
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                if (!space.IsHost) return Fail("외장 디스크 백업은 공용 공간이 있는 PC 에서 합니다.");
                if (company.PaidFeature() is { } paid) return Fail(paid);
                var args = Arg<DrillArgs>(req);
                // The plan is made before the target is opened, so a bad DiskId fails before any
                // file is touched.
                var drillPlan = externalBackup.PlanDrill(args.DiskId);
                var (target, path) = OpenDrillTarget(pipe, args.TargetFolder, drillPlan.RestoreRel);
                // The acting user is captured before the background job starts.
                var by = Me();
                return await BackgroundAsync(job => RunExternalDrillAsync(job, drillPlan, target!, path!, by));
            }
            case "backup-drill":
            {
                if (company.BusinessFeature() is { } paid) return Fail(paid);
                var args = Arg<DrillArgs>(req);
                PeerBackup.DrillPlan drillPlan;
                // Network, timeout and decryption failures while fetching the list are returned as
                // a message, while other exceptions propagate.
                try { drillPlan = await backup.PlanDrillAsync(ct); }
                catch (Exception exc) when (exc is HttpRequestException or TaskCanceledException or CryptographicException)
                {
                    return Fail("맡은 PC 에서 백업 목록을 받지 못했습니다: " + exc.Message);
                }
                // Restore may be null, and then a null relative path is passed to OpenDrillTarget.
                var (target, path) = OpenDrillTarget(pipe, args.TargetFolder, drillPlan.Restore?.Rel);
                var by = Me();
                return await BackgroundAsync(job => RunPeerDrillAsync(job, drillPlan, target!, path!, by));
            }
            case "printers":
                // Combines remote jobs this PC sent with jobs on its own shared printers. The
                // PaidFeature text, or null, tells the view whether sharing is available.
                return Data(new PrintersView(printShare.Mine(), printRemote.Remote,
                    printRemote.SentJobs().Concat(printShare.Jobs()).ToList(), company.PaidFeature()));
            case "set-printer-share":
            {
                if (company.PaidFeature() is { } paid) return Fail(paid);
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                var args = Arg<SetPrinterShareArgs>(req);
                // The plan check runs before the admin check here.
                printShare.SetShared(args.Name, args.Shared);
                return Data(new PrintersView(printShare.Mine(), printRemote.Remote,
                    printRemote.SentJobs().Concat(printShare.Jobs()).ToList(), null));
            }
            case "cancel-print":
            {
                var jobId = req.Arg ?? "";
                // A job known to the local share is cancelled here. Otherwise cancelling it is
                // asked of the remote side, which returns an error text or null.
                if (printShare.State(jobId) is not null)
                    return await printShare.CancelAsync(jobId, null)
                        ? Data(new { ok = true })
                        : Fail("이미 끝났거나 취소할 수 없는 인쇄입니다.");
                var failure = await printRemote.CancelAsync(jobId, ct);
                return failure is null ? Data(new { ok = true }) : Fail(failure);
            }
            case "print-log":
            {
                if (company.State != CompanyState.InCompany) return Fail(NeedCompany);
                // Same day clamping as access-report: 1..366, default 30.
                var days = int.TryParse(req.Arg, out var d) ? Math.Clamp(d, 1, 366) : 30;
                var since = DateTimeOffset.UtcNow.AddDays(-days);
                // Below the paid tier an empty log is returned, still carrying the PrintMark rule.
                if (company.PaidFeature() is { } paid)
                    return Data(new PrintLogView(new List<AccessEntry>(), false, new List<string>(), paid, company.Rules.PrintMark));
                // The company-wide log is gathered only when this PC is the admin PC and the
                // caller is a Windows admin. Otherwise only this PC's log is read.
                var all = company.IsAdmin && CallerIsAdmin();
                AccessReport report;
                if (all)
                    report = await network.CollectAccessAsync(access, since, ct);
                else
                {
                    var self = company.Policy.Devices.First(p => p.DeviceId == company.File.DeviceId);
                    report = new AccessReport(
                        access.Query(since, null, 20000).Select(e => e with { PcName = self.Name, Owner = self.UserName }).ToList(),
                        new List<string>(), true, null);
                }
                // Keeps only print actions, and at most the first 500.
                var entries = report.Entries.Where(e => PrintText.IsPrint(e.Action)).Take(500).ToList();
                return Data(new PrintLogView(entries, all, report.MissingPcs, null,
                    company.Rules.PrintMark && company.BusinessFeature() is null));
            }
            case "destroy-log":
            {
                if (!AdminPc()) return Fail("파기 기록은 관리자 PC 에서 봅니다.");
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                if (company.PaidFeature() is { } paid)
                    return Data(new DestroyView(new List<DestroyEntry>(), new List<string>(), paid));
                return Data(await DestroyViewAsync(Arg<DestroyQueryArgs>(req).Days, ct));
            }
            case "destroy-confirm":
            {
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                if (!AdminPc()) return Fail("파기 확인은 관리자 PC 에서 합니다.");
                if (company.PaidFeature() is { } paid) return Fail(paid);
                var args = Arg<DestroyConfirmArgs>(req);
                // Reloads all destroy entries (days 0) to find the id. An entry from a PC that is
                // off cannot be found, and that throws.
                var entry = (await DestroyViewAsync(0, ct)).Items.FirstOrDefault(i => i.Id == args.Id)
                            ?? throw new InvalidOperationException("파기 기록을 찾을 수 없습니다. 그 PC 가 켜져 있는지 확인해 주세요.");
                var me = company.Policy.Devices.First(p => p.DeviceId == company.File.DeviceId);
                destroy.ConfirmEntry(entry, args.Name, me.DeviceId, me.UserName);
                return Data(await DestroyViewAsync(0, ct));
            }
            case "destroy-report":
            {
                if (!AdminPc()) return Fail("파기 확인서는 관리자 PC 에서 만듭니다.");
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                if (company.PaidFeature() is { } paid) return Fail(paid);
                var args = Arg<DestroyReportArgs>(req);
                var view = await DestroyViewAsync(args.Days, ct);
                var ids = args.Ids;
                // Null or empty Ids select every entry in the view.
                var selected = ids is { Count: > 0 } ? view.Items.Where(i => ids.Contains(i.Id)).ToList() : view.Items;
                var me = company.Policy.Devices.First(p => p.DeviceId == company.File.DeviceId);
                // With Days above 0 the range label runs from today minus Days to today, in local
                // dates. For example, Days 30 spans the last 30 days. Otherwise the label means
                // "all".
                var range = args.Days > 0 ? $"{DateTime.Today.AddDays(-args.Days):yyyy-MM-dd} ~ {DateTime.Today:yyyy-MM-dd}" : "전체";
                var html = DestroyLog.ReportHtml(company.Policy.CompanyName, me.UserName, selected, range);
                var err = WriteAsClient(args.TargetPath, html);
                return err is null ? Data(args.TargetPath) : Fail("파기 확인서를 저장할 수 없습니다: " + err.Message);
            }
            case "plan":
                if (!AdminPc()) return Fail("관리 계획은 관리자 PC 에서 정합니다.");
                return Data(PlanViewNow());
            case "plan-save":
            {
                if (!AdminPc()) return Fail("관리 계획은 관리자 PC 에서 정합니다.");
                if (company.BusinessFeature() is { } paid) return Fail(paid);
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                plan.Save(Arg<PlanInfo>(req));
                return Data(PlanViewNow());
            }
            case "plan-evidence":
            {
                if (!AdminPc()) return Fail("점검은 관리자 PC 에서 합니다.");
                if (company.BusinessFeature() is { } paid) return Fail(paid);
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                var period = plan.Find(Arg<PlanEvidenceArgs>(req).PeriodKey)
                             ?? throw new ArgumentException("점검 기간을 알 수 없습니다.");
                return Data(await PlanEvidenceAsync(period, ct));
            }
            case "plan-check":
            {
                if (!AdminPc()) return Fail("점검은 관리자 PC 에서 합니다.");
                if (company.BusinessFeature() is { } paid) return Fail(paid);
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                if (plan.Plan is null) return Fail("먼저 ‘계획 정보’에서 관리 계획을 저장해 주세요.");
                var args = Arg<PlanCheckArgs>(req);
                if (string.IsNullOrWhiteSpace(args.Checker)) return Fail("점검자 이름을 적어 주세요.");
                // An unknown period key throws ArgumentException.
                var period = plan.Find(args.PeriodKey) ?? throw new ArgumentException("점검 기간을 알 수 없습니다.");
                // Compares period.From ordinally with today in "yyyy-MM-dd" form, which sorts by
                // date, so any period that starts after today is refused.
                if (string.CompareOrdinal(period.From, ManagePlan.Today.ToString("yyyy-MM-dd")) > 0)
                    return Fail("아직 시작하지 않은 기간은 점검할 수 없습니다.");
                var evidence = await PlanEvidenceAsync(period, ct);
                // Duplicate keys keep the last mark sent.
                var marks = (args.Marks ?? new List<PlanCheckMark>())
                    .GroupBy(m => m.Key)
                    .ToDictionary(g => g.Key, g => g.Last());
                // Every evidence item needs a mark. The titles of unmarked items are listed in the
                // message.
                var missing = evidence.Items.Where(i => IsUnchecked(i, marks)).Select(i => i.Title).ToList();
                if (missing.Count > 0) return Fail("확인하지 않은 항목이 있습니다: " + string.Join(", ", missing));
                // Items follow the evidence order, each with its mark's result and note.
                var items = evidence.Items.Select(i => ToCheckedItem(i, marks)).ToList();
                var check = plan.AddCheck(period, args.Checker, items, args.Note);
                var me = company.Policy.Devices.First(p => p.DeviceId == company.File.DeviceId);
                // The completed check, with its checker and number of findings, is written to this
                // PC's access log.
                access.Add(me.DeviceId, me.UserName, "plan-check",
                    $"{check.Label} 점검 완료 · 점검자 {check.Checker} · 발견 사항 {check.Findings}건", 0L);
                return Data(PlanViewNow());
            }
            case "plan-report":
            {
                if (!AdminPc()) return Fail("관리 계획은 관리자 PC 에서 정합니다.");
                if (company.BusinessFeature() is { } paid) return Fail(paid);
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                var args = Arg<PlanReportArgs>(req);
                var info = plan.Plan;
                string html;
                // A check id renders that saved check, and plan info may be null on that path.
                // Without one, saved plan info is required for the draft.
                if (args.CheckId is { } checkId)
                {
                    var check = plan.Checks.FirstOrDefault(c => c.Id == checkId)
                                ?? throw new InvalidOperationException("점검 기록을 찾을 수 없습니다.");
                    html = ManagePlan.CheckHtml(company.Policy.CompanyName, info, check);
                }
                else
                {
                    if (info is null) return Fail("먼저 ‘계획 정보’에서 관리 계획을 저장해 주세요.");
                    html = ManagePlan.DraftHtml(info, await PlanFactsAsync(ct));
                }
                var err = WriteAsClient(args.TargetPath, html);
                return err is null ? Data(args.TargetPath) : Fail("문서를 저장할 수 없습니다: " + err.Message);
            }
            case "clear-print-queue":
            {
                if (!CallerIsAdmin()) return Fail(NeedAdmin);
                var args = Arg<ClearQueueArgs>(req);
                // Needs only Windows admin rights. RestartSpooler is passed through, and the
                // returned text goes back in the reply.
                var message = await printShare.ClearQueueAsync(args.Printer, args.RestartSpooler);
                return Data(new { message });
            }
            case "wake":
                if (company.State != CompanyState.InCompany) return Fail("먼저 회사에 참가해 주세요.");
                // Wake returns false when this PC has no network card details for the target yet.
                return network.Wake(req.Arg ?? "")
                    ? Data(CompanyView())
                    : Fail("이 PC 의 랜카드 정보를 아직 모릅니다. 한 번 켜져서 연결된 뒤부터 켤 수 있습니다.");
            default:
                // Any unrecognised command name ends here with a failure.
                return Fail("알 수 없는 명령");
        }
    }
}
