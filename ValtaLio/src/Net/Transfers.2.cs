/*
 * Tracks file downloads that an employee starts. Start finds the source PC in the company policy,
 * records progress in memory and copies the file in the background, either from the local share
 * index or from a peer, into the caller's FileStream. List returns the 50 newest records. The
 * background task updates the records and List reads them, with no locking.
 */
using System.Collections.Concurrent;
using Syvenia.Core;

namespace ValtaLio.Net;

/// <summary>직원의 "받기" — 정책 승인 파일을 출처와 무관하게 PC 간/공용에서 받는다.</summary>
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
        /// <summary>
        /// -1 means the size is not known yet. It stays negative if the source never reports a
        /// size.
        /// </summary>
        public long Size = -1;
        public TransferState State;
        public string? Error;
        public DateTimeOffset StartedAt = DateTimeOffset.UtcNow;
    }

    private readonly ConcurrentDictionary<string, Item> _items = new();

    public List<TransferView> List() => _items.Values
        .OrderByDescending(i => i.StartedAt).Take(50)
        .Select(i => new TransferView(i.Id, i.FileName, i.DeviceName, i.TargetPath,
            i.Size, i.Received, i.State, i.Error, i.OpenWhenDone))
        .ToList();

    public string Start(DownloadArgs args, FileStream target)
    {
        var device = company.Policy?.Devices.FirstOrDefault(d => d.DeviceId == args.DeviceId)
            ?? throw new InvalidOperationException("알 수 없는 PC 입니다.");

        var item = new Item
        {
            Id = Guid.NewGuid().ToString("N")[..12],
            FileName = args.FileName,
            DeviceName = device.Name,
            TargetPath = args.TargetPath,
            OpenWhenDone = args.OpenWhenDone,
        };
        _items[item.Id] = item;
        // The task is not awaited. RunAsync catches its own errors and owns target. Records that
        // are not Working and are older than six hours are then pruned, but only when Start runs.
        _ = Task.Run(() => RunAsync(item, args, target));

        // 정리
        foreach (var old in _items.Values.Where(i => i.State != TransferState.Working
                                                     && DateTimeOffset.UtcNow - i.StartedAt > TimeSpan.FromHours(6)))
            _items.TryRemove(old.Id, out _);

        return item.Id;
    }

    private async Task RunAsync(Item item, DownloadArgs args, FileStream target)
    {
        // The caller's stream is disposed when the copy ends, whether it succeeded or failed.
        await using var _ = target;
        try
        {
            Stream src;
            // A download from this PC's own device id is read from the local index and does not go
            // through the network.
            if (args.DeviceId == company.File?.DeviceId)
            {
                var opened = index.OpenFile(args.FileId, true);
                if (opened is null) throw new InvalidOperationException("파일을 찾을 수 없습니다.");
                src = opened.Value.Stream;
                item.Size = opened.Value.Stream.Length;
            }
            else
            {
                // A negative declared size makes the copy skip the length check at the end.
                var (stream, declaredSize) = await peers.OpenRemoteFileAsync(args.DeviceId, args.FileId);
                src = stream;
                item.Size = declaredSize;
            }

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
            // For example, if the size is 1000 but the stream ends at 600 bytes, the transfer is
            // marked Failed.
            if (item.Size >= 0 && item.Received != item.Size)
                throw new IOException("전송이 중간에 끊겼습니다.");
            await target.FlushAsync();
            item.State = TransferState.Done;
        }
        catch (Exception e)
        {
            log.LogWarning(e, "받기 실패 {File}", item.FileName);
            item.State = TransferState.Failed;
            // Connection errors get a fixed message asking the user to try again. Other errors
            // show their own message.
            item.Error = e is HttpRequestException or IOException
                ? "그 PC 와 연결이 끊겼습니다. 다시 시도해 주세요."
                : e.Message;
            // Truncates the partial file. Any error from this is ignored so that the Failed state
            // still stands.
            try { target.SetLength(0); } catch { }
        }
    }
}
