/*
 * Runs file downloads in the background and keeps an in-memory record of each one so that progress
 * can be polled. The Start methods each choose a source and pass it to StartCore: this PC's share
 * index, a peer's file, a peer's outbox copy, or a stream supplied by the caller. StartCore
 * records the item, launches RunAsync and returns the id at once. RunAsync copies the source into
 * the caller's already-open FileStream and updates the record, and List returns copies of the
 * records for display.
 */
using System.Collections.Concurrent;
using Syvenia.Core;

namespace ValtaLio.Net;

/// <summary>
/// 다운로드 — 이 PC 또는 다른 PC 의 파일을 대상 파일로 받는다.
/// 비차단 — 목록을 바로 반환하고 진행 상황은 UI가 폴링. 대용량에서도 안전한 스트리밍 복사.
/// </summary>
public sealed class Transfers(CompanyStore company, PeerNetwork peers, ShareIndex index,
    ILogger<Transfers> log)
{
    private sealed class Item
    {
        public required string Id;
        public required string FileName;
        public required string DeviceName;
        public required string TargetPath;
        public required bool OpenWhenDone;
        public long Received;
        public TransferState State;
        public string? Error;
        /// <summary>
        /// Size stays -1 until the source reports its length. RunAsync then fills it in, and
        /// Received grows with each chunk written.
        /// </summary>
        public long Size = -1;
        public DateTimeOffset StartedAt = DateTimeOffset.UtcNow;
    }

    private readonly ConcurrentDictionary<string, Item> _items = new();

    /// <summary>
    /// Returns at most the 50 most recently started records as TransferView copies, newest first.
    /// </summary>
    public List<TransferView> List() => _items.Values.OrderByDescending(i => i.StartedAt).Take(50)
        .Select(i => new TransferView(i.Id, i.FileName, i.DeviceName, i.TargetPath,
            i.Size, i.Received, i.State, i.Error, i.OpenWhenDone)).ToList();

    /// <summary>
    /// Throws when there is no policy or the device is not listed. The Start methods call this
    /// before StartCore, so an unknown PC fails the call without leaving a record.
    /// </summary>
    private string DeviceName(string deviceId) =>
        company.Policy?.Devices.FirstOrDefault(d => d.DeviceId == deviceId)?.Name
        ?? throw new InvalidOperationException("알 수 없는 PC 입니다.");

    public string Start(DownloadArgs args, FileStream target)
    {
        return StartCore(args.FileName, DeviceName(args.DeviceId), args.TargetPath, args.OpenWhenDone, target,
            async () =>
            {
                // When the file belongs to this PC, it is opened straight from the share index and
                // its length is read from the stream, without going over the network.
                if (args.DeviceId == company.File?.DeviceId)
                {
                    var local = index.OpenFile(args.FileId, null) ?? throw new InvalidOperationException("파일을 찾을 수 없습니다.");
                    return (local.Item1, local.Item1.Length);
                }
                return await peers.OpenRemoteFileAsync(args.DeviceId, args.FileId, CancellationToken.None);
            });
    }

    /// <summary>보낸 파일 받기 — 그 token 으로 상대 사본 내려받기.</summary>
    public string StartMessageFile(string fromDeviceId, string token, string fileName,
        string targetPath, bool open, FileStream target)
    {
        return StartCore(fileName, DeviceName(fromDeviceId), targetPath, open, target,
            () => peers.OpenOutboxAsync(fromDeviceId, token, CancellationToken.None));
    }

    /// <summary>스페이스에 첨부된 파일 받기 — 내용은 호출자가 넘긴 source 에서 읽는다.</summary>
    public string StartSpaceFile(string fileName, string hostName, string targetPath, bool open,
        FileStream target, Func<Task<(Stream stream, long length)>> source)
        => StartCore(fileName, hostName, targetPath, open, target, source);

    private string StartCore(string fileName, string deviceName, string targetPath, bool open,
        FileStream target, Func<Task<(Stream stream, long length)>> source)
    {
        // The id is the first 12 hex characters of a new GUID. The record is stored before the
        // copy task starts, so List shows it at once.
        var item = new Item
        {
            Id = Guid.NewGuid().ToString("N")[..12],
            FileName = fileName,
            DeviceName = deviceName,
            TargetPath = targetPath,
            OpenWhenDone = open,
        };
        _items[item.Id] = item;
        // The task is not awaited; RunAsync catches every exception and records it on the item
        // instead.
        _ = Task.Run(() => RunAsync(item, source, target));

        // 끝난 지 오래된 기록은 정리
        foreach (var stale in _items.Values.Where(i => i.State != TransferState.Running
            && DateTimeOffset.UtcNow - i.StartedAt > TimeSpan.FromHours(6)))
            _items.TryRemove(stale.Id, out _);

        return item.Id;
    }

    private async Task RunAsync(Item item, Func<Task<(Stream stream, long length)>> source, FileStream target)
    {
        // RunAsync owns target and disposes it whether the copy succeeds or fails.
        await using var _ = target;
        try
        {
            var (src, length) = await source();
            item.Size = length;
            await using (src)
            {
                var buf = new byte[256 * 1024];
                int n;
                while ((n = await src.ReadAsync(buf)) > 0)
                {
                    await target.WriteAsync(buf.AsMemory(0, n));
                    item.Received += n;
                }
            }
            // A known length that differs from the bytes copied counts as a cut connection, for
            // example Size 1000 with Received 600. A negative length skips this check.
            if (item.Size >= 0 && item.Received != item.Size)
                throw new IOException("전송이 중간에 끊겼습니다.");
            await target.FlushAsync();
            item.State = TransferState.Done;
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "받기 실패 {File}", item.FileName);
            item.State = TransferState.Failed;
            // HTTP and I/O errors get a fixed retry message. Other errors, such as the not-found
            // exception from the local path, show their own message.
            item.Error = ex is HttpRequestException or IOException
                ? "그 PC 와 연결이 끊겼습니다. 다시 시도해 주세요."
                : ex.Message;
            // Truncating the target leaves an empty file instead of a partial one. Any error here
            // is ignored so that the recorded error stays the original one.
            try { target.SetLength(0); } catch { }
        }
    }
}
