/*
 * A small FTP server for network scanners: it takes a login, passive-mode (PASV or EPSV) STOR and
 * the few other commands a scanner or an FTP client sends, and nothing else. Every upload is
 * written under partDir with a random name; once it is complete the client gets 226 and the file
 * is handed to onReceivedAsync, which moves it away. A file the handler leaves behind (it failed)
 * is deleted. The folder commands are accepted without effect, since every upload goes to the one
 * inbox. Each control connection runs on its own task and closes after five idle minutes.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Syvenia.Core;

namespace ValtaLio.Scan;

/// <summary>복합기가 스캔본을 올리는 FTP 받기 창구 (수동 모드 STOR 만).</summary>
public sealed class FtpReceiver(
    int port, string partDir, Func<string, string, ScanDevice?> login, Func<bool> allowAnonymous,
    Func<FtpUpload, Task> onReceivedAsync, ILogger log) : IAsyncDisposable
{
    /// <summary>
    /// One new linked source per command line (see the read loop) restarts this limit each time, so
    /// only silence between commands counts, not the total session length.
    /// </summary>
    private static readonly TimeSpan Idle = TimeSpan.FromMinutes(5);
    /// <summary>
    /// The listener binds every IPv4 interface; with port 0 the system picks a free port, which
    /// Port reports once Start has run.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Any, port);
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Session tasks are kept so DisposeAsync can await them. The accept loop adds to this list and
    /// DisposeAsync copies it, so both take the lock.
    /// </summary>
    private readonly List<Task> _sessions = [];
    private Task? _accept;

    /// <summary>듣고 있는 포트.</summary>
    public int Port => _accept == null ? port : ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>포트를 연다. 다른 프로그램이 쓰고 있으면 SocketException.</summary>
    public void Start()
    {
        _listener.Start();
        _accept = AcceptAsync();
    }

    /// <summary>
    /// Both shutdown paths in DisposeAsync end this loop quietly: cancelling _stop and stopping the
    /// listener each make the accept throw one of the caught exceptions.
    /// </summary>
    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException) { return; }
            lock (_sessions)
            {
                // Finished sessions are pruned only when a new client connects, so the list holds
                // live sessions plus any that ended since the last accept.
                _sessions.RemoveAll(t => t.IsCompleted);
                _sessions.Add(SessionAsync(client));
            }
        }
    }

    private async Task SessionAsync(TcpClient client)
    {
        using var _ = client;
        // The local address is the one this client reached, and passive listeners bind to it so
        // the address in a PASV reply is one the client can reach.
        var remote = ((IPEndPoint)client.Client.RemoteEndPoint!).Address;
        var local = ((IPEndPoint)client.Client.LocalEndPoint!).Address;
        var stream = client.GetStream();
        using var reader = new StreamReader(stream, new UTF8Encoding(false));
        await using var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
        string? user = null;
        var loggedIn = false;
        ScanDevice? account = null;
        TcpListener? passive = null;
        try
        {
            await writer.WriteLineAsync("220 Syvenia scan inbox ready");
            while (true)
            {
                using var idle = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                idle.CancelAfter(Idle);
                var line = await reader.ReadLineAsync(idle.Token);
                // A null line means the client closed the control connection.
                if (line == null) return;
                // For example, "stor scan 1.pdf" gives cmd "STOR" and arg "scan 1.pdf": the
                // command is matched without case, and the argument keeps its case and inner
                // spaces.
                var sp = line.IndexOf(' ');
                var cmd = (sp < 0 ? line : line[..sp]).ToUpperInvariant();
                var arg = sp < 0 ? "" : line[(sp + 1)..];
                // AUTH passes this check but has no case below, so a request for TLS gets 502.
                if (!loggedIn && cmd is not ("USER" or "PASS" or "QUIT" or "FEAT" or "SYST" or "NOOP" or "OPTS" or "AUTH"))
                {
                    await writer.WriteLineAsync("530 Please login with USER and PASS");
                    continue;
                }
                switch (cmd)
                {
                    case "USER":
                        // A new USER drops any earlier login, so the next PASS is checked against
                        // the new name alone.
                        user = arg; loggedIn = false; account = null;
                        await writer.WriteLineAsync("331 Password required");
                        break;
                    // An anonymous login leaves account null; only a device login sets it.
                    case "PASS":
                        // 익명은 설정에서 허용했을 때만. 나머지는 기기 계정으로 확인한다.
                        if (user is "anonymous" or "ftp" && allowAnonymous()) loggedIn = true;
                        else if (user != null && login(user, arg) is { } d) { account = d; loggedIn = true; }
                        if (loggedIn) await writer.WriteLineAsync("230 Logged in");
                        else
                        {
                            log.LogWarning("스캔 받기(FTP) 로그인 실패 {User} ({Remote})", user, remote);
                            // Each failed password costs the client a one-second wait, which also
                            // ends on shutdown.
                            await Task.Delay(1000, _stop.Token);
                            await writer.WriteLineAsync("530 Login incorrect");
                        }
                        break;
                    case "SYST": await writer.WriteLineAsync("215 UNIX Type: L8"); break;
                    case "FEAT": await writer.WriteLineAsync("211-Features:\r\n EPSV\r\n PASV\r\n UTF8\r\n211 End"); break;
                    case "OPTS" or "TYPE" or "MODE" or "STRU" or "NOOP": await writer.WriteLineAsync("200 OK"); break;
                    case "PWD" or "XPWD": await writer.WriteLineAsync("257 \"/\""); break;
                    // 폴더는 따로 없다 — 올린 파일은 모두 받은 문서함으로 간다.
                    case "CWD" or "CDUP" or "XCWD": await writer.WriteLineAsync("250 OK"); break;
                    case "PASV" or "EPSV":
                        // A session keeps one passive listener at a time; a second PASV closes the
                        // unused earlier one.
                        passive?.Stop();
                        passive = new TcpListener(local, 0);
                        passive.Start();
                        var p = ((IPEndPoint)passive.LocalEndpoint).Port;
                        await writer.WriteLineAsync(cmd == "EPSV"
                            ? $"229 Entering Extended Passive Mode (|||{p}|)"
                            : $"227 Entering Passive Mode ({string.Join(',', local.MapToIPv4().GetAddressBytes())},{p >> 8},{p & 255})");
                        break;
                    case "STOR":
                        if (passive == null) { await writer.WriteLineAsync("425 Use PASV or EPSV first"); break; }
                        // StoreAsync stops this listener itself. Clearing passive makes the next
                        // STOR need a fresh PASV and keeps the finally below from stopping it
                        // again.
                        var data = passive;
                        passive = null;
                        await StoreAsync(data, writer, arg, account, remote);
                        break;
                    case "QUIT": await writer.WriteLineAsync("221 Bye"); return;
                    default: await writer.WriteLineAsync("502 Command not implemented"); break;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException) { }
        finally { passive?.Stop(); }
    }

    // 데이터 연결 하나로 파일 하나를 받아 partDir 에 쓰고, 다 받으면 넘긴다.
    private async Task StoreAsync(TcpListener data, StreamWriter writer, string name, ScanDevice? account, IPAddress remote)
    {
        Directory.CreateDirectory(partDir);
        var tmp = Path.Combine(partDir, Guid.NewGuid().ToString("N") + ".part");
        long size;
        try
        {
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            // The 30 seconds bound only the wait for the data connection; the copy uses _stop
            // alone, so a slow upload is not cut off.
            wait.CancelAfter(TimeSpan.FromSeconds(30));
            await writer.WriteLineAsync("150 Ready to receive");
            using (var conn = await data.AcceptTcpClientAsync(wait.Token))
            await using (var dst = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 256 * 1024, useAsync: true))
            {
                await conn.GetStream().CopyToAsync(dst, _stop.Token);
                size = dst.Length;
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException)
        {
            try { File.Delete(tmp); } catch (IOException) { }
            // On shutdown the exception is rethrown so the session ends instead of writing to a
            // closing connection.
            if (_stop.IsCancellationRequested) throw;
            log.LogWarning(ex, "스캔 받기(FTP) 전송 실패 {Name}", name);
            await writer.WriteLineAsync("426 Transfer failed");
            return;
        }
        finally { data.Stop(); }
        // The client gets 226 before the handler runs and is not told if handling fails.
        await writer.WriteLineAsync("226 Transfer complete");
        // Backslashes become slashes before GetFileName, so "a\b\scan.pdf" gives "scan.pdf" on
        // every OS.
        try { await onReceivedAsync(new FtpUpload(tmp, Path.GetFileName(name.Replace('\\', '/')), size, account!, remote)); }
        catch (Exception ex) when (ex is not OperationCanceledException) { log.LogWarning(ex, "받은 스캔 처리 실패 {Name}", name); }
        finally { try { File.Delete(tmp); } catch (IOException) { } }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        Task[] running;
        // The sessions are copied under the lock and awaited outside it, so the accept loop is
        // never blocked on the lock while the tasks finish.
        lock (_sessions) running = [.. _sessions];
        try { await Task.WhenAll([.. running, _accept ?? Task.CompletedTask]); }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or SocketException) { }
        // _stop is disposed only after every task has ended, since their linked sources still hold
        // its token.
        _stop.Dispose();
    }
}
