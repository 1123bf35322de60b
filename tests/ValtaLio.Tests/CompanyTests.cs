/*
 * Tests the company join flow without a network: the admin store and the joining store exchange
 * requests and statuses through direct method calls. Helpers create a store in a random temp
 * folder, an admin store with a company already made, a join request with a fresh device key, and
 * an invite secret. The tests cover approving, rejecting and revoking a PC, wrong secrets, a
 * policy or certificate from another company, device limits without a licence, and teams.
 */
using Syvenia.Core;
using ValtaLio.Net;
using Xunit;

namespace ValtaLio.Tests;

public sealed class CompanyTests
{
    /// <summary>
    /// Each store gets its own random temp folder, so tests share no state. Nothing deletes it
    /// afterwards.
    /// </summary>
    internal static CompanyStore Store() => new(Path.Combine(Path.GetTempPath(), "company-" + Guid.NewGuid().ToString("N")[..8]));

    internal static CompanyStore Admin()
    {
        var a = Store();
        a.CreateCompany("우리회사", "김관리");
        return a;
    }

    // The joiner's steps with the HTTP calls replaced by the admin store's route methods.
    internal static (JoinHttpRequest Req, JoinHttpResponse Res, string Key) Request(CompanyStore a, string secret, string user)
    {
        // The public key goes into the request, and the private key is returned so that the caller
        // can pass it to BeginJoin.
        var (pub, key) = Pki.CreateDeviceKey();
        var req = new JoinHttpRequest(secret, CompanyStore.NewId(), "PC-" + user, user, pub);
        return (req, a.ReceiveJoin(req, "127.0.0.1:7445"), key);
    }

    /// <summary>
    /// After normalizing, the first eight characters of the code are the CA fingerprint prefix
    /// (checked below), and the rest is the secret.
    /// </summary>
    internal static string Secret(CompanyStore a) => Crockford.Normalize(a.CreateInvite(["127.0.0.1"]).Code)[8..];

    [Fact]
    public void JoinApproveAuthenticateRevoke()
    {
        var a = Admin();
        var code = Crockford.Normalize(a.CreateInvite(["127.0.0.1"]).Code);
        Assert.StartsWith(code[..8], Pki.Fingerprint(a.CaPem!));   // what FetchJoinCaAsync checks

        var bDir = Path.Combine(Path.GetTempPath(), "company-" + Guid.NewGuid().ToString("N")[..8]);
        var b = new CompanyStore(bDir);
        var (req, res, key) = Request(a, code[8..], "이직원");
        b.BeginJoin("127.0.0.1:7444", req, res, res.CaCertPem, key);
        Assert.Equal(CompanyState.Pending, b.State);
        // TakeJoinStatus returns false while the request is still pending, and true once the admin
        // has decided.
        Assert.False(b.TakeJoinStatus(a.JoinStatus(res.RequestId, req.DeviceId)));

        a.Approve(req.DeviceId);
        Assert.Empty(a.PendingRequests());
        Assert.True(b.TakeJoinStatus(a.JoinStatus(res.RequestId, req.DeviceId)));
        b = new CompanyStore(bDir);   // as after a restart
        Assert.Equal(CompanyState.Joined, b.State);
        // The admin's policy starts at version 1, and approving the PC raises it to 2.
        Assert.Equal(2, b.Policy!.Version);
        Assert.Equal(req.DeviceId, a.Authenticate(b.TlsCert!)?.DeviceId);
        Assert.Equal(a.File!.DeviceId, b.Authenticate(a.TlsCert!)?.DeviceId);

        a.Revoke(req.DeviceId);
        Assert.Null(a.Authenticate(b.TlsCert!));
        // Revoking issued a newer policy: B accepts it once, and refuses the same version a second
        // time.
        Assert.True(b.TryAcceptPolicy(a.File!.Policy!));
        Assert.False(b.TryAcceptPolicy(a.File!.Policy!));   // not newer any more
        Assert.True(b.Policy!.Devices.Single(d => d.DeviceId == req.DeviceId).Revoked);
    }

    [Fact]
    public void RejectedJoinLeavesReason()
    {
        var a = Admin();
        var b = Store();
        var (req, res, key) = Request(a, Secret(a), "박직원");
        b.BeginJoin("127.0.0.1:7444", req, res, res.CaCertPem, key);
        a.Reject(req.DeviceId);
        Assert.True(b.TakeJoinStatus(a.JoinStatus(res.RequestId, req.DeviceId)));
        Assert.Equal(CompanyState.None, b.State);
        Assert.Contains("거절", b.JoinMessage);
        Assert.Null(b.TlsCert);
    }

    [Fact]
    public void WrongInviteSecretIsRefused()
    {
        var a = Admin();
        // Makes sure an invite exists, so the refusal below is caused by the wrong secret.
        Secret(a);
        Assert.Throws<UnauthorizedAccessException>(() => Request(a, "ABCD1234", "최직원"));
        Assert.Empty(a.PendingRequests());
    }

    [Fact]
    public void OtherCompanyPolicyAndCertificateAreRefused()
    {
        var a = Admin();
        var other = Admin();
        var (_, otherCaKey) = Pki.CreateCa("other");
        // A copy of the policy with a higher version, signed by another CA, is refused, and the
        // version stays 1.
        var forged = PolicySigning.Sign(a.Policy! with { Version = 99 }, otherCaKey);
        Assert.False(a.TryAcceptPolicy(forged));
        Assert.False(a.TryAcceptPolicy(other.File!.Policy!));
        Assert.Equal(1, a.Policy!.Version);
        Assert.Null(a.Authenticate(other.TlsCert!));
    }

    [Fact]
    public void WithoutKeyPaidFeaturesStayClosedAndFourthPcBlocks()
    {
        var a = Admin();
        // The key set here leaves both the paid and the business features closed, each returning a
        // message.
        a.SetLicense("LDK1.abc.def");
        Assert.NotNull(a.PaidFeature());
        Assert.NotNull(a.BusinessFeature());
        Assert.Null(a.Usage().Blocked);
        for (var i = 0; i < 3; i++)
            a.Approve(Request(a, Secret(a), "직원" + i).Req.DeviceId);
        var usage = a.Usage();
        // The admin plus three approved PCs make 4 active devices against 3 allowed, so Blocked is
        // set and equals PaidFeature's message.
        Assert.Equal((4, 3), (usage.ActiveDevices, usage.AllowedDevices));
        Assert.Equal(usage.Blocked, a.PaidFeature());
        Assert.NotNull(usage.Blocked);
    }

    [Fact]
    public void TeamsResolveToLiveDevices()
    {
        var a = Admin();
        var b = Request(a, Secret(a), "정직원").Req.DeviceId;
        var c = Request(a, Secret(a), "한직원").Req.DeviceId;
        a.Approve(b);
        a.Approve(c);
        // The name is trimmed, and before is null because this is a new team.
        var (before, team) = a.SaveTeam(new SaveTeamArgs(null, " 영업 ", [b, c]));
        Assert.Null(before);
        Assert.Equal("영업", team.Name);
        a.Revoke(c);
        // The revoked PC c drops out, so the team resolves to b alone.
        Assert.Equal([b], a.Resolve([], [team.Id]));
        Assert.Equal(team.Name, a.DeleteTeam(team.Id).Name);
        // A deleted team resolves to no devices.
        Assert.Empty(a.Resolve([], [team.Id]));
    }
}
