/*
 * Searches this PC's index and every other non-revoked PC in parallel and merges the hits into one
 * list tagged with the PC and user each hit came from. Remote PCs that answer are marked online
 * through MarkOk. PCs with no address, a failure or a timeout are listed as offline. Remote shared
 * files are opened as streams over the same per-device HTTPS clients.
 */
using System.Net.Http.Json;
using Syvenia.Core;

namespace ValtaLio.Net;

public sealed partial class PeerNetwork
{
    /// <summary>내 색인과 다른 PC 모두에서 검색한다. 응답하지 않은 PC 는 사용자 이름으로 남긴다.</summary>
    public async Task<Syvenia.Core.SearchView> SearchAsync(string query, CancellationToken ct)
    {
        var policy = _company.Policy!;
        var self = _company.File!;
        var me = policy.Devices.First(d => d.DeviceId == self.DeviceId);
        // Up to 200 local hits are tagged with this PC's device, name and user.
        var hits = _index.Search(query, 200).Select(h =>
            h with { DeviceId = me.DeviceId, DeviceName = me.Name, UserName = me.UserName }).ToList();
        var blocked = _company.Usage().Blocked;
        // When usage is blocked, only local hits are returned, with zero targets and zero answers,
        // and the block reason is passed along.
        if (blocked != null)
            return new SearchView(query, hits, 0, 0, new(), blocked);
        var targets = policy.Devices.Where(d => !d.Revoked && d.DeviceId != self.DeviceId).ToList();
        var answered = 0;
        var offline = new List<string>();
        await Task.WhenAll(targets.Select(async d =>
        {
            // A PC without a confirmed address is counted offline without a request.
            if (!_peers.TryGetValue(d.DeviceId, out var p) || p.Address.Length == 0)
            {
                lock (offline) offline.Add(d.UserName);
                return;
            }
            try
            {
                using var to = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Each remote PC gets 3 seconds for the whole request and response.
                to.CancelAfter(TimeSpan.FromSeconds(3));
                var res = await Http(d.DeviceId).PostAsJsonAsync(Url(p.Address, "/p2p/search"),
                    new SearchRequest(query, 200, true), Signing.Json, to.Token);
                res.EnsureSuccessStatusCode();
                var found = await res.Content.ReadFromJsonAsync<List<SearchHit>>(Signing.Json, to.Token) ?? [];
                MarkOk(d.DeviceId);
                // Tasks run concurrently, so the counter uses Interlocked and the shared lists use
                // locks.
                Interlocked.Increment(ref answered);
                lock (hits)
                {
                    hits.AddRange(found.Select(h =>
                        h with { DeviceId = d.DeviceId, DeviceName = d.Name, UserName = d.UserName }));
                }
            }
            catch (Exception)
            {
                lock (offline) offline.Add(d.UserName);
            }
        }));
        // Hits whose file name contains the query come first, then newest modified. The list is
        // capped at 500, so 200 local plus two peers with 200 each gives 600, trimmed to 500.
        var ordered = hits
            .OrderByDescending(h => h.FileName.Contains(query, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(h => h.Modified)
            .Take(500)
            .ToList();
        return new SearchView(query, ordered, targets.Count, answered, offline, null);
    }

    /// <summary>다른 PC 의 공유 파일을 스트림으로 연다.</summary>
    public async Task<(Stream Stream, long Length)> OpenRemoteFileAsync(string deviceId, long fileId, CancellationToken ct)
    {
        if (_company.Usage().Blocked is { } state) throw new InvalidOperationException(state);
        if (!_peers.TryGetValue(deviceId, out var p) || p.Address.Length == 0)
            throw new InvalidOperationException("그 PC 가 꺼져 있거나 찾을 수 없습니다.");
        var res = await Http(deviceId).GetAsync(Url(p.Address, $"/p2p/file/{fileId}"),
            HttpCompletionOption.ResponseHeadersRead, ct);
        if (!res.IsSuccessStatusCode)
            throw new InvalidOperationException(await ErrorText(res, ct));
        // The caller owns the stream. The length is -1 when the peer sends no Content-Length.
        return (await res.Content.ReadAsStreamAsync(ct), res.Content.Headers.ContentLength ?? -1);
    }
}
