/*
 * Gives the UI the recent print jobs and lets a user cancel one, while the background loop calls
 * RefreshSentAsync on each pass to pull job states from the printer PC. Both work on the shared
 * _sent map, keyed by job Id. Record writes each job's outcome to the audit log at most once,
 * guarded by the job's Logged flag.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Syvenia.Core;
using ValtaLio.Net;
using Microsoft.Extensions.Logging;

namespace ValtaLio.Printing;

public sealed partial class VirtualPrinters
{
    /// <summary>최근 인쇄 — 시간순. 보낸 것도, 받은 것도 적힙니다.</summary>
    public List<PrintJobView> SentJobs() => [..
        _sent.Values.OrderByDescending(x => x.At).Take(20).Select(s => new PrintJobView(
            s.Id, s.Title, s.Printer, s.Owner, s.State, s.At, null, true,
            CanCancel: s.State is "보내기 전" or "대기" or "인쇄 중"))];

    /// <summary>원격 결과를 감사에 한 번 남깁니다 — 첫 기록만.</summary>
    private void Record(Sent s, string result)
    {
        // Exchange sets Logged to 1 and returns the old value, so only the first call for a job
        // gets past here; a later cancel or status poll for the same job writes nothing, even if
        // this call stops at the company check below.
        if (Interlocked.Exchange(ref s.Logged, 1) == 1) return;
        if (_company.State != CompanyState.Joined || _company.PaidFeature() != null) return;
        // Looks up this PC's own device in the policy; if it is not listed, the audit line gets
        // empty device and user fields.
        var d = _company.Policy?.Devices.FirstOrDefault(d => d.DeviceId == _company.File?.DeviceId);
        try
        {
            _audit.Add(d?.DeviceId ?? "", d?.UserName ?? "", "print-send",
                PrintText.Target(s.Title, $"{s.Printer} ({s.Owner})", s.Pages, 1, result), s.Size);
        }
        catch (Exception e) { _log.LogWarning(e, "인쇄 기록을 남기지 못했습니다"); }
    }

    /// <summary>프린터 PC 의 상태값을 감사 「결과」에 적는 말로. 끝나지 않은 상태면 null 입니다.</summary>
    private static string? Final(string state) => state switch
    {
        "완료" => "출력됨",
        "취소" => "취소",
        "실패" => "실패",
        _ => null,
    };

    /// <summary>보낸 인쇄를 취소합니다 — 아직 보내지 않았으면 여기서, 보냈으면 프린터 PC 에 전달.</summary>
    public async Task<string?> CancelAsync(string id, CancellationToken ct)
    {
        if (!_sent.TryGetValue(id, out var s)) return "인쇄를 찾을 수 없습니다.";
        // No RemoteId means the printer PC does not hold the job yet, so it is cancelled entirely
        // on this side.
        if (s.RemoteId == null)
        {
            s.State = "취소";
            // A locked file (IOException) does not stop the cancel.
            try { File.Delete(s.File); } catch (IOException) { }
            Record(s, "취소");
            // Wakes the background loop so a pass runs now instead of after its 20-second wait.
            _wake.Release();
            return null;
        }
        try
        {
            var r = await _peers.PeerRequestAsync(s.DeviceId, HttpMethod.Post, "/p2p/print-cancel?id=" + s.RemoteId, null, ct);
            // On refusal the state stays as it was and the printer PC's error text goes back to
            // the caller; null means success.
            if (!r.IsSuccessStatusCode) return await PeerNetwork.ErrorText(r, ct);
            s.State = "취소"; Record(s, "취소");
            return null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return "프린터 PC 에 연결할 수 없습니다.";
        }
    }

    /// <summary>「보냄」 폴더의 인쇄를 프린터 PC 로 보냅니다 — 그쪽 작업 id 가 RemoteId 가 됩니다.</summary>
    private async Task SendOutboxAsync(CancellationToken ct)
    {
        foreach (var s in _sent.Values.Where(s => s.RemoteId == null && s.State == "보내기 전"))
        {
            try
            {
                HttpResponseMessage r;
                await using (var pdf = File.OpenRead(s.File))
                    r = await _peers.PeerRequestAsync(s.DeviceId, HttpMethod.Post,
                        $"/p2p/print?printer={Uri.EscapeDataString(s.Printer)}&title={Uri.EscapeDataString(s.Title)}", new StreamContent(pdf), ct);
                // 거절이면 다시 보내지 않고 실패로 적습니다.
                if (!r.IsSuccessStatusCode) { s.State = "실패"; Record(s, "실패"); }
                else
                {
                    var st = await r.Content.ReadFromJsonAsync<PrintStatusWire>(Signing.Json, ct);
                    s.RemoteId = st?.Id;
                    s.State = st?.State ?? "대기";
                }
                // 프린터 PC 가 받았거나 거절했으니 보낸 PDF 는 지웁니다.
                File.Delete(s.File);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException) { } // 꺼져 있으면 다음 회차에 다시
        }
    }

    /// <summary>보낸 인쇄의 상태를 프린터 PC 에서 다시 읽습니다 — 「보내는 중」으로 영영 남지 않게.</summary>
    private async Task RefreshSentAsync(CancellationToken ct)
    {
        // Only jobs that the printer PC holds and that are waiting or printing are polled.
        foreach (var s in _sent.Values.Where(s => s.RemoteId != null && s.State is "대기" or "인쇄 중"))
        {
            try
            {
                var r = await _peers.PeerRequestAsync(s.DeviceId, HttpMethod.Get, "/p2p/print-status?id=" + s.RemoteId, null, ct);
                PrintStatusWire? st = r.IsSuccessStatusCode
                    ? await r.Content.ReadFromJsonAsync<PrintStatusWire>(Signing.Json, ct)
                    : null;
                if (st?.State != null)
                {
                    s.State = st.State;
                    // Only 완료, 취소 and 실패 map to an audit result; any other state is just stored
                    // and polled again next pass.
                    if (Final(st.State) is { } fin) Record(s, fin);
                }
            }
            catch (Exception) { /* 다음 회차에 다시 */ }
        }
        // 하루 지난 기록은 화면에서 뺍니다 (감사에는 남습니다).
        foreach (var h in _sent.Values.Where(s => DateTimeOffset.UtcNow - s.At > TimeSpan.FromDays(1)))
            _sent.TryRemove(h.Id, out _);
    }
    /// <summary>네트워크에서 찾은 공유 프린터 — 이 PC 에서도 Syvenia 프린터가 보입니다.</summary>
    public List<RemotePrinter> Remote => _remote;

    /// <summary>상태를 다시 맞춥니다 — 정책 받은 뒤, 프린터 변경 직후, 또는 동료 오프라인 전환 시.</summary>
    public void Refresh() => _wake.Release();
}
