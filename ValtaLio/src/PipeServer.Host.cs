/*
 * The pipe server's own frame: one constructor that takes every part of the service once (the
 * other parts of this class read the same objects under several names, each set here), the loop
 * that listens on AppInfo.PipeName with one server stream per client, and the reply helpers.
 * Long commands run through BackgroundAsync as IpcJobs; the client keeps asking with "job".
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Syvenia.Core;
using ValtaLio.Audit;
using ValtaLio.Backup;
using ValtaLio.Messages;
using ValtaLio.Net;
using ValtaLio.Printing;
using ValtaLio.Scan;
using ValtaLio.Space;
using ValtaLio.Handover;
using ValtaLio.Work;

namespace ValtaLio;

public sealed partial class PipeServer(
    CompanyStore company, CompanyJoiner joiner, ServiceState state, UpdateWorker updates,
    PeerNetwork network, ShareIndex share, Transfers transfers, MessageStore messages,
    SpaceClient space, SharedSpace spaceService, PeerBackup backup, ExternalBackup externalBackup,
    UsbGuard usbGuard, UsbApproval usb, ScanInbox scanInbox, LocalPrinters printShare,
    VirtualPrinters printRemote, PcChecks pcCheck, AccessLog access, AccessAnchors accessCheck,
    LogonLog logons, WorkLog workLog, ManagePlan plan, HandoverWorker handover, DestroyLog destroy,
    DiskMonitor disks, IpcJobs jobs, ILogger<PipeServer> log) : BackgroundService
{
    private readonly CompanyStore _company = company;
    private readonly PeerNetwork _p2p = network;
    private readonly SpaceClient _spaceClient = space;
    private readonly SharedSpace _space = spaceService;
    private readonly PeerBackup _peerBack = backup;
    private readonly ManagePlan _plan = plan;
    private readonly PcChecks _check = pcCheck;
    private readonly ExternalBackup _external = externalBackup;
    private readonly DiskMonitor _disks = disks;
    private readonly LogonLog _logons = logons;
    private CancellationToken _stopping;

    /// <summary>지금 처리 중인 요청을 보낸 사람 — 작업(job)의 주인으로 남는다.</summary>
    private static readonly AsyncLocal<string?> CallerSid = new();

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        _stopping = ct;
        log.LogInformation("명령 파이프 {Pipe} 에서 기다립니다.", AppInfo.PipeName);
        while (!ct.IsCancellationRequested)
        {
            var pipe = Listen();
            try { await pipe.WaitForConnectionAsync(ct); }
            catch (OperationCanceledException) { await pipe.DisposeAsync(); break; }
            // 연결마다 따로 — 긴 명령이 다른 창의 요청을 막지 않는다.
            _ = Task.Run(() => ServeAsync(pipe, ct), ct);
        }
    }

    /// <summary>서버 스트림 하나. Windows 에서는 로그인한 사용자만 열 수 있게 ACL 을 건다.</summary>
    private static NamedPipeServerStream Listen()
    {
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream(AppInfo.PipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var acl = new PipeSecurity();
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(AppInfo.PipeName, PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, acl);
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        await using var _ = pipe;
        try
        {
            var req = await IpcWire.ReadAsync<IpcRequest>(pipe, ct);
            if (req is null) return;
            IpcResponse res;
            try { res = await HandleAsync(pipe, req, ct); }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                log.LogWarning(e, "명령 {Command} 처리 실패", req.Command);
                res = Fail(e.Message);
            }
            await IpcWire.WriteAsync(pipe, res, ct);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or JsonException or OperationCanceledException)
        {
            log.LogDebug(e, "파이프 연결이 끊겼습니다.");
        }
    }

    private IpcResponse Data<T>(T value) =>
        new(true, null, state.Snapshot(), JsonSerializer.SerializeToElement(value, Signing.Json));

    private IpcResponse Fail(string message) => new(false, message, state.Snapshot());

    private static T Arg<T>(IpcRequest req) =>
        JsonSerializer.Deserialize<T>(req.Arg ?? "null", Signing.Json) ?? throw new ArgumentException("요청 내용이 비어 있습니다.");

    /// <summary>진행 중인 작업의 응답 — 작업 id 와 진행률. 클라이언트가 "job" 으로 다시 묻는다.</summary>
    private IpcResponse Running(IpcJob job) =>
        new(true, null, state.Snapshot(), JsonSerializer.SerializeToElement(job.Progress, Signing.Json), job.Id);

    /// <summary>긴 명령은 작업으로 돌린다. 금방 끝나면 결과를, 아니면 진행 중 응답을 돌려준다.</summary>
    private async Task<IpcResponse> BackgroundAsync(Func<IpcJob, Task<IpcResponse>> work)
    {
        var job = jobs.Start(CallerSid.Value, work, _stopping);
        await Task.WhenAny(job.Task, Task.Delay(200));
        return job.Task.IsCompleted ? await job.Task : Running(job);
    }

    /// <summary>
    /// Stand-in for the Windows caller identity off Windows: inside RunAsClient the service runs
    /// as the pipe client's Unix user, so that user is the caller. It counts as an admin when it
    /// is root or the service's own user.
    /// </summary>
    private static (string Sid, bool Admin) UnixCaller(NamedPipeServerStream pipe)
    {
        var name = "";
        pipe.RunAsClient(() => name = Environment.UserName);
        return ("unix:" + name, name == "root" || name == Environment.UserName);
    }
}
