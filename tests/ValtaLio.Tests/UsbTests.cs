using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Syvenia.Core;
using ValtaLio.Audit;
using ValtaLio.Messages;
using ValtaLio.Net;
using Xunit;

namespace ValtaLio.Tests;

public sealed class UsbTests
{
    // One PC with its own USB approval, behind the licence check, serving /p2p on a free port.
    static async Task<(PeerNetwork Net, int Port, UsbApproval Usb)> Pc(CompanyStore company)
    {
        var (audit, messages) = (new AccessLog(), new MessageStore());
        var net = new PeerNetwork(company, new ShareIndex(company, Directory.CreateTempSubdirectory("usb-").FullName), messages, NullLogger<PeerNetwork>.Instance);
        var usb = new UsbApproval(company, net, new UsbGuard(company, audit, NullLogger<UsbGuard>.Instance), audit, messages, NullLogger<UsbApproval>.Instance);
        var (_, port) = await PeerEndpointTests.Pc(company, s => s.AddSingleton(net).AddSingleton(usb));
        return (net, port, usb);
    }

    [Fact]
    public async Task RequestReachesAdminAndDecisionComesBack()
    {
        var (a, b) = PeerEndpointTests.Company();
        var (netA, portA, usbA) = await Pc(a);
        var (netB, portB, usbB) = await Pc(b);
        // In one process both PCs share AppInfo.PeerPort, so each learns the other's port as the joiner does.
        netB.Remember(a.File!.DeviceId, $"127.0.0.1:{portA}");
        netA.Remember(b.File!.DeviceId, $"127.0.0.1:{portB}");

        var file = Path.Combine(Directory.CreateTempSubdirectory("usb-").FullName, "명단.xlsx");
        File.WriteAllText(file, "이름,전화");
        var mine = (await usbB.RequestAsync([(file, File.OpenRead(file))], "거래처 전달", default)).Mine.First();
        Assert.True(mine.Sent);
        var got = usbA.View().Inbox.Single(r => r.Id == mine.Id);
        Assert.Equal(("이직원", UsbRequestState.Waiting, 13L), (got.UserName, got.State, got.Files.Single().Size));

        var board = await usbA.DecideAsync(new UsbDecideArgs(mine.Id, true, 30, "오늘만"), default);
        Assert.True(board.Inbox.Single(r => r.Id == mine.Id).Sent);
        var decided = usbB.View().Mine.Single(r => r.Id == mine.Id);
        Assert.Equal((UsbRequestState.Approved, "김관리", "오늘만"), (decided.State, decided.DecidedBy, decided.Note));
        Assert.Equal(decided.DecidedAt!.Value.AddMinutes(30), decided.Until);
    }
}
