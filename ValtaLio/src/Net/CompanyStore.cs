/*
 * Holds this PC's place in a company: its device id, key and certificate, the company CA, and the
 * signed policy, all in company/company.json under the data folder with every private key sealed
 * by Protect. The admin PC keeps the CA key as well, so it alone signs new policy versions
 * (devices, teams, rules, licence key), makes invite codes and answers join requests. Every other
 * part reads State, Policy and File from here, authenticates peer certificates through
 * Authenticate, and asks PaidFeature / BusinessFeature whether the licence in force allows a
 * feature.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Syvenia.Core;

namespace ValtaLio.Net;

/// <summary>이 PC 와 회사의 저장 내용. 비밀키는 Protect 로 봉인해 둔다.</summary>
public sealed record CompanyFile(
    string DeviceId, string DeviceName, string UserName,
    string? CompanyId = null, string? CompanyName = null,
    string? CaCertPem = null, string? CaKeySealed = null,
    string? DeviceKeySealed = null, string? DeviceCertPem = null,
    SignedEnvelope? Policy = null,
    JoinTicket? Join = null, string? JoinMessage = null,
    List<InviteSecret>? Invites = null, List<JoinRequest>? Requests = null);

/// <summary>참가 요청을 보낸 관리자 PC 주소와 요청 번호 (승인을 기다리는 동안).</summary>
public sealed record JoinTicket(string Address, string RequestId);

/// <summary>초대 코드의 비밀 부분(SHA-256)과 기한.</summary>
public sealed record InviteSecret(string SecretHash, DateTimeOffset ExpiresAt);

/// <summary>관리자 PC 에 들어온 참가 요청. Status: pending · approved · rejected.</summary>
public sealed record JoinRequest(
    string RequestId, string DeviceId, string DeviceName, string UserName, string PublicKeyPem,
    string Address, DateTimeOffset RequestedAt, string Status = "pending", string? CertPem = null);

/// <summary>회사 구성 · 인증서 · 서명된 정책 · 요금제.</summary>
public sealed class CompanyStore
{
    /// <summary>인증키 없이 쓸 수 있는 PC 수.</summary>
    public const int FreeDevices = 3;
    private const string TeamPlan = "Team 요금제부터 쓸 수 있는 기능입니다. 관리자 PC 의 ‘설정’에서 인증키를 등록해 주세요.";
    private const string BusinessPlan = "Business 요금제(체험 포함)부터 쓸 수 있는 기능입니다. 관리자 PC 의 ‘설정’에서 인증키를 등록해 주세요.";

    private readonly Lock _gate = new();
    private readonly string _path;
    private Policy? _policy;
    private X509Certificate2? _tls, _ca;

    /// <param name="dir">저장 폴더 (기본: 데이터 폴더의 company).</param>
    public CompanyStore(string? dir = null)
    {
        _path = Path.Combine(dir ?? Path.Combine(AppInfo.DataDir, "company"), "company.json");
        Set(JsonFile.Load<CompanyFile>(_path), save: false);
    }

    public CompanyFile? File { get; private set; }
    public Policy? Policy => _policy;
    public string? JoinMessage => File?.JoinMessage;

    public CompanyState State => File switch
    {
        { DeviceCertPem: not null, Policy: not null } => CompanyState.Joined,
        { Join: not null } => CompanyState.Pending,
        _ => CompanyState.None,
    };

    /// <summary>회사 CA 비밀키를 가진 PC — 정책에 서명할 수 있는 관리자 PC.</summary>
    public bool IsAdmin => State == CompanyState.Joined && File!.CaKeySealed != null;

    public CompanyRules Rules => _policy?.Rules ?? new CompanyRules();

    /// <summary>회사 식별값 = 회사 CA 인증서의 SHA-256 지문 (Crockford).</summary>
    public string? CompanyHash { get; private set; }

    /// <summary>이 PC 의 인증서 (비밀키 포함) — TLS 서버·클라이언트 공용. 회사에 들기 전에는 null.</summary>
    public X509Certificate2? TlsCert => _tls;
    public X509Certificate2? CaCert => _ca;
    /// <summary>/join/ca 가 돌려주는 회사 CA 인증서.</summary>
    public string? CaPem => File?.CaCertPem;

    /// <summary>지금 시각. 시계를 되돌려도 받은 정책의 발행 시각보다 이르지 않다.</summary>
    public DateTimeOffset Now()
    {
        var now = DateTimeOffset.UtcNow;
        return _policy is { } p && p.IssuedAt > now ? p.IssuedAt : now;
    }

    public string? NameOf(string deviceId) => _policy?.Devices.FirstOrDefault(d => d.DeviceId == deviceId)?.UserName;

    /// <summary>고른 PC 와 팀 구성원을 합친, 차단되지 않은 PC 목록.</summary>
    public HashSet<string> Resolve(IEnumerable<string> devices, IEnumerable<string>? teams)
    {
        var policy = _policy;
        if (policy == null) return [];
        var ids = devices.ToHashSet();
        foreach (var t in policy.Teams ?? [])
            if (teams?.Contains(t.Id) == true) ids.UnionWith(t.Members);
        ids.IntersectWith(policy.Devices.Where(d => !d.Revoked).Select(d => d.DeviceId));
        return ids;
    }

    public static string NewId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));

    /// <summary>이 PC 를 관리자 PC 로 해 새 회사를 만든다 (회사 CA, 이 PC 의 인증서, 정책 v1).</summary>
    public void CreateCompany(string company, string user)
    {
        lock (_gate)
        {
            if (State == CompanyState.Joined) throw new InvalidOperationException("이미 회사에 들어와 있습니다.");
            var companyId = NewId() + NewId();
            var (caCert, caKey) = Pki.CreateCa(companyId);
            var deviceId = File?.DeviceId ?? NewId();
            var (pub, key) = Pki.CreateDeviceKey();
            var cert = Pki.IssueDevice(caCert, caKey, pub, deviceId, companyId);
            var now = DateTimeOffset.UtcNow;
            var policy = new Policy(companyId, company, 1, now,
                [new PolicyDevice(deviceId, Environment.MachineName, user, Pki.Thumbprint(cert), true, false, now)],
                null, new CompanyRules(), []);
            Set(new CompanyFile(deviceId, Environment.MachineName, user, companyId, company, caCert,
                Protect.Seal(caKey), Protect.Seal(key), cert, PolicySigning.Sign(policy, caKey)));
        }
    }

    /// <summary>초대 코드 = 회사 CA 지문 앞 8자 + 참가 비밀 8자. 24시간 동안 쓸 수 있다.</summary>
    public InviteView CreateInvite(List<string> addresses)
    {
        lock (_gate)
        {
            var f = Admin().File;
            var secret = Crockford.Encode(RandomNumberGenerator.GetBytes(5));
            var expires = DateTimeOffset.UtcNow.AddHours(24);
            Set(f with
            {
                Invites = [.. (f.Invites ?? []).Where(i => i.ExpiresAt > DateTimeOffset.UtcNow), new InviteSecret(Hash(secret), expires)],
            });
            var code = CompanyHash![..8] + secret;
            return new InviteView(string.Join("-", code.Chunk(4).Select(c => new string(c))), expires, addresses, AppInfo.PeerPort);
        }
    }

    /// <summary>/join/request — 초대 비밀을 확인하고 요청을 승인 대기 목록에 둔다.</summary>
    public JoinHttpResponse ReceiveJoin(JoinHttpRequest req, string address)
    {
        lock (_gate)
        {
            var f = Admin().File;
            var hash = Hash(Crockford.Normalize(req.Secret ?? ""));
            if (!(f.Invites ?? []).Any(i => i.SecretHash == hash && i.ExpiresAt > DateTimeOffset.UtcNow))
                throw new UnauthorizedAccessException("초대 코드가 맞지 않거나 기한이 지났습니다. 관리자에게 새 초대 코드를 받아 주세요.");
            var request = new JoinRequest(NewId(), req.DeviceId, req.DeviceName, req.UserName, req.PublicKeyPem,
                address, DateTimeOffset.UtcNow);
            // 같은 PC 가 다시 요청하면 앞의 대기 요청을 바꾼다.
            Set(f with { Requests = [.. (f.Requests ?? []).Where(r => !(r.DeviceId == req.DeviceId && r.Status == "pending")), request] });
            return new JoinHttpResponse(request.RequestId, f.CaCertPem!, f.CompanyId!, f.CompanyName!);
        }
    }

    /// <summary>/join/status/{id} — 승인되면 인증서와 정책을 함께 준다.</summary>
    public JoinStatusResponse JoinStatus(string requestId, string deviceId)
    {
        var r = File?.Requests?.FirstOrDefault(x => x.RequestId == requestId && x.DeviceId == deviceId);
        return r == null ? new JoinStatusResponse("unknown", null, null)
            : new JoinStatusResponse(r.Status, r.CertPem, r.Status == "approved" ? File!.Policy : null);
    }

    public List<JoinRequest> PendingRequests() => (File?.Requests ?? []).Where(r => r.Status == "pending").ToList();

    /// <summary>요청한 PC 에 인증서를 발급하고 새 정책에 넣는다.</summary>
    public JoinRequest Approve(string deviceId)
    {
        lock (_gate)
        {
            var (f, caKey, policy) = Admin();
            var r = PendingRequests().FirstOrDefault(x => x.DeviceId == deviceId)
                ?? throw new InvalidOperationException("참가 요청을 찾을 수 없습니다.");
            if (policy.Devices.Any(d => d.DeviceId == deviceId && !d.Revoked))
                throw new InvalidOperationException("이미 회사에 있는 PC 입니다.");
            var cert = Pki.IssueDevice(f.CaCertPem!, caKey, r.PublicKeyPem, r.DeviceId, f.CompanyId!);
            var device = new PolicyDevice(r.DeviceId, r.DeviceName, r.UserName, Pki.Thumbprint(cert), false, false, DateTimeOffset.UtcNow);
            Publish(policy with { Devices = [.. policy.Devices.Where(d => d.DeviceId != deviceId), device] },
                f with { Requests = Mark(f, deviceId, "approved", cert) }, caKey);
            return r;
        }
    }

    public void Reject(string deviceId)
    {
        lock (_gate)
        {
            var f = Admin().File;
            Set(f with { Requests = Mark(f, deviceId, "rejected", null) });
        }
    }

    /// <summary>PC 를 정책에서 차단한다. 그 뒤로 Authenticate 가 그 PC 를 거부한다.</summary>
    public void Revoke(string deviceId)
    {
        lock (_gate)
        {
            var (f, caKey, policy) = Admin();
            var device = policy.Devices.FirstOrDefault(d => d.DeviceId == deviceId)
                ?? throw new InvalidOperationException("그 PC 를 찾을 수 없습니다.");
            if (deviceId == f.DeviceId) throw new InvalidOperationException("관리자 PC 자신은 차단할 수 없습니다.");
            Publish(policy with { Devices = policy.Devices.Select(d => d == device ? d with { Revoked = true } : d).ToList() }, f, caKey);
        }
    }

    /// <summary>회사 CA 가 발급했고 정책에서 차단되지 않은 PC 의 인증서면 그 PC, 아니면 null.</summary>
    public PolicyDevice? Authenticate(X509Certificate2 cert)
    {
        var (ca, policy) = (_ca, _policy);
        if (ca == null || policy == null || !Pki.IsIssuedBy(cert, ca)) return null;
        return policy.Devices.FirstOrDefault(d => d.CertThumbprint == cert.Thumbprint && !d.Revoked);
    }

    /// <summary>다른 PC 가 준 정책 — 회사 CA 가 서명했고 지금 것보다 새로울 때만 받는다.</summary>
    public bool TryAcceptPolicy(SignedEnvelope env)
    {
        lock (_gate)
        {
            if (File?.CaCertPem is not { } ca || _policy is not { } current) return false;
            Policy next;
            try { next = PolicySigning.Verify(env, ca); }
            catch (Exception ex) when (ex is CryptographicException or FormatException or JsonException) { return false; }
            if (next.CompanyId != current.CompanyId || next.Version <= current.Version) return false;
            Set(File with { Policy = env });
            return true;
        }
    }

    public void SetRules(SetRulesArgs a)
    {
        lock (_gate)
        {
            var (f, caKey, policy) = Admin();
            var r = policy.Rules ?? new CompanyRules();
            Publish(policy with
            {
                Rules = new CompanyRules(a.WorkLog ?? r.WorkLog, a.Usb ?? r.Usb, a.UsbAllowed ?? r.UsbAllowed,
                    a.ScanHost ?? r.ScanHost, a.PrintMark ?? r.PrintMark, a.PrintLogAll ?? r.PrintLogAll, a.LogonLog ?? r.LogonLog),
            }, f, caKey);
        }
    }

    /// <summary>팀을 만들거나 바꾼다. 새 팀이면 before 는 null.</summary>
    public (PolicyTeam? Before, PolicyTeam After) SaveTeam(SaveTeamArgs args)
    {
        lock (_gate)
        {
            var (f, caKey, policy) = Admin();
            if (string.IsNullOrWhiteSpace(args.Name)) throw new InvalidOperationException("팀 이름을 적어 주세요.");
            var teams = policy.Teams ?? [];
            var before = args.Id == null ? null
                : teams.FirstOrDefault(t => t.Id == args.Id) ?? throw new InvalidOperationException("팀을 찾을 수 없습니다.");
            var after = new PolicyTeam(before?.Id ?? NewId(), args.Name.Trim(), (args.Members ?? []).Distinct().ToList());
            Publish(policy with { Teams = [.. teams.Where(t => t.Id != after.Id), after] }, f, caKey);
            return (before, after);
        }
    }

    public PolicyTeam DeleteTeam(string id)
    {
        lock (_gate)
        {
            var (f, caKey, policy) = Admin();
            var team = policy.Teams?.FirstOrDefault(t => t.Id == id) ?? throw new InvalidOperationException("팀을 찾을 수 없습니다.");
            Publish(policy with { Teams = policy.Teams!.Where(t => t != team).ToList() }, f, caKey);
            return team;
        }
    }

    /// <summary>인증키를 회사 정책에 넣는다 (관리자 PC). 키의 확인은 호출자가 한다.</summary>
    public void SetLicense(string key)
    {
        lock (_gate)
        {
            var (f, caKey, policy) = Admin();
            Publish(policy with { LicenseKey = key.Trim() }, f, caKey);
        }
    }

    /// <summary>정책의 인증키 기준 사용량. 쓰는 PC 가 허용 대수를 넘으면 Blocked 에 사유.</summary>
    public LicenseUsage Usage()
    {
        var policy = _policy;
        var active = policy?.Devices.Count(d => !d.Revoked) ?? 0;
        LicenseInfo? info = null;
        if (policy?.LicenseKey is { } key) LicenseKey.TryParse(key, out info, out _);
        var expired = info != null && info.IsExpired(Now());
        var allowed = info != null && !expired ? info.Seats : FreeDevices;
        var blocked = active <= allowed ? null
            : expired ? $"인증키 유효기간이 지나 무료(3대까지)로 돌아왔습니다. 지금 PC {active}대라 PC 끼리의 기능을 멈췄습니다. 인증키를 새로 등록하거나 PC 를 줄여 주세요."
            : $"PC {active}대가 요금제 한도({allowed}대)를 넘어 PC 끼리의 기능을 멈췄습니다. 인증키를 등록하거나 PC 를 줄여 주세요.";
        return new LicenseUsage(active, allowed, info?.Plan, info?.ExpiresAt, blocked);
    }

    /// <summary>Team 이상 요금제 기능: 쓸 수 있으면 null, 아니면 보여 줄 사유.</summary>
    public string? PaidFeature() => Usage().Blocked ?? (InForce() != null ? null : TeamPlan);

    /// <summary>Business 이상 요금제 기능: 쓸 수 있으면 null, 아니면 보여 줄 사유.</summary>
    public string? BusinessFeature() =>
        Usage().Blocked ?? (InForce()?.Plan is { } p && (p.Contains("Business") || p.Contains("Enterprise")) ? null : BusinessPlan);

    // 서명이 맞고 기한이 남은 인증키.
    private LicenseInfo? InForce() =>
        _policy?.LicenseKey is { } key && LicenseKey.TryParse(key, out var info, out _) && !info!.IsExpired(Now()) ? info : null;

    // ── 참가하는 PC 쪽 (CompanyJoiner 가 부른다) ──

    /// <summary>참가 요청을 보낸 뒤: 회사 CA 와 이 PC 의 비밀키를 두고 승인을 기다린다.</summary>
    public void BeginJoin(string address, JoinHttpRequest req, JoinHttpResponse res, string caCertPem, string deviceKeyPem)
    {
        lock (_gate)
        {
            if (State == CompanyState.Joined) throw new InvalidOperationException("이미 회사에 들어와 있습니다.");
            Set(new CompanyFile(req.DeviceId, req.DeviceName, req.UserName, res.CompanyId, res.CompanyName, caCertPem,
                null, Protect.Seal(deviceKeyPem), Join: new JoinTicket(address, res.RequestId),
                JoinMessage: $"‘{res.CompanyName}’ 관리자 PC 에 참가를 요청했습니다."));
        }
    }

    /// <summary>관리자 PC 의 답을 반영한다. 끝났으면(승인·거절) true.</summary>
    public bool TakeJoinStatus(JoinStatusResponse s)
    {
        lock (_gate)
        {
            if (File is not { Join: not null } f) return true;
            switch (s.Status)
            {
                case "pending":
                    return false;
                case "approved" when s.CertPem != null && s.Policy != null:
                    try
                    {
                        var policy = PolicySigning.Verify(s.Policy, f.CaCertPem!);
                        using var cert = X509Certificate2.CreateFromPem(s.CertPem);
                        using var ca = X509Certificate2.CreateFromPem(f.CaCertPem!);
                        if (!Pki.IsIssuedBy(cert, ca) || !policy.Devices.Any(d => d.DeviceId == f.DeviceId && d.CertThumbprint == cert.Thumbprint))
                            throw new CryptographicException();
                        Set(f with { DeviceCertPem = s.CertPem, Policy = s.Policy, CompanyName = policy.CompanyName, Join = null, JoinMessage = null });
                    }
                    catch (Exception ex) when (ex is CryptographicException or FormatException or JsonException)
                    {
                        EndJoin(f, "관리자 PC 가 보낸 인증서를 확인할 수 없습니다. 다시 참가해 주세요.");
                    }
                    return true;
                case "rejected":
                    EndJoin(f, "관리자가 참가 요청을 거절했습니다.");
                    return true;
                default:
                    EndJoin(f, "관리자 PC 에 이 참가 요청이 없습니다. 초대 코드를 새로 받아 다시 참가해 주세요.");
                    return true;
            }
        }
    }

    // 참가가 끝나지 못했다: 이 PC 의 이름과 사유만 남긴다.
    private void EndJoin(CompanyFile f, string why) =>
        Set(new CompanyFile(f.DeviceId, f.DeviceName, f.UserName, JoinMessage: why));

    // ── 내부 ──

    private (CompanyFile File, string CaKey, Policy Policy) Admin()
    {
        if (!IsAdmin || _policy == null) throw new InvalidOperationException("관리자 PC 에서만 할 수 있습니다.");
        return (File!, Protect.Open(File!.CaKeySealed!), _policy);
    }

    private static List<JoinRequest> Mark(CompanyFile f, string deviceId, string status, string? cert) =>
        (f.Requests ?? []).Select(r => r.DeviceId == deviceId && r.Status == "pending" ? r with { Status = status, CertPem = cert } : r).ToList();

    private static string Hash(string secret) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));

    // 정책을 한 판 올려 회사 CA 로 서명하고 저장한다.
    private void Publish(Policy policy, CompanyFile f, string caKey)
    {
        var next = policy with { Version = policy.Version + 1, IssuedAt = Now() };
        Set(f with { Policy = PolicySigning.Sign(next, caKey) });
    }

    private void Set(CompanyFile? f, bool save = true)
    {
        if (save) JsonFile.Save(_path, f);
        _policy = f is { Policy: { } env, CaCertPem: { } ca } ? PolicySigning.Verify(env, ca) : null;
        if (f?.CaCertPem != File?.CaCertPem)
        {
            _ca = f?.CaCertPem is { } pem ? X509Certificate2.CreateFromPem(pem) : null;
            CompanyHash = f?.CaCertPem is { } p ? Pki.Fingerprint(p) : null;
        }
        if (f?.DeviceCertPem != File?.DeviceCertPem)
            _tls = f is { DeviceCertPem: { } cert, DeviceKeySealed: { } key } ? Pki.WithKey(cert, Protect.Open(key)) : null;
        File = f;
    }
}
