/*
 * Sets up real peer endpoints on loopback and checks that two approved PCs can greet each other
 * and that a client without this company's certificate is refused. Company joins a fresh store to
 * an admin store straight through the store's join methods, with no network in between; Pc
 * registers one PC's services, starts its PeerEndpoint on a free port and waits until a TCP
 * connection succeeds. Other test classes build on both helpers.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Syvenia.Core;
using ValtaLio.Api;
using ValtaLio.Messages;
using ValtaLio.Net;
using Xunit;

namespace ValtaLio.Tests;

public sealed class PeerEndpointTests
{
    /// <summary>
    /// A random folder under the temp path gives each ShareIndex or store its own files.
    /// </summary>
    static string Dir() => Path.Combine(Path.GetTempPath(), "peer-" + Guid.NewGuid().ToString("N")[..8]);

    // An admin PC and a PC it approved, joined through the store's own join methods.
    internal static (CompanyStore A, CompanyStore B) Company()
    {
        var a = CompanyTests.Admin();
        var b = CompanyTests.Store();
        var (req, res, key) = CompanyTests.Request(a, CompanyTests.Secret(a), "이직원");
        // B starts joining with the request, the admin's response, its CA certificate and the key
        // made with the request.
        b.BeginJoin("127.0.0.1", req, res, res.CaCertPem, key);
        a.Approve(req.DeviceId);
        // B applies the status A now reports for the approved request; true means B has joined.
        Assert.True(b.TakeJoinStatus(a.JoinStatus(res.RequestId, req.DeviceId)));
        return (a, b);
    }

    // One PC: its own services, as Program registers them (plus what a test adds), and its endpoint on a free port.
    internal static async Task<(PeerNetwork Net, int Port)> Pc(CompanyStore company, Action<IServiceCollection>? more = null)
    {
        // PeerNetwork is built by the container, so it is resolved from the same provider the
        // endpoint uses.
        var collection = new ServiceCollection().AddLogging().AddSingleton(company)
            .AddSingleton(new ShareIndex(company, Dir())).AddSingleton<MessageStore>().AddSingleton<PeerNetwork>();
        // A test's registrations come after the defaults; with Microsoft DI the last registration
        // of a type is the one resolved.
        more?.Invoke(collection);
        var services = collection.BuildServiceProvider();
        var port = StartTests.FreePort();
        // StartAsync may return before the port listens, so the loop below tries up to 50
        // connections 200 ms apart (about 10 s) and returns even if none succeeds.
        await new PeerEndpoint(services, company, NullLogger<PeerEndpoint>.Instance) { Port = port }.StartAsync(CancellationToken.None);
        // The endpoint opens within its first poll.
        for (var i = 0; i < 50; i++)
        {
            try { using var tcp = new TcpClient(); await tcp.ConnectAsync(IPAddress.Loopback, port); break; }
            catch (SocketException) { await Task.Delay(200); }
        }
        return (services.GetRequiredService<PeerNetwork>(), port);
    }

    [Fact]
    public async Task HelloBetweenTwoEndpoints()
    {
        var (a, b) = Company();
        var (netA, portA) = await Pc(a);
        var (netB, portB) = await Pc(b);

        Assert.True(await netB.AddPeerAsync($"127.0.0.1:{portA}", CancellationToken.None));
        // A took B's address from the hello it answered, so it already counts B online.
        Assert.True(netA.IsOnline(b.File!.DeviceId));   // A learnt B from the hello it answered
        Assert.True(await netA.HelloAsync(b.File.DeviceId, $"127.0.0.1:{portB}", CancellationToken.None));
        Assert.True(netB.IsOnline(a.File!.DeviceId));
    }

    [Fact]
    public async Task UnknownCertificateIsRefused()
    {
        var (a, _) = Company();
        var (_, port) = await Pc(a);
        // A store of another company gives a certificate that A's endpoint must not accept.
        var other = new CompanyStore(Dir());
        other.CreateCompany("남의회사", "박관리");

        // Both a foreign certificate and no certificate must get 403 with the same message.
        foreach (var cert in new[] { other.TlsCert, null })
        {
            using var http = new HttpClient(new SocketsHttpHandler
            {
                SslOptions = new SslClientAuthenticationOptions
                {
                    ClientCertificates = cert == null ? null : new X509CertificateCollection { cert },
                    RemoteCertificateValidationCallback = (_, _, _, _) => true,
                },
            });
            var res = await http.PostAsJsonAsync($"https://127.0.0.1:{port}/p2p/hello",
                new HelloRequest(other.File!.DeviceId, 1, 1, []), Signing.Json);
            Assert.Equal(HttpStatusCode.Forbidden, res.StatusCode);
            Assert.Equal("회사 PC 가 아닙니다.", await PeerNetwork.ErrorText(res, CancellationToken.None));
            // The join routes answer without a company certificate.
            Assert.Equal(a.CaPem, (await http.GetFromJsonAsync<JoinCaResponse>($"https://127.0.0.1:{port}/join/ca", Signing.Json))!.CaCertPem);
        }
    }
}
