/*
 * Exercises two service parts over local sockets: FtpReceiver taking an upload from a device
 * account and passing it to a callback, and the update check of a started service against a small
 * HTTP server that serves a manifest. The update case first expects the newer version to show as
 * available, then changes the served hash and expects the check to fail with a message.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Syvenia.Core;
using ValtaLio.Scan;
using Xunit;

namespace ValtaLio.Tests;

public sealed class ScanUpdateTests
{
    [Fact]
    public async Task FtpUploadLandsInInbox()
    {
        var dir = Directory.CreateTempSubdirectory("scan-").FullName;
        var device = new ScanDevice("dev-1", "1층 복합기", "scan1", "pw123", DateTimeOffset.UtcNow);
        // The handler completes this source, so the test waits on the upload being handed over and
        // not on a fixed delay.
        var got = new TaskCompletionSource<FtpUpload>();
        // As ScanInbox joins it: device accounts log in, and the handler moves the finished upload into the inbox.
        await using var ftp = new FtpReceiver(0, Path.Combine(dir, "part"),
            (user, pass) => user == device.User && pass == device.Password ? device : null, () => false, u =>
            {
                // The finished upload is moved from its temp path into the inbox folder under the
                // uploaded file name.
                File.Move(u.TempPath, Path.Combine(dir, u.FileName));
                got.SetResult(u);
                return Task.CompletedTask;
            }, NullLogger.Instance);
        ftp.Start();
#pragma warning disable SYSLIB0014 // FtpWebRequest plays the scanner
        // FtpReceiver was given port 0, so the port it actually bound is read back from ftp.Port.
        var req = (FtpWebRequest)WebRequest.Create($"ftp://127.0.0.1:{ftp.Port}/scan-001.pdf");
#pragma warning restore SYSLIB0014
        req.Method = WebRequestMethods.Ftp.UploadFile;
        req.Credentials = new NetworkCredential("scan1", "pw123");
        // Disposing the request stream ends the 8-byte upload.
        await using (var s = await req.GetRequestStreamAsync()) s.Write("%PDF-1.4"u8);
        // ClosingData (226) means the server accepted the whole file.
        using (var res = (FtpWebResponse)await req.GetResponseAsync()) Assert.Equal(FtpStatusCode.ClosingData, res.StatusCode);
        // WaitAsync bounds the wait at 10 s, so a handler that never runs fails instead of
        // hanging.
        Assert.Equal("1층 복합기", (await got.Task.WaitAsync(TimeSpan.FromSeconds(10))).Account.Name);
        Assert.Equal("%PDF-1.4"u8.ToArray(), File.ReadAllBytes(Path.Combine(dir, "scan-001.pdf")));
    }

    [Fact]
    public async Task CheckUpdateFindsNewerVersionAndRefusesBadHash()
    {
        var port = StartTests.FreePort();
        var sha = new string('a', 64);
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        // The loop builds the manifest from sha on each request, so changing sha later changes
        // what the next check receives; every other path gets 404.
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var c = await http.GetContextAsync();
                if (c.Request.Url!.AbsolutePath == "/stable/manifest.json")
                    await c.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes($"{{\"version\":\"9.9.9\",\"sha256\":\"{sha}\",\"file\":\"setup.exe\"}}"));
                else c.Response.StatusCode = 404;
                c.Response.Close();
            }
        });
        var dir = Directory.CreateTempSubdirectory("update-").FullName;
        // settings.json in the service's data folder points its update server at this listener.
        File.WriteAllText(Path.Combine(dir, "settings.json"), $"{{\"updateServer\":\"http://127.0.0.1:{port}\"}}");
        using var service = StartTests.Start(dir, out var pipe, out _);
        try
        {
            // Starts a check, then polls status every 200 ms for up to 30 s and returns the last
            // status even on timeout, so the assertion shows what state was reached.
            async Task<ServiceStatus> Check(UpdateState until)
            {
                Assert.True((await StartTests.Call(pipe, "check-update")).Ok);
                for (var end = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(200))
                    if ((await StartTests.Call(pipe, "status")).Status is var s && (s.UpdateState == until || DateTime.UtcNow > end)) return s;
            }
            Assert.Equal("9.9.9", (await Check(UpdateState.Available)).LatestVersion);
            // A hash that is not 64 hex characters makes the next check fail.
            sha = "not-a-sha256";
            Assert.Equal("업데이트 서버의 버전 정보가 올바르지 않습니다.", (await Check(UpdateState.Failed)).UpdateMessage);
        }
        finally { service.Kill(true); }
    }
}
