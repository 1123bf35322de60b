/*
 * Builds the views the local app asks for: logon history, disk and backup status, and the
 * management plan with the facts attached to it. Each builder reads shared company state (policy,
 * rules, admin flag, membership) and returns one record. A non-null result from the feature checks
 * is shown as the message and the details are left empty. Logon and backup views can also ask
 * other PCs over the peer channel and merge their answers with local data, and the plan facts
 * reuse the backup view so both screens agree.
 */
using System.IO.Pipes;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Syvenia.Core;
using ValtaLio.Audit;
using ValtaLio.Backup;
using ValtaLio.Net;
using ValtaLio.Space;

namespace ValtaLio;

/// <summary>명령 채널 — 전부 여기서. UI는 로컬 주문서, 회사일은 회사 PC가 준다.</summary>
public sealed partial class PipeServer : BackgroundService
{
    /// <summary>로그인 기록 — All은 관리자만, 직원에게 자기 PC 것만.</summary>
    private async Task<LogonView> LogonViewAsync(LogonQuery q, bool all, CancellationToken ct)
    {
        var enabled = _company.Rules.LogonLog;
        var paid = _company.BusinessFeature();
        // A non-null BusinessFeature result becomes the view's message, and every list is empty,
        // so no local or peer logs are read.
        if (paid != null) return new LogonView(enabled, _company.IsAdmin, [], [], [], paid);
        // First throws if this PC's DeviceId is missing from the policy device list.
        var self = _company.Policy.Devices.First(d => d.DeviceId == _company.File.DeviceId);
        var items = _logons.Query(q.From, q.To, q.FailsOnly, self.Name, self.UserName);
        var notes = new List<string>();
        if (all && _company.IsAdmin)
        {
            // The date range is escaped into the peer query, and only admins who asked for all PCs
            // reach this point.
            var (got, missed) = await _p2p.AskAllAsync<List<LogonEvent>>(
                $"/p2p/logon-log?from={Uri.EscapeDataString(q.From)}&to={Uri.EscapeDataString(q.To)}&fails={(q.FailsOnly ? "true" : "false")}", ct, 8);
            // Each peer event is relabelled with the answering device's name and user, so rows
            // show which PC they came from.
            foreach (var (d, evs) in got) items.AddRange(evs.Select(e => e with { PcName = d.Name, Owner = d.UserName }));
            // The devices that did not answer become the notes shown with the view.
            notes = missed;
        }
        // Rows are still returned when logging is off; only the message differs for admins and
        // staff.
        var why = enabled ? null : _company.IsAdmin ? "로그인 기록이 꺼져 있습니다. 직원에게 알린 뒤 켜 주세요." : "회사에서 로그인 기록을 켜지 않았습니다.";
        // Local and peer rows are merged newest first before bursts are computed, so bursts see
        // one ordered timeline.
        var rows = items.OrderByDescending(e => e.At).ToList();
        return new LogonView(enabled, _company.IsAdmin, rows, LogonText.Bursts(rows), notes, why);
    }

    /// <summary>백업 뷰 — 관리자는 회사에 들어가 있을 때 다른 PC의 디스크 상태(disk-health)도 PC별로 받는다.</summary>
    private async Task<BackupView> BackupViewAsync(bool full, CancellationToken ct)
    {
        List<PcDisks>? peers = null;
        var member = _company.State == CompanyState.Joined;
        if (full && member && _company.IsAdmin && _company.PaidFeature() == null)
        {
            var self = _company.Policy.Devices.First(d => d.DeviceId == _company.File.DeviceId);
            var (got, missed) = await _p2p.AskAllAsync<DiskWire>("/p2p/disk-health", ct, 5); // 옛 PC는 404라 자리만 비운다
            // ToDictionary throws if two answers carry the same DeviceId.
            var by = got.ToDictionary(a => a.Item1.DeviceId, a => a.Item2);
            // This PC comes first, then the other non-revoked devices by user name; a device with
            // no answer is marked false with empty disk lists.
            peers = [new PcDisks(self.UserName, self.Name, true, _disks.Disks, _disks.LowSpace)];
            foreach (var d in _company.Policy.Devices.Where(d => d.DeviceId != self.DeviceId && !d.Revoked).OrderBy(d => d.UserName))
                peers.Add(by.TryGetValue(d.DeviceId, out var v) ? new PcDisks(d.UserName, d.Name, true, v.Disks, v.LowSpace)
                    : new PcDisks(d.UserName, d.Name, false, [], []));
        }
        // Non-members get a join prompt, and the restorable list is fetched only for a full view
        // with no blocking message.
        var business = member ? _company.BusinessFeature() : "먼저 회사를 만들거나 참가해 주세요.";
        var host = member && _spaceClient.IsHost;
        return new BackupView(_disks.Disks, _disks.LowSpace, peers, host, host ? _space.Root : null,
            host ? _external.List() : [],
            host ? ExternalBackup.Drives() : [],
            host ? _external.Status : null, host && _external.NeedsConfirm,
            _peerBack.Folders, _peerBack.Holders(), _peerBack.LastRunAt, _peerBack.Status, _peerBack.NeedsConfirm,
            full && business == null ? await _peerBack.RestorableAsync(ct) : [], _peerBack.RestoreStatus, business,
            _external.StaleDays, host && _company.PaidFeature() == null ? _external.Warning() : null,
            host && _company.PaidFeature() == null ? _external.DrillHint() : null,
            _peerBack.DrillAt, _peerBack.DrillResult, _peerBack.DrillOk);
    }

    /// <summary>관리계획서 본문 — 유료 기능이 막혀 있어도 회사 이름과 사람 목록은 보여 준다.</summary>
    private PlanView PlanViewNow()
    {
        var policy = _company.Policy;
        // Revoked devices are left out, and admins are listed before others.
        var people = policy.Devices.Where(d => !d.Revoked).OrderByDescending(d => d.IsAdmin).ThenBy(d => d.UserName)
            .Select(d => new ScanPerson(d.DeviceId, d.UserName)).ToList();
        var today = ManagePlan.Today.ToString("yyyy-MM-dd");
        // When blocked, the company name and people list still come through, but the plan, due
        // date, periods and checks are empty.
        if (_company.BusinessFeature() is { } paid)
            return new PlanView(paid, policy.CompanyName, null, people, null, [], [], "2년 이상", today);
        return new PlanView(null, policy.CompanyName, _plan.Plan, people, _plan.Due(),
            _plan.Plan == null ? [] : _plan.Periods(_plan.Plan.Cycle), _plan.Checks, "2년 이상", today);
    }

    /// <summary>관리계획서에 붙는 사실 — 정책·규칙·백업 상태·PC 점검 결과를 모은다.</summary>
    private async Task<PlanFacts> PlanFactsAsync(CancellationToken ct)
    {
        var policy = _company.Policy;
        var rules = _company.Rules;
        // A non-full backup view skips peer disk queries and the restorable list.
        var backupView = await BackupViewAsync(false, ct);
        // Only assets that have a check result are counted.
        var rows = _check.Assets().Where(a => a.Check != null).Select(a => a.Check!).ToList();
        // A PC with both 위험 and 주의 items counts only as 위험, so the two counts never overlap, and
        // the last field is null when there are no checks.
        return new PlanFacts(policy.CompanyName, _company.Usage().Plan ?? "",
            policy.Devices.Count(d => !d.Revoked), policy.Teams?.Count ?? 0, rules,
            rules.UsbAllowed?.Count ?? 0,
            backupView.IsSpaceHost && backupView.SpacePath != null, _spaceClient.TrashDays,
            backupView.ExternalDisks, backupView.StaleDays, backupView.ExternalWarning, backupView.DrillHint,
            rows.Count, rows.Count(c => c.Items.Any(i => i.Level == "위험")),
            rows.Count(c => !c.Items.Any(i => i.Level == "위험") && c.Items.Any(i => i.Level == "주의")),
            rows.Count(c => Pc(c, "bitlocker", "정상")), rows.Count(c => Pc(c, "av", "정상")), rows.Count(c => Pc(c, "update", "정상")),
            _plan.Checks.FirstOrDefault());
    }
}
