/*
 * Joins this PC to a company from an invite code. The code is the first 8 characters of the
 * company CA fingerprint followed by the 8-character join secret. BeginAsync fetches the CA from
 * the admin PC and checks it against the code, makes this PC's key, posts the join request and
 * keeps the answer in CompanyStore. A background loop then asks the admin PC every few seconds
 * until the request is approved (certificate and policy stored, and the admin PC's address handed
 * to PeerNetwork) or rejected (reason in JoinMessage). After a restart, a join still waiting for approval is picked up again.
 */
using System.Security.Cryptography.X509Certificates;
using Syvenia.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ValtaLio.Net;

/// <summary>초대 코드로 회사에 참가하고 관리자 승인을 기다린다.</summary>
public sealed class CompanyJoiner(CompanyStore company, PeerNetwork peers, ILogger<CompanyJoiner> log) : BackgroundService
{
    private static readonly TimeSpan Every = TimeSpan.FromSeconds(3);
    private CancellationToken _stopping;
    private CancellationTokenSource? _poll;

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _stopping = stoppingToken;
        // 서비스가 다시 시작돼도 승인을 계속 기다린다.
        if (company.State == CompanyState.Pending) Poll();
        return Task.CompletedTask;
    }

    public async Task BeginAsync(JoinCompanyArgs args, CancellationToken ct)
    {
        if (company.State == CompanyState.Joined) throw new InvalidOperationException("이미 회사에 들어와 있습니다.");
        var code = Crockford.Normalize(args.InviteCode ?? "");
        if (code.Length != 16) throw new InvalidOperationException("초대 코드가 올바르지 않습니다. 16자를 다시 확인해 주세요.");
        var address = args.Address.Trim();
        if (!address.Contains(':')) address += $":{AppInfo.DefaultPeerPort}";

        using var ca = await PeerNetwork.FetchJoinCaAsync(address, code[..8], ct);
        var (pub, key) = Pki.CreateDeviceKey();
        var req = new JoinHttpRequest(code[8..], company.File?.DeviceId ?? CompanyStore.NewId(),
            Environment.MachineName, args.UserName.Trim(), pub);
        var res = await PeerNetwork.PostJoinAsync(address, req, ca, ct);
        company.BeginJoin(address, req, res, ca.ExportCertificatePem(), key);
        log.LogInformation("{Company} 에 참가를 요청했습니다 ({Address}).", res.CompanyName, address);
        Poll();
    }

    // 앞의 확인 반복을 멈추고 새로 시작한다.
    private void Poll()
    {
        var next = CancellationTokenSource.CreateLinkedTokenSource(_stopping);
        Interlocked.Exchange(ref _poll, next)?.Cancel();
        _ = Task.Run(() => PollAsync(next.Token));
    }

    private async Task PollAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && company.File is { Join: { } ticket, CaCertPem: { } caPem } f)
        {
            try
            {
                using var ca = X509Certificate2.CreateFromPem(caPem);
                var status = await PeerNetwork.GetJoinStatusAsync(ticket.Address, ticket.RequestId, f.DeviceId, ca, ct);
                if (company.TakeJoinStatus(status))
                {
                    log.LogInformation("참가 요청 결과: {Status}", status.Status);
                    // 승인됐으면 관리자 PC 주소를 알려 두어 다음 확인 때 바로 Hello 한다.
                    if (company.State == CompanyState.Joined && company.Policy?.Devices.FirstOrDefault(d => d.IsAdmin) is { } admin)
                        peers.Remember(admin.DeviceId, ticket.Address);
                    return;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException or IOException)
            {
                // 관리자 PC 가 꺼져 있거나 닿지 않으면 조금 뒤 다시 묻는다.
                log.LogDebug(ex, "참가 상태 확인 실패");
            }
            try { await Task.Delay(Every, ct); } catch (OperationCanceledException) { return; }
        }
    }
}
