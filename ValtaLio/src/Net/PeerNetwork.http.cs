/*
 * Carries every HTTPS exchange with other PCs, using clients that present this PC's company
 * certificate and accept a server only if its certificate authenticates as the expected device.
 * Hello is the core round trip. Each side records the other's address and MACs, passes gossip
 * about known peers, flushes queued messages, and the side with the older policy receives the
 * newer one. The join helpers run before this PC has a certificate, so they trust the server by
 * checking it against the company CA instead. The fan-out helpers query all PCs in parallel and
 * collect the PCs that did not answer by user name.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Syvenia.Core;
using ValtaLio.Audit;
using ValtaLio.Search;
using ValtaLio.Sharing;
using Microsoft.Extensions.Logging;

namespace ValtaLio.Net;

public sealed partial class PeerNetwork
{
    // PC 별 HttpClient. 내 인증서가 바뀌면 모두 새로 만든다. 상대 인증서가 기대한 PC 의 것인지 확인한다.
    private HttpClient Http(string expect)
    {
        // The client certificate comes from the company store, so no peer traffic is possible
        // before joining.
        var cert = _company.TlsCert ?? throw new InvalidOperationException("아직 회사에 참가하지 않았습니다.");
        lock (_httpGate)
        {
            // When the local certificate changes, every cached client is disposed and rebuilt, so
            // no client keeps presenting the old certificate.
            if (_httpThumb != cert.Thumbprint)
            {
                foreach (var old in _clients.Values) old.Dispose();
                _clients.Clear();
                _httpThumb = cert.Thumbprint;
            }
            // The client is keyed by expected device id. Its validation callback rejects any
            // server whose certificate does not authenticate as exactly that device, even one from
            // another valid company PC. The 30-minute timeout leaves room for long file streams.
            return _clients.GetOrAdd(expect, id => new HttpClient(new SocketsHttpHandler
            {
                ConnectTimeout = TimeSpan.FromSeconds(3),
                PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
                SslOptions = new SslClientAuthenticationOptions
                {
                    ClientCertificates = new X509CertificateCollection { cert },
                    // 상대 인증서가 기대한 PC 의 것일 때만 연결
                    RemoteCertificateValidationCallback = (_, c, _, _) =>
                        c is X509Certificate2 x && _company.Authenticate(x)?.DeviceId == id,
                },
            })
            { Timeout = TimeSpan.FromMinutes(30) });
        }
    }

    // 주소만 아는 PC 에 Hello — 상대 인증서로 어느 PC 인지 알아낸다.
    private async Task<(HelloResponse? H, string? Device)> HelloUnknownAsync(string address, CancellationToken ct)
    {
        var cert = _company.TlsCert ?? throw new InvalidOperationException("아직 회사에 참가하지 않았습니다.");
        // Set inside the TLS handshake callback, so after the call it names the device the
        // server's certificate belongs to, or stays null if the certificate was rejected.
        string? who = null;
        using var http = new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(3),
            SslOptions = new SslClientAuthenticationOptions
            {
                ClientCertificates = new X509CertificateCollection { cert },
                RemoteCertificateValidationCallback = (_, c, _, _) =>
                {
                    if (c is X509Certificate2 x) { who = _company.Authenticate(x)?.DeviceId; return who != null; }
                    return false;
                },
            },
        })
        { Timeout = TimeSpan.FromSeconds(10) };
        // Macs is sent as null here, unlike in HelloAsync.
        var res = await http.PostAsJsonAsync(Url(address, "/p2p/hello"), new HelloRequest(
            _company.File!.DeviceId, _company.Policy?.Version ?? 0, AppInfo.PeerPort, Known(), null), Signing.Json, ct);
        // The device id from the handshake is returned even on an HTTP failure, and AddPeerAsync
        // compares it with the device id in the response body.
        if (!res.IsSuccessStatusCode) return (null, who);
        return (await res.Content.ReadFromJsonAsync<HelloResponse>(Signing.Json, ct), who);
    }

    private static Uri Url(string address, string path) => new($"https://{address}{path}");

    // 참가 전 관리자 PC 에서 회사 CA 를 받는다. 지문이 초대 코드와 맞고, 서버 인증서가 그 CA 로 발급됐는지 확인한다.
    public static async Task<X509Certificate2> FetchJoinCaAsync(string address, string fp, CancellationToken ct)
    {
        X509Certificate2? server = null;
        using var http = new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(5),
            SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (_, c, _, _) =>
                {
                    // Any server certificate is accepted during the handshake but copied for
                    // checking afterwards, because the CA needed to verify it only arrives in the
                    // response.
                    server = c == null ? null : new X509Certificate2(c);
                    return c != null;
                },
            },
        })
        { Timeout = TimeSpan.FromSeconds(15) };
        var res = await http.GetAsync(Url(address, "/join/ca"), ct);
        if (res.StatusCode == HttpStatusCode.NotFound)
            throw new InvalidOperationException(
                "관리자 PC 의 Syvenia 이 예전 버전입니다. 관리자 PC 를 먼저 최신 버전으로 업데이트한 뒤 다시 참가해 주세요.");
        if (!res.IsSuccessStatusCode) throw new InvalidOperationException(await ErrorText(res, ct));
        var pem = (await res.Content.ReadFromJsonAsync<JoinCaResponse>(Signing.Json, ct))?.CaCertPem;
        if (pem == null) throw new InvalidOperationException("응답이 비어 있습니다.");
        // The invite code carries the start of the CA fingerprint, so a prefix match ties the
        // downloaded CA to that code.
        if (!Pki.Fingerprint(pem).StartsWith(fp, StringComparison.Ordinal))
            throw new InvalidOperationException("초대 코드와 연결한 PC 의 회사가 다릅니다. 주소와 코드를 다시 확인해 주세요.");
        var ca = X509Certificate2.CreateFromPem(pem);
        // The server's own certificate must chain to the same CA, so a different PC cannot serve a
        // genuine CA copy it did not issue a certificate under.
        if (server == null || !Pki.IsIssuedBy(server, ca))
        {
            // The caller owns the returned CA certificate. It is disposed here only on the failure
            // path.
            ca.Dispose();
            throw new InvalidOperationException("관리자 PC 의 인증서를 확인할 수 없습니다.");
        }
        return ca;
    }

    /// <summary>
    /// Unlike the join CA fetch, a join request only talks to a server whose certificate was issued
    /// by the CA fetched earlier.
    /// </summary>
    public static async Task<JoinHttpResponse> PostJoinAsync(string address, JoinHttpRequest body,
        X509Certificate2 ca, CancellationToken ct)
    {
        using var http = new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(5),
            SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (_, c, _, _) =>
                    c is X509Certificate2 x && Pki.IsIssuedBy(x, ca),
            },
        })
        { Timeout = TimeSpan.FromSeconds(15) };
        var res = await http.PostAsJsonAsync(Url(address, "/join/request"), body, Signing.Json, ct);
        if (!res.IsSuccessStatusCode) throw new InvalidOperationException(await ErrorText(res, ct));
        return await res.Content.ReadFromJsonAsync<JoinHttpResponse>(Signing.Json, ct)
            ?? throw new InvalidOperationException("응답이 비어 있습니다.");
    }

    /// <summary>
    /// requestId and deviceId are placed into the path and query as they are.
    /// </summary>
    public static async Task<JoinStatusResponse> GetJoinStatusAsync(string address, string requestId,
        string deviceId, X509Certificate2 ca, CancellationToken ct)
    {
        using var http = new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(5),
            SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (_, c, _, _) =>
                    c is X509Certificate2 x && Pki.IsIssuedBy(x, ca),
            },
        })
        { Timeout = TimeSpan.FromSeconds(15) };
        var res = await http.GetAsync(Url(address, $"/join/status/{requestId}?deviceId={deviceId}"), ct);
        if (!res.IsSuccessStatusCode) throw new InvalidOperationException(await ErrorText(res, ct));
        return await res.Content.ReadFromJsonAsync<JoinStatusResponse>(Signing.Json, ct)
            ?? throw new InvalidOperationException("응답이 비어 있습니다.");
    }

    /// <summary>
    /// Shows the server's {"error": "..."} text when there is one. A JSON null error gives back the
    /// raw body. A non-JSON body or a missing "error" throws, which is caught to give a generic
    /// message such as "연결 오류 (502)" for status 502.
    /// </summary>
    public static async Task<string> ErrorText(HttpResponseMessage res, CancellationToken ct)
    {
        var body = await res.Content.ReadAsStringAsync(ct);
        try { return JsonDocument.Parse(body).RootElement.GetProperty("error").GetString() ?? body; }
        catch { return $"연결 오류 ({(int)res.StatusCode})"; }
    }

    // 다른 PC 의 Hello 처리: 주소/MAC 을 기억하고 대기 메시지를 보낸다. 내 정책이 더 새로우면 함께 돌려준다.
    public HelloResponse HandleHello(PolicyDevice from, HelloRequest req, IPAddress remote)
    {
        // The address is the socket's remote IP plus the port the sender says it listens on, since
        // the source port of a request is not the listening port.
        Remember(from.DeviceId, $"{FormatIp(remote)}:{req.Port}");
        MarkOk(from.DeviceId);
        RememberMacs(from.DeviceId, req.Macs);
        // Delivery is not awaited, so the Hello reply does not wait on messages queued for the
        // sender.
        _ = DeliverAsync(from.DeviceId, CancellationToken.None);
        foreach (var p in req.Peers)
            Gossip(p);
        var policy = _company.Policy;
        // The policy blob is included only when this PC's policy is newer. For example, mine at v7
        // and theirs at v5 sends it, while equal versions send null.
        var policyBlob = policy != null && policy.Version > req.PolicyVersion ? _company.File?.Policy : null;
        return new HelloResponse(_company.File!.DeviceId, policy?.Version ?? 0, policyBlob, Known(), LocalMacs());
    }

    // 다른 PC 가 알려준 주소는 후보로만 받는다. 최근 연결된 PC 는 건드리지 않는다.
    private void Gossip(PeerSeen p)
    {
        // Gossip is considered only for devices listed and not revoked in the current policy.
        if (p.DeviceId == _company.File?.DeviceId || _company.Policy is not { } policy
            || !policy.Devices.Any(d => d.DeviceId == p.DeviceId && !d.Revoked)) return;
        var local = _peers.GetOrAdd(p.DeviceId, _ => new PeerState());
        // A PC that answered within OnlineWindow keeps its confirmed address. Otherwise a
        // different gossiped address becomes only a candidate.
        if (local.Address != p.Address && DateTimeOffset.UtcNow - local.LastOk >= OnlineWindow)
            Suggest(p.DeviceId, p.Address);
        // Gossiped MACs fill in only when none are known, so first-hand MACs from the device
        // itself are not replaced.
        if (local.Macs.Count == 0 && p.Macs is { Count: > 0 })
            RememberMacs(p.DeviceId, p.Macs);
    }

    /// <summary>
    /// Lists only peers with a confirmed address. The same list is sent in Hellos and saved to
    /// peers.json.
    /// </summary>
    private List<PeerSeen> Known()
        => _peers.Where(kv => kv.Value.Address.Length > 0)
            .Select(kv => new PeerSeen(kv.Key, kv.Value.Address, kv.Value.LastSeen, kv.Value.Macs)).ToList();

    // ::ffff:10.x → 10.x
    private static string FormatIp(IPAddress ip)
        => ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4().ToString() : ip.ToString();

    // 주소로 Hello 를 보내 확인한다. 닿지 않으면 false.
    public async Task<bool> HelloAsync(string deviceId, string address, CancellationToken ct)
    {
        try
        {
            // The 4-second limit covers the whole exchange, including message delivery and any
            // policy push that follows.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(4));
            var res = await Http(deviceId).PostAsJsonAsync(Url(address, "/p2p/hello"),
                new HelloRequest(_company.File!.DeviceId, _company.Policy?.Version ?? 0, AppInfo.PeerPort, Known(), LocalMacs()),
                Signing.Json, timeout.Token);
            if (!res.IsSuccessStatusCode) return false;
            var hello = await res.Content.ReadFromJsonAsync<HelloResponse>(Signing.Json, timeout.Token);
            // A response naming another device is treated as unreachable, even though the TLS
            // callback already checked the certificate.
            if (hello == null || hello.DeviceId != deviceId) return false;
            Remember(deviceId, address);
            MarkOk(deviceId);
            RememberMacs(deviceId, hello.Macs);
            foreach (var p in hello.Peers)
                Gossip(p);
            await DeliverAsync(deviceId, timeout.Token);
            // A newer policy from the peer is accepted first. Otherwise, including when the
            // offered policy is refused, a peer reporting a lower version receives this PC's
            // policy.
            if (hello.Policy != null && _company.TryAcceptPolicy(hello.Policy))
                _logger.LogInformation("새 정책 v{V} 를 받았습니다.", _company.Policy?.Version);
            else if (hello.PolicyVersion < (_company.Policy?.Version ?? 0))
                await PushPolicyAsync(deviceId, address, timeout.Token);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException or IOException)
        {
            return false;
        }
    }

    private async Task PushPolicyAsync(string deviceId, string address, CancellationToken ct)
    {
        var blob = _company.File?.Policy;
        if (blob == null) return;
        await Http(deviceId).PostAsJsonAsync(Url(address, "/p2p/policy"), blob, Signing.Json, ct);
    }

    // 모든 PC 에 현재 정책을 보낸다.
    public async Task BroadcastPolicyAsync()
    {
        // Only non-revoked peers with a confirmed address are sent the policy. Each failure is
        // swallowed, so one unreachable PC does not stop the rest.
        var targets = TargetPeers();
        await Task.WhenAll(targets.Select(async t =>
        {
            try { await PushPolicyAsync(t.DeviceId, t.Address, CancellationToken.None); }
            catch { }
        }));
    }

    // 폐기되지 않았고 주소를 아는 다른 PC.
    private List<(string DeviceId, string Address)> TargetPeers()
    {
        var policy = _company.Policy;
        var self = _company.File?.DeviceId;
        if (policy == null) return new();
        return policy.Devices.Where(d => !d.Revoked && d.DeviceId != self)
            .Select(d => (d.DeviceId, _peers.TryGetValue(d.DeviceId, out var p) ? p.Address : ""))
            .Where(t => t.Item2.Length > 0).ToList();
    }

    // 주소를 직접 입력해 PC 를 추가한다.
    public async Task<bool> AddPeerAsync(string address, CancellationToken ct)
    {
        try
        {
            var (h, who) = await HelloUnknownAsync(address, ct);
            // The device named in the Hello reply must match the identity from its certificate
            // before the address is stored.
            if (h == null || who == null || h.DeviceId != who) return false;
            Remember(who, address);
            MarkOk(who);
            if (h.Policy != null)
                _company.TryAcceptPolicy(h.Policy);
            // Saved at once, so a manually added address survives a restart without waiting for
            // the next check round.
            SavePeers();
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return false;
        }
    }

    // 다른 PC 로 요청을 보낸다.
    public async Task<HttpResponseMessage> PeerRequestAsync(string deviceId, HttpMethod method, string path,
        HttpContent? body, CancellationToken ct, bool streaming = false)
    {
        // Only a confirmed address is used, never a candidate.
        if (!_peers.TryGetValue(deviceId, out var p) || p.Address.Length == 0)
            throw new HttpRequestException("그 PC 주소를 모릅니다.");
        var msg = new HttpRequestMessage(method, Url(p.Address, path)) { Content = body };
        // With streaming, only the headers are read, so the caller reads the body and must dispose
        // the response.
        return await Http(deviceId).SendAsync(msg,
            streaming ? HttpCompletionOption.ResponseHeadersRead : HttpCompletionOption.ResponseContentRead, ct);
    }

    // 관리자 PC 로 요청을 보낸다.
    public async Task<HttpResponseMessage> HostRequestAsync(HttpMethod method, string path,
        HttpContent? body, CancellationToken ct, bool streaming = false)
    {
        // The first admin in policy order that is not revoked becomes the host.
        var host = _company.Policy?.Devices.FirstOrDefault(d => d.IsAdmin && !d.Revoked)
            ?? throw new InvalidOperationException("관리자 PC 를 찾을 수 없습니다.");
        if (!_peers.TryGetValue(host.DeviceId, out var p) || p.Address.Length == 0)
            throw new HttpRequestException("관리자 PC 주소를 모릅니다.");
        var msg = new HttpRequestMessage(method, Url(p.Address, path)) { Content = body };
        return await Http(host.DeviceId).SendAsync(msg,
            streaming ? HttpCompletionOption.ResponseHeadersRead : HttpCompletionOption.ResponseContentRead, ct);
    }

    // 다른 PC 모두에 GET. 응답하지 않은 PC 는 사용자 이름을 목록에 남긴다.
    public async Task<(List<(PolicyDevice Device, T Value)> Ok, List<string> Missing)> AskAllAsync<T>(
        string path, CancellationToken ct, int timeoutSeconds = 8)
    {
        var policy = _company.Policy!;
        var self = _company.File!.DeviceId;
        var results = new List<(PolicyDevice, T)>();
        var missing = new List<string>();
        // Tasks may finish on different threads, so both lists are filled under locks, and results
        // arrive in completion order.
        await Task.WhenAll(policy.Devices.Where(d => d.DeviceId != self && !d.Revoked).Select(async d =>
        {
            try
            {
                // A PC with no known address or a null answer throws into the catch, so it is
                // reported as missing just like a timeout.
                if (!_peers.TryGetValue(d.DeviceId, out var p) || p.Address.Length == 0)
                    throw new HttpRequestException();
                using var to = CancellationTokenSource.CreateLinkedTokenSource(ct);
                to.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
                var value = await Http(d.DeviceId).GetFromJsonAsync<T>(Url(p.Address, path), Signing.Json, to.Token);
                if (value == null) throw new HttpRequestException();
                lock (results) results.Add((d, value));
            }
            catch
            {
                lock (missing) missing.Add(d.UserName);
            }
        }));
        return (results, missing);
    }

    public bool IsOnline(string deviceId)
        => Peers().Any(p => p.DeviceId == deviceId && p.Online);

    // 모든 PC 의 접근 기록을 모은다(최신순).
    public async Task<AccessReport> CollectAccessAsync(AccessLog local, DateTimeOffset since, CancellationToken ct,
        DateTimeOffset? until = null)
    {
        var policy = _company.Policy!;
        var names = policy.Devices.ToDictionary(d => d.DeviceId);
        var all = new List<AccessEntry>();
        var missing = new List<string>();
        var intact = true;
        var self = policy.Devices.First(d => d.DeviceId == _company.File!.DeviceId);
        // Up to 20000 local entries are tagged with this PC's name and owner. Each remote entry is
        // tagged with the name and owner of the PC that returned it.
        all.AddRange(local.Query(since, until, 20000).Select(e => e with { PcName = self.Name, Owner = self.UserName }));
        intact &= local.Verify();
        // Unlike AskAllAsync, this loop does not skip revoked devices.
        await Task.WhenAll(policy.Devices.Where(d => d.DeviceId != self.DeviceId).Select(async d =>
        {
            try
            {
                if (!_peers.TryGetValue(d.DeviceId, out var p) || p.Address.Length == 0)
                    throw new HttpRequestException();
                using var to = CancellationTokenSource.CreateLinkedTokenSource(ct);
                to.CancelAfter(TimeSpan.FromSeconds(8));
                var res = await Http(d.DeviceId).GetFromJsonAsync<AccessWire>(
                    Url(p.Address, $"/p2p/access-log?since={since.ToUnixTimeSeconds()}" +
                                    $"{(until is { } end ? $"&until={end.ToUnixTimeSeconds()}" : "")}"),
                    Signing.Json, to.Token);
                lock (all)
                {
                    all.AddRange((res?.Entries ?? []).Select(e => e with { PcName = d.Name, Owner = d.UserName }));
                    // Any PC reporting a broken log clears intact. A null response counts as
                    // intact.
                    intact &= res?.Intact ?? true;
                }
            }
            catch (Exception)
            {
                lock (missing) missing.Add(d.UserName);
            }
        }));
        // A logged tamper entry from any PC marks the whole report as not intact, even if every
        // Verify passed.
        if (all.Any(e => e.Action == "access-tamper"))
            intact = false; // 변조 기록이 있으면 무결하지 않다.
        // UserName is taken from the policy by each entry's device id when that id is known, and
        // the result is sorted newest first.
        return new AccessReport(all.Select(e =>
            names.TryGetValue(e.DeviceId, out var d) ? e with { UserName = d.UserName } : e
        ).OrderByDescending(e => e.At).ToList(), missing, intact, null);
    }
}
