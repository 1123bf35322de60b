/*
 * Runs two real service processes, an admin PC and a PC that joined it, and drives each through
 * its IPC pipe. TwoPcs, a class fixture shared by the tests, creates the company on A, joins B
 * with an invite, approves it, waits until B sees itself joined, then adds A as B's peer. One test
 * sends a message with an attachment from A to B, fetches the file on B and waits for the read
 * mark to reach A; the other pauses A so that a file send from B outlives its first reply and is
 * polled as a job.
 */
using System.Diagnostics;
using Syvenia.Core;
using Xunit;
using static ValtaLio.Tests.StartTests;

namespace ValtaLio.Tests;

/// <summary>
/// An admin PC and a PC that joined it, each a real service process joined through its pipe:
/// in one test process both PCs would share one messages.db and never see each other's rows.
/// </summary>
public sealed class TwoPcs : IAsyncLifetime
{
    public Process A = null!, B = null!;
    public string PipeA = "", PipeB = "", IdA = "", IdB = "";

    public async Task InitializeAsync()
    {
        // Each process gets its own temp data folder; A's peer port is kept because B joins
        // through it.
        A = Start(Directory.CreateTempSubdirectory("pc-a-").FullName, out PipeA, out var portA);
        B = Start(Directory.CreateTempSubdirectory("pc-b-").FullName, out PipeB, out _);
        IdA = (await Call(PipeA, "create-company", new CreateCompanyArgs("우리회사", "김관리"))).As<CompanyView>()!.DeviceId!;
        var code = (await Call(PipeA, "create-invite")).As<InviteView>()!.Code;
        IdB = (await Call(PipeB, "join-company", new JoinCompanyArgs($"127.0.0.1:{portA}", code, "이직원"))).As<CompanyView>()!.DeviceId!;
        // Joining only files a request; B is not in until A approves its device id.
        await Call(PipeA, "approve", IdB);
        // B asks the admin PC every few seconds; once in, its hello tells A where B is.
        await Until(async () => (await Call(PipeB, "company")).As<CompanyView>()!.State == CompanyState.Joined);
        Assert.True((await Call(PipeB, "add-peer", $"127.0.0.1:{portA}")).Ok);
    }

    /// <summary>
    /// Polls up to 100 times, 100 ms apart (about 10 s), then asserts once more so a timeout fails
    /// instead of passing silently.
    /// </summary>
    internal static async Task Until(Func<Task<bool>> done)
    {
        for (var i = 0; i < 100 && !await done(); i++) await Task.Delay(100);
        Assert.True(await done());
    }

    public Task DisposeAsync()
    {
        // Kill(true) ends each process with its child processes; the temp folders are left behind.
        A.Kill(true);
        B.Kill(true);
        return Task.CompletedTask;
    }
}

public sealed class MessageJobTests(TwoPcs pcs) : IClassFixture<TwoPcs>
{
    static string Attach(string text)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("msg-").FullName, "견적서.txt");
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Keeps calling job with the returned handle until a response carries no Job, then returns
    /// that final response.
    /// </summary>
    static async Task<IpcResponse> Finish(string pipe, IpcResponse res)
    {
        while (res.Job is { } job) res = await Call(pipe, "job", job);
        return res;
    }

    [Fact]
    public async Task MessageWithFileReachesOtherPcAndReadComesBack()
    {
        var sent = await Finish(pcs.PipeA, await Call(pcs.PipeA, "send-message", new SendMessageArgs(pcs.IdB, "견적서 보냅니다", Attach("금액 100만원"))));
        // The message just sent is the last in A's thread with B.
        var id = sent.As<MessagesView>()!.Thread.Last().Id;

        var got = (await Call(pcs.PipeB, "messages", pcs.IdA)).As<MessagesView>()!.Thread.Single(m => m.Id == id);
        // On B's side the same message is incoming, so Outgoing is false.
        Assert.Equal(("견적서 보냅니다", "견적서.txt", false), (got.Text, got.FileName, got.Outgoing));
        var target = Path.Combine(Directory.CreateTempSubdirectory("recv-").FullName, "받은.txt");
        // receive-file only starts a transfer, so the file is read only after the transfer is seen
        // as Done.
        Assert.True((await Call(pcs.PipeB, "receive-file", new ReceiveFileArgs(id, target, false))).Ok);
        await TwoPcs.Until(async () => (await Call(pcs.PipeB, "transfers")).As<List<TransferView>>()!
            .Any(t => t.TargetPath == target && t.State == TransferState.Done));
        Assert.Equal("금액 100만원", File.ReadAllText(target));

        // Marking read on B must travel back to A and set ReadAt on A's copy.
        await Call(pcs.PipeB, "mark-read", pcs.IdA);
        await TwoPcs.Until(async () => (await Call(pcs.PipeA, "messages", pcs.IdB)).As<MessagesView>()!
            .Thread.Single(m => m.Id == id).ReadAt != null);
    }

    [Fact]
    public async Task SendingAFileRunsAsJobWithProgressAndEndsWithResult()
    {
        // The other PC is slow to answer (paused), so the send outlives its first reply and goes on as a job.
        static void Signal(Process p, string sig) => Process.Start("kill", $"-{sig} {p.Id}")!.WaitForExit();
        Signal(pcs.A, "STOP");
        IpcResponse sent;
        try
        {
            sent = await Call(pcs.PipeB, "send-message", new SendMessageArgs(pcs.IdA, "", Attach("0123456789")));
            Assert.NotNull(sent.Job);
            // The attachment holds the 10 bytes of "0123456789", so progress reports 10 of 10
            // while A is frozen.
            Assert.Equal(new JobProgress(10, 10, "파일 준비 중"), sent.As<JobProgress>());
            // A second job call while A is still frozen returns the same job handle instead of a
            // result.
            Assert.Equal(sent.Job, (await Call(pcs.PipeB, "job", sent.Job)).Job);
        }
        finally { Signal(pcs.A, "CONT"); }
        var m = (await Finish(pcs.PipeB, sent)).As<MessagesView>()!.Thread.Last();
        // Once A resumes, the job ends with the message delivered and its size of 10 bytes.
        Assert.Equal(("견적서.txt", 10L, true, true), (m.FileName, m.FileSize, m.Outgoing, m.Delivered));
    }
}
