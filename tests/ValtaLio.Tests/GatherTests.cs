/*
 * Runs the admin PC's company-wide views against two real peer endpoints in one process, plus a
 * third approved PC that has no endpoint and must be reported as missing. Company builds that
 * set-up and lets a test register extra services on B's endpoint, so B serves the destroy log, PC
 * checks, work log or logon log that A then gathers through its PeerNetwork. The tests cover
 * destroy entries confirmed on the admin side, the asset register keeping each PC's last check,
 * work minutes per day and Windows logon events.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Syvenia.Core;
using ValtaLio.Audit;
using ValtaLio.Net;
using ValtaLio.Work;
using Xunit;

namespace ValtaLio.Tests;

// The admin PC's company-wide views, gathered over two peer endpoints; a third approved PC never answers.
public sealed class GatherTests
{
    /// <summary>
    /// A is told only B's address, so the silent PC stays unreachable and shows up in each view's
    /// missing list.
    /// </summary>
    static async Task<(CompanyStore A, CompanyStore B, PeerNetwork NetA, PeerNetwork NetB, string Off)> Company(Action<IServiceCollection> onB)
    {
        var (a, b) = PeerEndpointTests.Company();
        // A random suffix keeps the silent PC's name unique, so the missing list can be compared
        // exactly.
        var off = "부재" + Guid.NewGuid().ToString("N")[..4];
        // Approving a join request without ever starting an endpoint for it adds a policy device
        // that never answers.
        a.Approve(CompanyTests.Request(a, CompanyTests.Secret(a), off).Req.DeviceId);
        var (netA, _) = await PeerEndpointTests.Pc(a);
        var (netB, portB) = await PeerEndpointTests.Pc(b, onB);
        netA.Remember(b.File!.DeviceId, $"127.0.0.1:{portB}");
        return (a, b, netA, netB, off);
    }

    /// <summary>
    /// Finds the store's own device in its policy to get the name that views report as PcName;
    /// First throws if the policy lacks it.
    /// </summary>
    static string NameOf(CompanyStore c) => c.Policy!.Devices.First(d => d.DeviceId == c.File!.DeviceId).Name;

    [Fact]
    public async Task DestroyLogOfOtherPcIsGatheredAndConfirmedOnAdmin()
    {
        // Only logB is registered on B's endpoint, so B's entries reach A over the network and not
        // through a shared object.
        var (logA, logB) = (new DestroyLog(new AccessLog()), new DestroyLog(new AccessLog()));
        var (a, b, netA, _, off) = await Company(s => s.AddSingleton(logB));
        // A unique path lets Single pick out this run's entry.
        var where = "스캔함\\" + Guid.NewGuid().ToString("N");
        logB.Start("스캔함", "명단.pdf", where, false, 1, 10, b.File!.DeviceId, "이직원", "보관 기간 끝", "");

        var view = await logA.CompanyAsync(netA, NameOf(a), 0, default);
        var e = view.Items.Single(i => i.OriginalPath == where);
        Assert.Equal((NameOf(b), "완료"), (e.PcName, e.State));
        // B answered, so the silent PC is the only one missing.
        Assert.Equal([off], view.MissingPcs);

        // The confirmation is kept on the admin PC and shows on the other PC's entry.
        logA.ConfirmEntry(e, "김확인", a.File!.DeviceId, "김관리");
        view = await logA.CompanyAsync(netA, NameOf(a), 0, default);
        Assert.Equal("김확인", view.Items.Single(i => i.Id == e.Id).ConfirmedBy);
        // B's own log stays unconfirmed: the confirmation is stored in logA only.
        Assert.Null(logB.List(0).Single(i => i.Id == e.Id).ConfirmedBy);
    }

    [Fact]
    public async Task AssetRegisterTakesEachPcsCheckAndKeepsTheLastWhenOff()
    {
        // B's services are registered before its endpoint starts, but PcChecks needs netB, which
        // exists only after Pc returns; the factory reads checksB later, when the service is first
        // resolved.
        PcChecks? checksB = null;
        var (a, b, netA, netB, _) = await Company(s => s.AddSingleton(_ => checksB!));
        (checksB, var checksA) = (new PcChecks(b, netB), new PcChecks(a, netA));
        PcCheck? RowB() => checksA.Assets().Single(r => r.DeviceId == b.File!.DeviceId).Check;

        await Collect(checksA);
        Assert.Null(RowB());   // B has not checked itself yet
        // Kick starts B's own check; the loop then waits up to 100 × 50 ms = 5 s for Mine to be
        // set.
        checksB.Kick();
        for (var i = 0; i < 100 && checksB.Mine is null; i++) await Task.Delay(50);
        await Collect(checksA);
        Assert.Equal(checksB.Mine!.CheckedAt, RowB()!.CheckedAt);
        Assert.NotNull(checksA.Assets().Single(r => r.DeviceId == a.File!.DeviceId).Check);

        // B's address now points at a free port where nothing listens, so the gather gets no
        // answer and the register must keep B's last check.
        netA.Remember(b.File!.DeviceId, $"127.0.0.1:{StartTests.FreePort()}");   // B is off now
        await Collect(checksA);
        Assert.Equal(checksB.Mine.CheckedAt, RowB()!.CheckedAt);
    }

    /// <summary>
    /// Starts a gather and waits up to 200 × 50 ms = 10 s for CollectedAt to change; on timeout it
    /// returns quietly and leaves the failure to the assertion that follows.
    /// </summary>
    static async Task Collect(PcChecks checks)
    {
        var before = checks.View().CollectedAt;
        checks.KickCollect();
        for (var i = 0; i < 200 && checks.View().CollectedAt == before; i++) await Task.Delay(50);
    }

    [Fact]
    public async Task WorkAndLogonOfOtherPcReachTheAdmin()
    {
        // logons starts null for the same reason as checksB: LogonLog needs netB, created only
        // after B's endpoint starts.
        var (work, logons) = (new WorkLog(), (LogonLog?)null);
        var (a, b, netA, netB, off) = await Company(s => s.AddSingleton(work).AddSingleton(_ => logons!));
        // A random past day 30 to 700 days back keeps this run's rows apart from those of other
        // runs.
        var day = DateTime.Today.AddDays(-Random.Shared.Next(30, 700));
        var noon = new DateTimeOffset(day.AddHours(12));
        var (from, to) = (WorkLog.DayOf(noon), WorkLog.DayOf(noon));
        var account = "u" + Guid.NewGuid().ToString("N")[..8];

        // B's pings: a minute both idle and active counts active, an idle minute between is away, offline is not kept.
        foreach (var (state, min) in new[] { ("idle", 0), ("active", 0), ("idle", 1), ("active", 2), ("offline", 3) })
            work.Add(state, account, noon.AddMinutes(min));
        var self = a.Policy!.Devices.First(d => d.DeviceId == a.File!.DeviceId);
        var (days, missing) = await work.CompanyAsync(netA, from, to, self, default);
        var fromB = days.Single(d => d.UserName == "이직원");
        // Minutes 0 and 2 give 2 active minutes and minute 1 gives 1 away; the user name is the
        // one B joined under in PeerEndpointTests.Company.
        Assert.Equal((from, NameOf(b), 2, 1), (fromB.Date, fromB.PcName, fromB.ActiveMinutes, fromB.AwayMinutes));
        Assert.Equal([off], missing);

        // B's Windows logons, read as the event log gives them, asked for as LogonViewAsync asks.
        logons = new LogonLog(b, netB, NullLogger<LogonLog>.Instance);
        LogonEvent? Parse(int id, int sec, string user, string type, string status = "") => LogonLog.Parse(id, noon.AddSeconds(sec),
            new Dictionary<string, string> { ["TargetUserName"] = user, ["LogonType"] = type, ["Status"] = status });
        // Insert returns true for a new event and false for the repeat below, five seconds later.
        Assert.True(logons.Insert(Parse(4624, 0, account, "2")!));
        Assert.False(logons.Insert(Parse(4624, 5, account, "2")!));   // the same logon told twice
        Assert.True(logons.Insert(Parse(4625, 60, account, "2", "0xC000006A")!));
        // A DWM account is not kept: Parse returns null for it.
        Assert.Null(Parse(4624, 90, "DWM-3", "2"));
        var (got, _) = await netA.AskAllAsync<List<LogonEvent>>($"/p2p/logon-log?from={from}&to={to}&fails=false", default);
        var rows = got.Single(g => g.Device.DeviceId == b.File!.DeviceId).Value.Where(e => e.Account == account).ToList();
        // The failure at 60 s is listed before the logon at 0 s, so rows come newest first.
        Assert.Equal(["fail", "logon"], rows.Select(e => e.Kind));
        // The status code becomes Reason and logon type 2 becomes Method, and each row carries B's
        // PC name.
        Assert.Equal(("비밀번호가 틀림", "대화형", NameOf(b)), (rows[0].Reason, rows[1].Method, rows[1].PcName));
    }
}
