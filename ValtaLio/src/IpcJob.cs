/*
 * A long command that runs in the background after its first reply. The pipe answers with the
 * job's id and progress, and the client keeps asking with ("job", id) until the task's own reply
 * arrives. ProgressStream counts the bytes read through it into the job.
 */
using System.Collections.Concurrent;
using Syvenia.Core;

namespace ValtaLio;

/// <summary>진행 중인 작업 하나 — id, 요청한 사람, 진행률, 결과.</summary>
public sealed class IpcJob(string? ownerSid, CancellationToken token)
{
    public string Id { get; } = Guid.NewGuid().ToString("N")[..12];
    public string? OwnerSid { get; } = ownerSid;
    public CancellationToken Token { get; } = token;
    public Task<IpcResponse> Task { get; set; } = null!;
    public string Text { get; set; } = "";
    private long _done, _total;

    /// <summary>전체 양을 정한다 (진행률의 분모).</summary>
    public void Expect(long total) { Interlocked.Exchange(ref _total, total); Interlocked.Exchange(ref _done, 0); }

    public void Add(long n) => Interlocked.Add(ref _done, n);

    public JobProgress Progress => new(Interlocked.Read(ref _done), Interlocked.Read(ref _total), Text);
}

/// <summary>진행 중·끝난 작업 목록. 끝난 지 한 시간 지난 작업은 지운다.</summary>
public sealed class IpcJobs
{
    private readonly ConcurrentDictionary<string, (IpcJob Job, DateTimeOffset At)> _jobs = new();

    public IpcJob Start(string? ownerSid, Func<IpcJob, Task<IpcResponse>> work, CancellationToken ct)
    {
        foreach (var old in _jobs.Where(kv => kv.Value.Job.Task.IsCompleted && DateTimeOffset.UtcNow - kv.Value.At > TimeSpan.FromHours(1)))
            _jobs.TryRemove(old.Key, out _);
        var job = new IpcJob(ownerSid, ct);
        job.Task = System.Threading.Tasks.Task.Run(() => work(job), ct);
        _jobs[job.Id] = (job, DateTimeOffset.UtcNow);
        return job;
    }

    public IpcJob? Get(string id) => _jobs.TryGetValue(id, out var j) ? j.Job : null;
}

/// <summary>읽은 바이트를 작업 진행률에 더하는 읽기 스트림.</summary>
public sealed class ProgressStream(Stream inner, IpcJob job) : Stream
{
    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => inner.Length;
    public override long Position { get => inner.Position; set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override int Read(byte[] buffer, int offset, int count) => Counted(inner.Read(buffer, offset, count));
    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) =>
        Counted(await inner.ReadAsync(buffer, ct));
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
        ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    private int Counted(int n) { job.Add(n); return n; }

    protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
    public override async ValueTask DisposeAsync() { await inner.DisposeAsync(); await base.DisposeAsync(); }
}
