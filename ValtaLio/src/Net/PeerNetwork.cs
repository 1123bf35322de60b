/*
 * Keeps an in-memory table of the other company PCs, keyed by device id, for the partial
 * PeerNetwork background service whose other parts do the HTTPS calls and discovery. Addresses
 * enter the table in two ways: Remember stores an address that has been confirmed, while Suggest
 * only parks a candidate until a Hello to it succeeds. MarkOk stamps each successful contact.
 * Peers joins the policy's device list with this table and reports a PC as online when its last
 * contact falls within OnlineWindow. The table also stores the MAC addresses that Wake uses to
 * send magic packets.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Claims;
using System.Text.Json;
using Syvenia.Core;
using ValtaLio.Audit;
using ValtaLio.Messages;
using ValtaLio.Search;
using ValtaLio.Sharing;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ValtaLio.Net;

/// <summary>
/// PC 간 HTTPS 통신과 상태 조회.
///
/// 같은 LAN 의 PC 는 UDP 브로드캐스트 알림으로 찾고, 알려진 주소는 30 초마다 Hello 로 확인한다.
/// </summary>
public sealed partial class PeerNetwork : BackgroundService
{
    private readonly CompanyStore _company;
    private readonly ShareIndex _index;
    private readonly MessageStore _messages;
    private readonly ILogger<PeerNetwork> _logger;

    /// <summary>
    /// A PC counts as online while its last successful contact is younger than this. With checks
    /// every 30 seconds, a LastOk from 90 s ago is online and one from 130 s ago is not.
    /// </summary>
    private static readonly TimeSpan OnlineWindow = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Only other PCs are stored here, because every writer returns early or skips when given this
    /// PC's own device id.
    /// </summary>
    private readonly ConcurrentDictionary<string, PeerState> _peers = new();
    private readonly string _peersPath = Path.Combine(AppInfo.DataDir, "company", "peers.json");
    /// <summary>
    /// One HttpClient is cached per expected device id. _httpThumb records which local certificate
    /// built those clients, and _httpGate makes the check-and-rebuild in Http happen under one
    /// lock.
    /// </summary>
    private readonly ConcurrentDictionary<string, HttpClient> _clients = new();
    private string _httpThumb = "";
    private readonly Lock _httpGate = new();
    // 메시지 배송은 한 번에 하나씩.
    private readonly SemaphoreSlim _deliverGate = new(1, 1);

    public PeerNetwork(CompanyStore company, ShareIndex index, MessageStore messages, ILogger<PeerNetwork> log)
    {
        _company = company;
        _index = index;
        _messages = messages;
        _logger = log;
    }

    // Wake-on-LAN 용 로컬 MAC 주소(유선/무선, 최대 4개).
    public static List<string> LocalMacs() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType is NetworkInterfaceType.Ethernet
                or NetworkInterfaceType.Wireless80211 or NetworkInterfaceType.GigabitEthernet)
            .Select(n => n.GetPhysicalAddress().ToString())
            .Where(m => m.Length == 12 && m != "000000000000").Distinct().Take(4).ToList();

    // 다른 PC 가 알려준 MAC 주소를 기억한다(16진수 12자리, 최대 4개).
    private void RememberMacs(string deviceId, List<string>? macs)
    {
        if (macs == null || macs.Count == 0 || deviceId == _company.File?.DeviceId) return;
        var p = _peers.GetOrAdd(deviceId, _ => new PeerState());
        // Keeps only strings of 12 hex digits, at most four, and replaces the stored list. For
        // example, "00AABB11CC22" is kept and "00-AA-BB-11-CC-22" is dropped, so an all-invalid
        // list empties Macs.
        p.Macs = macs.Where(m => m.Length == 12 && m.All(char.IsAsciiHexDigit)).Take(4).ToList();
    }

    // Wake-on-LAN 매직 패킷: 브로드캐스트와 마지막 주소의 서브넷 브로드캐스트로, 포트 9/7 에 보낸다.
    public bool Wake(string deviceId)
    {
        // Returns false only when no MAC is known. Send errors are swallowed, so true means
        // packets were sent, not that the PC woke up.
        if (!_peers.TryGetValue(deviceId, out var p) || p.Macs.Count == 0)
            return false;
        using var udp = new UdpClient { EnableBroadcast = true };
        foreach (var mac in p.Macs)
        {
            var bytes = Convert.FromHexString(mac);
            // A magic packet is six 0xFF bytes followed by the 6-byte MAC repeated 16 times, which
            // makes 6 + 96 = 102 bytes.
            var packet = new byte[6 + 16 * 6];
            for (var i = 0; i < 6; i++) packet[i] = 0xFF;
            for (var i = 0; i < 16; i++) Buffer.BlockCopy(bytes, 0, packet, 6 + i * 6, 6);
            foreach (var port in new[] { 9, 7 })
            {
                try { udp.Send(packet, packet.Length, new IPEndPoint(IPAddress.Broadcast, port)); }
                catch (SocketException) { }
                // 마지막 주소의 서브넷 브로드캐스트(10.1.1.189 → 10.1.1.255)로도 송신
                var ip = p.Address.Split(':')[0];
                // Address is stored as "ip:port", so the split keeps the IP. Only an IPv4 IP gives
                // a second target, made by replacing its last octet with 255.
                if (IPAddress.TryParse(ip, out var addr) && addr.AddressFamily == AddressFamily.InterNetwork)
                {
                    var sub = addr.GetAddressBytes();
                    sub[3] = 255;
                    try { udp.Send(packet, packet.Length, new IPEndPoint(new IPAddress(sub), port)); }
                    catch (SocketException) { }
                }
            }
        }
        return true;
    }

    // 그 PC 의 MAC 주소를 알고 있는지.
    public bool HasMacs(string deviceId) => _peers.TryGetValue(deviceId, out var p) && p.Macs.Count > 0;

    // 팀 PC 목록과 온라인 여부.
    public List<PeerView> Peers()
    {
        var policy = _company.Policy;
        var self = _company.File?.DeviceId;
        if (policy == null) return new();
        return policy.Devices.Select(d =>
        {
            _peers.TryGetValue(d.DeviceId, out var p);
            // This PC is always online. Another PC needs a LastOk inside OnlineWindow, and one
            // that has never answered keeps the default LastOk and shows offline. The list is
            // ordered self first, then online PCs, then by name.
            var online = d.DeviceId == self || (p != null && DateTimeOffset.UtcNow - p.LastOk < OnlineWindow);
            return new PeerView(d.DeviceId, d.Name, d.UserName, d.IsAdmin, d.DeviceId == self,
                online, d.Revoked, p?.Address, p?.LastOk);
        }).OrderByDescending(v => v.IsSelf).ThenByDescending(v => v.Online).ThenBy(v => v.Name).ToList();
    }

    // 확인된 주소를 기억한다.
    public void Remember(string deviceId, string address)
    {
        if (deviceId == _company.File?.DeviceId) return;
        var p = _peers.GetOrAdd(deviceId, _ => new PeerState());
        p.Address = address;
        // A candidate that equals the now-confirmed address is used up, so CheckAsync stops trying
        // it separately.
        if (p.Candidate == address) p.Candidate = "";
        p.LastSeen = DateTimeOffset.UtcNow;
    }

    // 외부에서 전해진 후보 주소를 받습니다. 연결에 성공하는 경우에만 교체됩니다.
    private void Suggest(string deviceId, string address)
    {
        // Rejects empty addresses and addresses longer than 64 characters, and never overwrites
        // Address. The candidate is promoted only when a later Hello to it succeeds and calls
        // Remember.
        if (deviceId == _company.File?.DeviceId || address.Length is > 64 or 0) return;
        var p = _peers.GetOrAdd(deviceId, _ => new PeerState());
        if (p.Address != address) p.Candidate = address;
    }

    // 연결 성공 시 기록한다. 온라인 판별에 쓴다.
    private void MarkOk(string deviceId)
    {
        // Updates only an existing entry. Callers have already created it through Remember or
        // found it with TryGetValue.
        if (_peers.TryGetValue(deviceId, out var p))
            p.LastOk = p.LastSeen = DateTimeOffset.UtcNow;
    }

    // 로컬 IPv4 주소. 루프백/터널과 169.254.x 는 제외.
    public static List<string> LocalAddresses() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                        n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork &&
                        !a.Address.ToString().StartsWith("169.254."))
            .Select(a => a.Address.ToString()).Distinct().ToList();
}
