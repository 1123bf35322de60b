/*
 * Sends chat traffic to other PCs: queued direct and room messages, read receipts, resend
 * requests, and downloads of file attachments. Delivery runs from Hello handling and from each
 * successful Hello check. Calls go through _deliverGate one at a time, and a message stays pending
 * until the peer accepts it, so failed sends are retried on a later contact. Every call needs a
 * confirmed address for the target PC and returns early or fails without one.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Syvenia.Core;
using ValtaLio.Messages;

namespace ValtaLio.Net;

public sealed partial class PeerNetwork
{
    // 대기 중인 메시지를 보낸다(실패하면 남아 있다가 다음에 재전송된다).
    public async Task DeliverAsync(string deviceId, CancellationToken ct)
    {
        if (!_peers.TryGetValue(deviceId, out var p) || p.Address.Length == 0) return;
        // A blocked usage state stops delivery entirely, and messages stay pending.
        if (_company.Usage().Blocked != null) return;
        // The wait sits outside the try, so a cancelled wait never releases a slot it did not
        // take.
        await _deliverGate.WaitAsync(ct);
        try
        {
            foreach (var m in _messages.Pending(deviceId))
            {
                var res = await Http(deviceId).PostAsJsonAsync(Url(p.Address, "/p2p/message"),
                    new MessageWire(m.Id, m.Text, m.FileName, m.FileSize, m.FileToken, m.SentAt), Signing.Json, ct);
                // Stops at the first refusal, so later messages are not delivered ahead of an
                // earlier one that failed.
                if (!res.IsSuccessStatusCode) break;
                _messages.MarkDelivered(m.Id);
            }
            foreach (var m in _messages.PendingRoom(deviceId))
            {
                var room = _messages.GetRoom(m.Peer);
                // A message whose room no longer exists is skipped and stays pending.
                if (room == null) continue;
                var res = await Http(deviceId).PostAsJsonAsync(Url(p.Address, "/p2p/message"),
                    new MessageWire(m.Id, m.Text, m.FileName, m.FileSize, m.FileToken, m.SentAt,
                        room.Id, room.Name, room.Members, room.Owner, m.Notice), Signing.Json, ct);
                if (!res.IsSuccessStatusCode) break;
                // Room delivery is marked per recipient device, since one room message goes to
                // several PCs.
                _messages.MarkRoomDelivered(m.Id, deviceId);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        { } // 배송 실패. 다음 번에 재전송.
        finally { _deliverGate.Release(); }
    }

    // 읽음 알림을 보낸 사람 PC 에 보낸다.
    public async Task SendReadAsync(string deviceId, List<string> ids)
    {
        if (ids.Count == 0 || !_peers.TryGetValue(deviceId, out var p) || p.Address.Length == 0) return;
        try
        {
            // No cancellation token is passed, so only the client's own timeout limits this call.
            await Http(deviceId).PostAsJsonAsync(Url(p.Address, "/p2p/message-read"),
                new ReadWire(ids), Signing.Json);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        { }
    }

    // 보낸 사람 PC 에 다시 보내 달라고 요청한다. 닿지 않으면 false.
    public async Task<bool> NudgeAsync(string deviceId, List<string> ids)
    {
        if (!_peers.TryGetValue(deviceId, out var p) || p.Address.Length == 0) return false;
        try
        {
            return (await Http(deviceId).PostAsJsonAsync(Url(p.Address, "/p2p/message-nudge"),
                new ReadWire(ids), Signing.Json)).IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return false;
        }
    }

    /// <summary>보낸 사람 PC 에서 첨부 파일을 스트림으로 받는다.</summary>
    public async Task<(Stream Stream, long Length)> OpenOutboxAsync(string deviceId, string token, CancellationToken ct)
    {
        if (_company.Usage().Blocked is { } state) throw new InvalidOperationException(state);
        if (!_peers.TryGetValue(deviceId, out var p) || p.Address.Length == 0)
            throw new InvalidOperationException("보낸 사람 PC 가 꺼져 있습니다. 켜지면 다시 받아 주세요.");
        var res = await Http(deviceId).GetAsync(Url(p.Address, $"/p2p/outbox/{token}"),
            HttpCompletionOption.ResponseHeadersRead, ct);
        if (!res.IsSuccessStatusCode)
            throw new InvalidOperationException(await ErrorText(res, ct));
        // The caller owns the stream. The length is -1 when the peer sends no Content-Length.
        return (await res.Content.ReadAsStreamAsync(ct), res.Content.Headers.ContentLength ?? -1);
    }
}
