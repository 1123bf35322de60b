/*
 * Keeps a live registry of the other company devices and talks to them over HTTPS. Addresses come
 * from several sources: UDP broadcasts, incoming and outgoing hello calls, peer lists gossiped
 * inside hellos, and a saved peers file. A background loop runs every 30 seconds while the company
 * is joined. It broadcasts an announcement, says hello to every reachable device, and saves what
 * it learned. Each hello compares policy versions: the newer policy is pulled in, or ours is
 * pushed to a peer that is behind. Search and remote file opening fan out over one cached client.
 * That client presents the company TLS certificate and checks each server certificate with
 * company.Authenticate.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Syvenia.Core;
using ValtaLio.Api;
using ValtaLio.Config;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ValtaLio.Net;

public sealed class PeerNetwork(CompanyStore company, ShareIndex index, ILogger<PeerNetwork> log) : BackgroundService
{
    /// <summary>
    /// A device counts as online only if a direct exchange succeeded within this window. With the
    /// 30-second loop, that allows about three missed rounds before it shows offline.
    /// </summary>
    private static readonly TimeSpan OnlineWindow = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Address holds host:port. LastSeen moves on any sighting, including gossip. LastOk moves only
    /// when a request to or from that device succeeds.
    /// </summary>
    private sealed class PeerState
    {
        public string Address = "";
        public DateTimeOffset LastSeen;
        public DateTimeOffset LastOk;
    }

    /// <summary>
    /// Keyed by device id. Remember and Gossip never add our own id. Fields of a PeerState are
    /// written without locks from several tasks.
    /// </summary>
    private readonly ConcurrentDictionary<string, PeerState> _peers = [];
    /// <summary>
    /// Holds the output of Known(). It is read once at startup and rewritten after each hello round
    /// and after AddPeerAsync.
    /// </summary>
    private readonly string _peersPath = Path.Combine(AppInfo.DataDir, "company", "peers.json");
    /// <summary>
    /// The cached client is tied to the thumbprint in _httpThumb and is rebuilt when
    /// company.TlsCert changes.
    /// </summary>
    private HttpClient? _http;
    private string _httpThumb = "";

    /// <summary>
    /// Rows come from the policy's device list, so an address learned by gossip alone never appears
    /// here. Rows are ordered self first, then online, then by name.
    /// </summary>
    public List<PeerView> Peers()
    {
        var p = company.Policy;
        var self = company.File?.DeviceId;
        if (p is null) return [];
        return p.Devices.Select(d =>
        {
            _peers.TryGetValue(d.DeviceId, out var ps);
            // LastOk stays at its default minimum until MarkOk runs, so a device that was only
            // remembered or gossiped shows offline.
            var online = d.DeviceId == self || (ps is not null && DateTimeOffset.UtcNow - ps.LastOk < OnlineWindow);
            return new PeerView(d.DeviceId, d.Name, d.UserName, d.IsAdmin,
                d.DeviceId == self, online, d.Revoked, ps?.Address, ps is null ? null : ps.LastOk);
        }).OrderByDescending(v => v.IsSelf).ThenByDescending(v => v.Online).ThenBy(v => v.Name).ToList();
    }

    /// <summary>
    /// Overwrites the address unconditionally, unlike Gossip, but leaves LastOk alone, so this
    /// alone never makes a device online.
    /// </summary>
    public void Remember(string deviceId, string address)
    {
        if (deviceId == company.File?.DeviceId) return;
        var ps = _peers.GetOrAdd(deviceId, _ => new PeerState());
        ps.Address = address;
        ps.LastSeen = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Ignores ids that are not in the dictionary, which is why callers run Remember before it.
    /// </summary>
    private void MarkOk(string deviceId)
    {
        if (_peers.TryGetValue(deviceId, out var ps)) ps.LastOk = ps.LastSeen = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Returns IPv4 addresses of interfaces that are up, leaving out loopback, tunnel and
    /// link-local 169.254.x.x addresses.
    /// </summary>
    public static List<string> LocalAddresses() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                     && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork
                && !a.Address.ToString().StartsWith("169.254."))
            .Select(a => a.Address.ToString()).Distinct().ToList();

    /// <summary>
    /// Throws if no TLS certificate exists yet, which means the device has not joined.
    /// </summary>
    private HttpClient Http()
    {
        var cert = company.TlsCert ?? throw new InvalidOperationException("아직 회사에 참가하지 않았습니다.");
        if (_http is not null && _httpThumb == cert.Thumbprint) return _http;
        _ = company.CaCert;
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(3),
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
            SslOptions = new SslClientAuthenticationOptions
            {
                ClientCertificates = [cert],
                RemoteCertificateValidationCallback = (_, c, _, _) =>
                    c is X509Certificate2 server && company.Authenticate(server) is not null,
            },
        };
        // The 30-minute client timeout has to cover streamed file downloads. Shorter deadlines for
        // hello and search come from linked cancellation tokens.
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(30) };
        _httpThumb = cert.Thumbprint;
        return _http;
    }

    private static Uri Url(string address, string path) => new($"https://{address}{path}");

    /// <summary>미가입 PC → 관리자 PC. 서버 인증서를 그대로 받아 한 번에 끝낸다.</summary>
    public static async Task<(JoinHttpResponse Res, X509Certificate2 Server)> PostJoinAsync(
        string address, JoinHttpRequest body, CancellationToken ct)
    {
        // Set inside the validation callback during the TLS handshake, before any response is
        // read. It is returned to the caller alongside the join response.
        X509Certificate2? server = null;
        using var http = new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(5),
            SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (_, c, _, _) =>
                {
                    // Copied into a new X509Certificate2 so the certificate outlives the
                    // connection that supplied it.
                    server = c is null ? null : new X509Certificate2(c);
                    return c is not null;
                },
            },
        }) { Timeout = TimeSpan.FromSeconds(15) };

        var res = await http.PostAsJsonAsync(Url(address, "/join/request"), body, Signing.Json, ct);
        // A non-success status becomes an exception carrying the server's error text.
        if (!res.IsSuccessStatusCode) throw new InvalidOperationException(await ErrorText(res, ct));
        return (await res.Content.ReadFromJsonAsync<JoinHttpResponse>(Signing.Json, ct)
            ?? throw new InvalidOperationException("응답이 비어 있습니다."),
            server ?? throw new InvalidOperationException("관리자 PC 인증서를 받지 못했습니다."));
    }

    /// <summary>참가 신청 상태 확인. 서버 인증서가 회사 CA 가 발급했는지는 검사한다.</summary>
    public static async Task<JoinStatusResponse> GetJoinStatusAsync(
        string address, string requestId, string deviceId, X509Certificate2 ca, CancellationToken ct)
    {
        using var http = new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(5),
            SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (_, c, _, _) =>
                    c is X509Certificate2 s && Pki.IsIssuedBy(s, ca),
            },
        }) { Timeout = TimeSpan.FromSeconds(15) };

        // The same request id and device id used at join time identify the application being
        // polled.
        var res = await http.GetAsync(Url(address, $"/join/status/{requestId}?deviceId={deviceId}"), ct);
        if (!res.IsSuccessStatusCode) throw new InvalidOperationException(await ErrorText(res, ct));
        return await res.Content.ReadFromJsonAsync<JoinStatusResponse>(Signing.Json, ct)
            ?? throw new InvalidOperationException("응답이 비어 있습니다.");
    }

    /// <summary>
    /// Expects a JSON body like {"error": "..."}. If the body is not JSON or has no error property,
    /// it returns a generic message with the status code. For example, an HTML body with status 502
    /// yields "연결 오류 (502)".
    /// </summary>
    public static async Task<string> ErrorText(HttpResponseMessage res, CancellationToken ct)
    {
        var text = await res.Content.ReadAsStringAsync(ct);
        try
        {
            return System.Text.Json.JsonDocument.Parse(text).RootElement.GetProperty("error").GetString() ?? text;
        }
        catch
        {
            return $"연결 오류 ({(int)res.StatusCode})";
        }
    }

    /// <summary>hello 요청을 받은 쪽.</summary>
    public HelloResponse HandleHello(PolicyDevice from, HelloRequest req, IPAddress remote)
    {
        Remember(from.DeviceId, $"{FormatIp(remote)}:{req.Port}");
        MarkOk(from.DeviceId);
        foreach (var p in req.Peers) Gossip(p);
        var p2 = company.Policy;
        // A policy envelope is attached only when ours is strictly newer than the caller's. With
        // equal or older versions, null is sent.
        var envelope = p2 is not null && p2.Version > req.PolicyVersion ? company.File?.Policy : null;
        return new HelloResponse(company.File!.DeviceId, p2?.Version ?? 0, envelope, Known());
    }

    /// <summary>관리자 PC 말고 다른 사람이 아는 주소도 우리에게 전한다.</summary>
    private void Gossip(PeerSeen p)
    {
        if (p.DeviceId == company.File?.DeviceId) return;
        // A new entry starts with the gossiped address and a minimum LastSeen, so the check below
        // adopts the gossiped time. An existing entry changes only when the gossip is newer.
        // LastOk is never touched here.
        var ps = _peers.GetOrAdd(p.DeviceId, _ => new PeerState { Address = p.Address });
        if (p.LastSeen > ps.LastSeen) { ps.Address = p.Address; ps.LastSeen = p.LastSeen; }
    }

    /// <summary>
    /// Entries with an empty address are left out, so they are neither shared nor saved.
    /// </summary>
    private List<PeerSeen> Known() => _peers
        .Where(kv => kv.Value.Address.Length > 0)
        .Select(kv => new PeerSeen(kv.Key, kv.Value.Address, kv.Value.LastSeen))
        .ToList();

    /// <summary>IPv6 매핑 IPv4(::ffff:a.b.c.d)를 원래 표기로 되돌린다.</summary>
    private static string FormatIp(IPAddress ip) =>
        ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4().ToString() : ip.ToString();

    /// <summary>
    /// 다른 PC 에 전화를 건다. 새 정책이 왔으면 받고, 놓친 정책이 있으면 밀어 넣는다.
    /// 받은 응답의 인증서는 이미 핀으로 검증됐으므로 믿어도 된다.
    /// </summary>
    public async Task<bool> HelloAsync(string deviceId, string address, CancellationToken ct)
    {
        try
        {
            // One four-second deadline, linked to the caller's token, covers the request, reading
            // the body, and any policy push that follows.
            using var to = CancellationTokenSource.CreateLinkedTokenSource(ct);
            to.CancelAfter(TimeSpan.FromSeconds(4));
            var res = await Http().PostAsJsonAsync(Url(address, "/p2p/hello"),
                new HelloRequest(company.File!.DeviceId, company.Policy?.Version ?? 0, AppInfo.PeerPort, Known()),
                Signing.Json, to.Token);
            if (!res.IsSuccessStatusCode) return false;
            var body = await res.Content.ReadFromJsonAsync<HelloResponse>(Signing.Json, to.Token);
            if (body is null) return false;
            // The entry is keyed by the device id the responder reports about itself.
            Remember(body.DeviceId, address);
            MarkOk(body.DeviceId);
            foreach (var p in body.Peers) Gossip(p);

            // If our stored policy is ahead of the peer's version, ours is pushed over the same
            // deadline.
            if (body.Policy is not null && company.TryAcceptPolicy(body.Policy))
                log.LogInformation("새 정책 v{V} 를 받았습니다.", company.Policy?.Version);
            else if (body.PolicyVersion < (company.Policy?.Version ?? 0))
                await PushPolicyAsync(address, to.Token);
            return true;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or OperationCanceledException or IOException)
        {
            return false;
        }
    }

    private async Task PushPolicyAsync(string address, CancellationToken ct)
    {
        // The response status is not examined. Transport exceptions propagate to the caller.
        var env = company.File?.Policy;
        if (env is not null)
            await Http().PostAsJsonAsync(Url(address, "/p2p/policy"), env, Signing.Json, ct);
    }

    /// <summary>정책을 바꾼 직후 모두에게 알린다.</summary>
    public async Task BroadcastPolicyAsync()
    {
        // Pushes go out in parallel with no deadline other than the client timeout. Failures are
        // swallowed, and the periodic hello will push again to any peer still behind.
        await Task.WhenAll(TargetPeers().Select(async t =>
        {
            try { await PushPolicyAsync(t.Address, CancellationToken.None); } catch { /* 다음에 */ }
        }));
    }

    private List<(string DeviceId, string Address)> TargetPeers()
    {
        var p = company.Policy;
        var self = company.File?.DeviceId;
        if (p is null) return [];
        // Selects devices that are not revoked and not self, and that have a known non-empty
        // address.
        return p.Devices.Where(d => !d.Revoked && d.DeviceId != self)
            .Select(d =>
            {
                _peers.TryGetValue(d.DeviceId, out var ps);
                return (d.DeviceId, ps?.Address ?? "");
            })
            .Where(t => t.Item2.Length > 0)
            .ToList();
    }

    /// <summary>주소로 직접 추가한다. 성공하면 true.</summary>
    public async Task<bool> AddPeerAsync(string address, CancellationToken ct)
    {
        try
        {
            // Unlike HelloAsync, this call has no short deadline, ignores gossiped peers, never
            // pushes our policy, and saves the peers file at once.
            var res = await Http().PostAsJsonAsync(Url(address, "/p2p/hello"),
                new HelloRequest(company.File!.DeviceId, company.Policy?.Version ?? 0, AppInfo.PeerPort, Known()),
                Signing.Json, ct);
            if (!res.IsSuccessStatusCode) return false;
            var body = await res.Content.ReadFromJsonAsync<HelloResponse>(Signing.Json, ct);
            if (body is null) return false;
            Remember(body.DeviceId, address);
            MarkOk(body.DeviceId);
            if (body.Policy is not null) company.TryAcceptPolicy(body.Policy);
            SavePeers();
            return true;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
        {
            return false;
        }
    }

    public async Task<SearchView> SearchAsync(string query, CancellationToken ct)
    {
        // Throws if not joined, and First throws if our own device is missing from the policy.
        var p = company.Policy!;
        var self = company.File!;

        // 내 인덱스는 바로
        var me = p.Devices.First(d => d.DeviceId == self.DeviceId);
        var hits = index.Search(query, 200, true).Select(h => h with
        {
            DeviceId = me.DeviceId, DeviceName = me.Name, UserName = me.UserName,
        }).ToList();

        // 라이선스가 없는 PC 라면 찾아도 되지만 받을 수는 없다
        var blocked = company.Usage().Blocked;
        // When usage is blocked, only local hits are returned, with zero targets queried.
        if (blocked is not null) return new SearchView(query, hits, 0, 0, [], blocked);

        // 다른 PC 들에게 동시에 묻기
        var targets = p.Devices.Where(d => !d.Revoked && d.DeviceId != self.DeviceId).ToList();
        var answered = 0;
        var offline = new List<string>();

        // Peers are queried concurrently. hits and offline are shared lists, so they are locked,
        // and answered is incremented atomically.
        await Task.WhenAll(targets.Select(async d =>
        {
            // A device with no known address is reported offline without sending any request.
            if (!_peers.TryGetValue(d.DeviceId, out var ps) || ps.Address.Length == 0)
            {
                lock (offline) offline.Add(d.UserName);
                return;
            }
            try
            {
                using var to = CancellationTokenSource.CreateLinkedTokenSource(ct);
                to.CancelAfter(TimeSpan.FromSeconds(3));
                // Each peer gets three seconds. A slow peer does not hold up the rest beyond that.
                var res = await Http().PostAsJsonAsync(Url(ps.Address, "/p2p/search"),
                    new SearchRequest(query, 200), Signing.Json, to.Token);
                res.EnsureSuccessStatusCode();
                var theirs = await res.Content.ReadFromJsonAsync<List<SearchHit>>(Signing.Json, to.Token) ?? [];
                MarkOk(d.DeviceId);
                Interlocked.Increment(ref answered);
                lock (hits) hits.AddRange(theirs.Select(h =>
                    h with { DeviceId = d.DeviceId, DeviceName = d.Name, UserName = d.UserName }));
            }
            catch (Exception)
            {
                lock (offline) offline.Add(d.UserName);
            }
        }));

        // Hits whose file name contains the query come first, then newer files. Each device
        // returns up to 200 hits and the merged list is capped at 500.
        var merged = hits
            .OrderByDescending(h => h.FileName.Contains(query, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(h => h.Modified)
            .Take(500).ToList();
        return new SearchView(query, merged, targets.Count, answered, offline, null);
    }

    /// <summary>그 PC 의 파일 바이트 스트림과 전체 크기 (Dispose 로 연결 정리).</summary>
    public async Task<(Stream Body, long Length)> OpenRemoteFileAsync(string deviceId, long fileId, CancellationToken ct)
    {
        if (company.Usage().Blocked is { } b) throw new InvalidOperationException(b);
        if (!_peers.TryGetValue(deviceId, out var ps) || ps.Address.Length == 0)
            throw new InvalidOperationException("그 PC 가 꺼져 있거나 찾을 수 없습니다.");
        // ResponseHeadersRead lets the body stream as it arrives. The caller owns the returned
        // stream, and the length is -1 when no Content-Length header is present.
        var res = await Http().GetAsync(Url(ps.Address, $"/p2p/file/{fileId}"),
            HttpCompletionOption.ResponseHeadersRead, ct);
        if (!res.IsSuccessStatusCode) throw new InvalidOperationException(await ErrorText(res, ct));
        return (await res.Content.ReadAsStreamAsync(ct), res.Content.Headers.ContentLength ?? -1);
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Saved peers are loaded through Gossip, so their saved LastSeen is kept and none of them
        // starts online.
        foreach (var p in JsonFile.Load<List<PeerSeen>>(_peersPath) ?? [])
            Gossip(p);

        // The UDP listener runs alongside the loop and is not awaited. It stops through the same
        // token.
        _ = Task.Run(() => ListenAsync(ct), ct);

        while (!ct.IsCancellationRequested)
        {
            if (company.State == CompanyState.Joined)
            {
                Announce();
                // All hellos run concurrently, each bounded by its four-second deadline, before
                // the peers file is saved.
                await Task.WhenAll(TargetPeers().Select(t => HelloAsync(t.DeviceId, t.Address, ct)));
                SavePeers();
            }
            // Cancellation ends the delay early, and the loop condition then exits.
            try { await Task.Delay(TimeSpan.FromSeconds(30), ct); }
            catch (OperationCanceledException) { }
        }
    }

    private void SavePeers()
    {
        // IO failures are ignored. The next round writes the file again.
        try { JsonFile.Save(_peersPath, Known()); } catch (IOException) { }
    }

    /// <summary>첫 연결용 알림. 비밀은 담지 않는다 (해시·기기 ID·포트뿐).</summary>
    private void Announce()
    {
        try
        {
            using var udp = new UdpClient { EnableBroadcast = true };
            // The pipe-separated layout (marker, company hash, device id, port) must match the
            // parsing in ListenAsync.
            var msg = Encoding.UTF8.GetBytes($"SYVENIA1|{company.CompanyHash}|{company.File!.DeviceId}|{AppInfo.PeerPort}");
            udp.Send(msg, msg.Length, new IPEndPoint(IPAddress.Broadcast, 7445));
        }
        catch (SocketException e) { log.LogDebug(e, "알림 실패"); }
    }

    private async Task ListenAsync(CancellationToken ct)
    {
        try
        {
            using var udp = new UdpClient();
            // ReuseAddress lets more than one socket bind the same UDP port on this machine.
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, 7445));

            while (!ct.IsCancellationRequested)
            {
                var r = await udp.ReceiveAsync(ct);
                var s = Encoding.UTF8.GetString(r.Buffer).Split('|');
                // Packets with the wrong field count or marker, packets from another company, and
                // our own broadcasts are dropped.
                if (s.Length != 4 || s[0] != "SYVENIA1") continue;
                if (s[1] != company.CompanyHash || s[2] == company.File?.DeviceId) continue;
                // Ports outside 1–65535 or non-numeric ports are dropped.
                if (!int.TryParse(s[3], out var port) || port is < 1 or > 65535) continue;

                // Checked before Remember so that only new or stale peers trigger a hello.
                // Broadcasts from recently confirmed peers only refresh the address.
                var known = _peers.TryGetValue(s[2], out var ps) && DateTimeOffset.UtcNow - ps.LastOk < OnlineWindow;
                Remember(s[2], $"{r.RemoteEndPoint.Address}:{port}");
                // Fire-and-forget: the hello's result is not awaited, so listening continues
                // immediately.
                if (!known) _ = HelloAsync(s[2], $"{r.RemoteEndPoint.Address}:{port}", ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (SocketException e) { log.LogWarning(e, "PC 찾기(UDP {Port})를 시작하지 못했습니다.", 7445); }
    }
}
