/*
 * Runs the background loop that keeps peer addresses current. At start it seeds the peer table
 * from peers.json and starts the UDP listener. Then, every 30 seconds while the PC has joined a
 * company, it broadcasts its own announcement, Hellos each known or candidate address in parallel,
 * and saves the confirmed addresses. Announcements heard from other PCs of the same company
 * trigger an immediate Hello unless that PC was confirmed recently.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Syvenia.Core;
using ValtaLio.Audit;
using ValtaLio.Messages;
using ValtaLio.Search;
using ValtaLio.Sharing;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ValtaLio.Net;

public sealed partial class PeerNetwork
{
    public sealed record AccessWire(List<AccessEntry> Entries, bool Intact);

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // 지난번에 확인된 주소부터 시도한다.
        foreach (var s in JsonFile.Load<List<PeerSeen>>(_peersPath) ?? [])
        {
            if (s.DeviceId == _company.File?.DeviceId) continue;
            // Saved addresses are restored without LastOk, so these PCs show offline until a Hello
            // to them succeeds.
            _peers.GetOrAdd(s.DeviceId, _ => new PeerState()).Address = s.Address;
            if (s.Macs is { Count: > 0 }) RememberMacs(s.DeviceId, s.Macs);
        }
        // UDP 알림 수신은 따로 돈다.
        _ = Task.Run(() => ListenAsync(ct), ct);
        while (!ct.IsCancellationRequested)
        {
            if (_company.State == CompanyState.Joined)
            {
                Announce();
                // All PCs are checked in parallel, and each check is bounded by HelloAsync's
                // 4-second limit.
                await Task.WhenAll(CheckTargets().Select(t => CheckAsync(t.DeviceId, t.Address, t.Candidate, ct)));
                SavePeers();
            }
            // Cancellation is caught here so the loop condition ends the service cleanly.
            try { await Task.Delay(TimeSpan.FromSeconds(30), ct); }
            catch (OperationCanceledException) { }
        }
    }

    // 주소나 후보 주소를 아는, 폐기되지 않은 다른 PC.
    private List<(string DeviceId, string Address, string Candidate)> CheckTargets()
    {
        var policy = _company.Policy;
        var self = _company.File?.DeviceId;
        if (policy == null) return new();
        var list = new List<(string, string, string)>();
        foreach (var d in policy.Devices.Where(d => !d.Revoked && d.DeviceId != self))
            if (_peers.TryGetValue(d.DeviceId, out var p) && (p.Address.Length > 0 || p.Candidate.Length > 0))
                list.Add((d.DeviceId, p.Address, p.Candidate));
        return list;
    }

    private async Task CheckAsync(string deviceId, string address, string candidate, CancellationToken ct)
    {
        // The confirmed address is tried first. A candidate is tried only if that fails, and
        // success turns the candidate into the address through Remember.
        var ok = address.Length > 0 && await HelloAsync(deviceId, address, ct);
        if (ok) return;
        if (candidate.Length > 0 && candidate != address)
            await HelloAsync(deviceId, candidate, ct); // 후보 주소로 재시도
    }

    private void SavePeers()
    {
        try { JsonFile.Save(_peersPath, Known()); }
        catch (IOException) { }
    }

    // 같은 LAN 에 UDP 브로드캐스트로 내 주소를 알린다.
    private void Announce()
    {
        try
        {
            using var udp = new UdpClient { EnableBroadcast = true };
            // The payload is "SYVENIA1|company hash|device id|peer port" and is sent to UDP port
            // 7445.
            var hello = Encoding.UTF8.GetBytes($"SYVENIA1|{_company.CompanyHash}|{_company.File!.DeviceId}|{AppInfo.PeerPort}");
            udp.Send(hello, hello.Length, new IPEndPoint(IPAddress.Broadcast, AppInfo.DiscoveryPort));
        }
        catch (SocketException ex)
        {
            _logger.LogDebug(ex, "알림 실패");
        }
    }

    // 같은 회사 PC 의 알림을 받는다. 최근 확인되지 않은 PC 이면 알려온 주소로 Hello 를 보낸다.
    private async Task ListenAsync(CancellationToken ct)
    {
        try
        {
            using var udp = new UdpClient();
            // ReuseAddress is set before Bind, so the port can be shared with other sockets that
            // also set it.
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, AppInfo.DiscoveryPort));
            while (!ct.IsCancellationRequested)
            {
                var r = await udp.ReceiveAsync(ct);
                var parts = Encoding.UTF8.GetString(r.Buffer).Split('|');
                // Drops anything that is not four fields with the expected tag and company hash,
                // comes from this PC itself, carries a port outside 1 to 65535, or names a device
                // missing from the policy or revoked.
                if (parts.Length != 4 || parts[0] != "SYVENIA1" || parts[1] != _company.CompanyHash ||
                    parts[2] == _company.File?.DeviceId || !int.TryParse(parts[3], out var port) ||
                    port is < 1 or > 65535 ||
                    _company.Policy is not { } policy || !policy.Devices.Any(d => d.DeviceId == parts[2] && !d.Revoked))
                    continue;
                if (!(_peers.TryGetValue(parts[2], out var known) && DateTimeOffset.UtcNow - known.LastOk < OnlineWindow))
                    _ = HelloAsync(parts[2], $"{r.RemoteEndPoint.Address}:{port}", ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (SocketException ex)
        {
            _logger.LogWarning(ex, "PC 찾기(UDP {Port})를 시작하지 못했습니다.", AppInfo.DiscoveryPort);
        }
    }

    // PC 한 대의 주소와 확인 상태(메모리).
    private sealed class PeerState
    {
        /// <summary>
        /// LastSeen changes on every Remember and MarkOk, while LastOk changes only on a successful
        /// contact and alone decides whether a PC is online.
        /// </summary>
        public DateTimeOffset LastSeen;
        public DateTimeOffset LastOk;
        public string Address = "";
        // 다른 PC 가 알려준 주소. 연결에 성공해야 Address 가 된다.
        public string Candidate = "";
        public List<string> Macs = new(); // Wake-on-LAN 용
    }
}
