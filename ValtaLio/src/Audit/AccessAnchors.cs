using System.Net.Http.Json;
using Syvenia.Core;
using ValtaLio.Net;

namespace ValtaLio.Audit;

/// 기기별 접근 기록 기준점 확인.
///
/// 관리자가 주기적으로 닿는 기기마다 접근 기록 머리의 id·해시를 받아 기기별 기준점으로
/// 남겨 둔다. 예전 기준점과 같은 높이의 해시가 달라졌다면 기록이 고쳐졌다는 표다.
/// 꺼져 있는 기기는 다음 회차에 다시 묻는다.
public sealed class AccessAnchors : BackgroundService
{
    /// 기기별로 마지막으로 확인한 기준점(행 id·해시).
    public sealed record Anchor(long Id, string Hash, DateTimeOffset At);

    private readonly string _path = Path.Combine(AppInfo.DataDir, "company", "access-anchors.json");
    private readonly CompanyStore _company;
    private readonly PeerNetwork _peers;
    private readonly AccessLog _audit;
    private readonly ILogger<AccessAnchors> _log;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public AccessAnchors(CompanyStore company, PeerNetwork peers, AccessLog audit, ILogger<AccessAnchors> log)
    {
        _company = company; _peers = peers; _audit = audit; _log = log;
    }

    static TimeSpan Every =>
        int.TryParse(Environment.GetEnvironmentVariable("SYVENIA_ANCHOR_SEC"), out var s) && s > 0
            ? TimeSpan.FromSeconds(s) : TimeSpan.FromHours(1);

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try { await Task.Delay(Every < TimeSpan.FromMinutes(2) ? Every : TimeSpan.FromMinutes(2), ct); }
        catch (OperationCanceledException) { return; }
        while (!ct.IsCancellationRequested)
        {
            try { await CheckAllAsync(ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            { _log.LogWarning(ex, "접근 기록 기준점 확인 실패"); }
            try { await Task.Delay(Every, ct); } catch (OperationCanceledException) { break; }
        }
    }

    /// 닿는 기기에 "지금 머리의 기준점이 얼마냐"를 묻는다. 관리자만, 그리고 자신을 뺀
    /// 철회되지 않은 온라인 기기에만 묻는다.
    public async Task<int> CheckAllAsync(CancellationToken ct)
    {
        if (_company.State != CompanyState.Joined || !_company.IsAdmin || _company.Policy is not { } policy)
            return 0;
        await _gate.WaitAsync(ct);
        try
        {
            var self = _company.File.DeviceId;
            var anchors = JsonFile.Load<Dictionary<string, Anchor>>(_path) ?? new();
            var found = 0;
            await Task.WhenAll(policy.Devices
                .Where(d => d.DeviceId != self && !d.Revoked && _peers.IsOnline(d.DeviceId))
                .Select(async d =>
                {
                    try
                    {
                        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        cts.CancelAfter(TimeSpan.FromSeconds(90));   // 큰 기록을 구름 파일에 안전하게 쓰는 동안 기다린다
                        using var res = await _peers.PeerRequestAsync(d.DeviceId, HttpMethod.Post, "/p2p/access-anchor", null, cts.Token);
                        if (!res.IsSuccessStatusCode) return;
                        var tip = await res.Content.ReadFromJsonAsync<AccessTipWire>(cancellationToken: cts.Token);
                        if (tip is null || tip.TipId == 0 || !tip.Intact) return;
                        if (anchors.TryGetValue(d.DeviceId, out var old) && old.Id >= tip.TipId && old.Hash != tip.TipHash)
                        {
                            _log.LogWarning("접근 기록 기준점이 바뀌었다 — {User}의 옛 기준점은 #{Id} 높이였는데 이제 그 행이 다르다", d.UserName, old.Id);
                            // 보고서·화면이 찾는 훼손 흔적을 그 PC 몫으로 관리자 PC 의 접근 기록에 남긴다.
                            _audit.Add(d.DeviceId, d.UserName, "access-tamper", $"{d.Name} 의 접근 기록 #{old.Id} 높이의 행이 바뀌었습니다");
                        }
                        anchors[d.DeviceId] = new Anchor(tip.TipId, tip.TipHash, DateTimeOffset.UtcNow);
                        found++;
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    { _log.LogDebug(ex, "{User}의 접근 기록 기준점을 받지 못했다", d.UserName); }
                }));
            JsonFile.Save(_path, anchors);
            return found;
        }
        finally { _gate.Release(); }
    }
}
