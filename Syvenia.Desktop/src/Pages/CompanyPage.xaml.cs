/*
 * Code-behind for a WPF page that shows this PC's company state and sends every admin action to a
 * background service through Ipc.CallAsync. RefreshAsync fetches the company view and passes it to
 * Apply. Apply picks the setup, joining or member panel and, for a member, caches the view in
 * _view. For an admin member, RefreshAsync then fetches the handover state, and ApplyHandoverAsync
 * draws it. Most button handlers send one command and pass the reply straight to Apply, so the
 * screen redraws from what the service returns. _handover and _handoverWatching carry a running
 * handover across refreshes, so its report opens once when it finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Syvenia.Core;

namespace Syvenia.Desktop.Pages;

public partial class CompanyPage : UserControl, IPage
{
    /// <summary>
    /// Assigned only in the member branch of Apply. Handover lookups, revoke and team editing read
    /// peers from it.
    /// </summary>
    CompanyView? _view;

    // 진행 중인 인수인계
    HandoverView? _handover;
    /// <summary>
    /// Set whenever a refresh sees Running and cleared when the report opens. A handover that was
    /// already finished when the page loaded never opens the report by itself.
    /// </summary>
    bool _handoverWatching;                  // 진행 중인 인수인계를 보고 있음 — 끝나면 확인서를 만든다

    public CompanyPage() => InitializeComponent();

    public async Task RefreshAsync()
    {
        var r = await Ipc.CallAsync("company", null);
        Apply(r);

        // Read from this reply, so the admin check sees only the view that Apply just received.
        var c = r.As<CompanyView>();
        if (c is { State: CompanyState.Member, IsAdmin: true })
        {
            r = await Ipc.CallAsync("handover", null);
            await ApplyHandoverAsync(r.As<HandoverView>());
        }
        else
        {
            HandoverBox.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// A null state or one without DeviceId hides the whole box and skips the rest.
    /// </summary>
    async Task ApplyHandoverAsync(HandoverView? h)
    {
        _handover = h;
        HandoverBox.Visibility = h?.DeviceId == null ? Visibility.Collapsed : Visibility.Visible;
        if (h?.DeviceId == null) return;

        // A device that isn't in the cached peer list counts as not revoked.
        var revoked = _view?.Peers.FirstOrDefault(p => p.DeviceId == h.DeviceId)?.Revoked ?? false;
        HandoverTitle.Text = h.UserName + "님 PC (" + h.PcName + ")"
                             + (h.Running ? " — 받는 중" : h.FailedCount > 0 ? " — 일부 실패" : " — 완료")
                             + (revoked ? " · 차단됨" : "");
        HandoverStatus.Text = h.Status ?? "";
        // Byte progress is preferred, then file counts, then 1 or 0 by Finished. For example, 512
        // of 2048 bytes gives 0.25 on the bar's 0–1 range.
        HandoverProgress.Value = h.TotalBytes > 0 ? (double)h.CopiedBytes / h.TotalBytes
            : h.Total > 0 ? (double)h.Copied / h.Total
            : h.Finished ? 1 : 0;
        // A zero Total while running means the file list hasn't arrived yet, so no counts are
        // shown.
        HandoverCount.Text = h.Total == 0 && h.Running
            ? "파일 목록을 받는 중…"
            : $"파일 {h.Copied:N0}/{h.Total:N0}개 · {Ipc.Size(h.CopiedBytes)}/{Ipc.Size(h.TotalBytes)}"
              + (h.Folder != null ? " · 보관: " + h.Folder : "");
        HandoverFailed.Visibility = h.FailedCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Only the first five sample names are listed. With FailedCount 7, five names are joined
        // with " / " and " …" is appended.
        HandoverFailed.Text = $"받지 못한 파일 {h.FailedCount:N0}개: "
                              + string.Join(" / ", h.FailedSample.Take(5))
                              + (h.FailedCount > 5 ? " …" : "");
        // Retry appears only after the run stopped with failures and the PC isn't blocked.
        // Blocking appears only once the run is finished.
        HandoverRetry.Visibility = !h.Running && h.FailedCount > 0 && !revoked ? Visibility.Visible : Visibility.Collapsed;
        HandoverReportButton.Visibility = h.Finished ? Visibility.Visible : Visibility.Collapsed;
        HandoverRevoke.Visibility = h.Finished && !revoked ? Visibility.Visible : Visibility.Collapsed;

        if (h.Running)
        {
            _handoverWatching = true;
            return;
        }
        // Opens the report only on the first refresh that sees a finish after a watched run. The
        // flag is cleared first, so later refreshes don't reopen it.
        if (_handoverWatching && h.Finished)
        {
            _handoverWatching = false;
            await OpenHandoverReportAsync();
        }
    }

    // 퇴사 처리 — 관리자가 그 직원 PC 에서 공유한 업무 파일을 관리자 PC 로 가져온다.
    async void OnHandover(object sender, RoutedEventArgs e)
    {
        // The Tag is the PeerRow bound in the PeerList template.
        if (sender is not Button { Tag: PeerRow p }) return;
        var text = p.UserName + "(" + p.P.Name + ") PC 를 퇴사 처리합니다.\n\n" +
            "1. 먼저 그 PC 에서 인수인계할 폴더를 ‘내 공유 폴더’에 추가하고 공개 범위를 ‘회사 전체’(또는 관리자 포함)로 두게 하세요. " +
            "공유하지 않은 폴더와 ‘나만’ 공유는 가져오지 않습니다 — 직원 PC 를 몰래 뒤지지 않습니다.\n" +
            "2. 공유 폴더의 파일을 관리자 PC 공용 공간의 ‘인수인계’ 폴더로 복사하고, 파일마다 SHA-256 값을 남깁니다.\n" +
            "3. 끝나면 인쇄용 ‘인수인계 확인서’를 만들어 엽니다. 확인한 뒤 [PC 차단]을 눌러 마무리하세요.\n\n" +
            (p.P.Online ? "지금 시작할까요?" : "지금 그 PC 가 꺼져 있습니다. 켜고(‘켜기’) 연결됨으로 바뀐 뒤 시작해 주세요.");
        // When the PC is offline the dialog offers only OK, and the method returns either way.
        // Only an online PC with OK pressed proceeds.
        if (MessageBox.Show(Window.GetWindow(this), text, "퇴사 처리",
                p.P.Online ? MessageBoxButton.OKCancel : MessageBoxButton.OK,
                MessageBoxImage.Information) != MessageBoxResult.OK || !p.P.Online) return;
        // Same command as the retry button, which passes true where this passes false.
        var r = await Ipc.CallAsync("handover-start", new HandoverArgs(p.P.DeviceId, false));
        ShowError(r.Ok ? null : r.Error);
        if (r.Ok) await ApplyHandoverAsync(r.As<HandoverView>());
    }

    async void OnHandoverRetry(object sender, RoutedEventArgs e)
    {
        // Retry reuses the device of the handover currently shown, not a row button.
        var id = _handover?.DeviceId;
        if (id == null) return;
        var r = await Ipc.CallAsync("handover-start", new HandoverArgs(id, true));
        ShowError(r.Ok ? null : r.Error);
        if (r.Ok) await ApplyHandoverAsync(r.As<HandoverView>());
    }

    async void OnHandoverReport(object sender, RoutedEventArgs e) => await OpenHandoverReportAsync();

    /// <summary>
    /// The report goes to Documents\Syvenia 보고서 under a name built from the user name and today's
    /// date.
    /// </summary>
    async Task OpenHandoverReportAsync()
    {
        var who = _handover?.UserName;
        if (who == null) return;
        var folder = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Syvenia 보고서");
        // Splitting on invalid file-name characters and rejoining drops them, so "a/b" becomes
        // "ab".
        var safe = string.Concat(who.Split(System.IO.Path.GetInvalidFileNameChars()));
        var path = System.IO.Path.Combine(folder, $"인수인계 확인서_{safe}_{DateTime.Now:yyyy-MM-dd}.html");
        // The service gets this path with handover-report. On success the same path is then
        // opened.
        var r = await Ipc.CallAsync("handover-report", new HandoverReportArgs(path));
        if (!r.Ok) { ShowError(r.Error); return; }
        try
        {
            // UseShellExecute lets the shell open the .html file with its default program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // If no program can open it, the path is shown in the error line instead.
            ShowError("확인서를 만들었습니다: " + path);
        }
    }

    async void OnHandoverRevoke(object sender, RoutedEventArgs e)
    {
        // Finds the peer for the shown handover in the cached view. If there is none, nothing
        // happens.
        var p = _view?.Peers.FirstOrDefault(x => x.DeviceId == _handover?.DeviceId);
        if (p == null) return;
        if (MessageBox.Show(Window.GetWindow(this), $"인수인계를 마쳤으면 {p.UserName}({p.Name}) PC 를 차단합니다. 차단하면 이 PC 는 더 이상 회사 PC 를 검색하거나 파일을 받을 수 없습니다.",
                "PC 차단", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        Apply(await Ipc.CallAsync("revoke", p.DeviceId));
        // The revoke reply only goes through Apply. RefreshAsync is also needed so the handover
        // box redraws with the blocked state.
        await RefreshAsync();
    }

    /// <summary>
    /// The reply's error is shown first. A reply without a CompanyView leaves every panel as it
    /// was.
    /// </summary>
    void Apply(IpcResponse res)
    {
        ShowError(res.Ok ? null : res.Error);
        var c = res.As<CompanyView>();
        if (c == null) return;

        SetupView.Visibility = c.State == CompanyState.None ? Visibility.Visible : Visibility.Collapsed;
        JoiningView.Visibility = c.State == CompanyState.Joining ? Visibility.Visible : Visibility.Collapsed;
        MemberView.Visibility = c.State == CompanyState.Member ? Visibility.Visible : Visibility.Collapsed;

        switch (c.State)
        {
            case CompanyState.None:
                Heading.Text = "회사와 PC";
                Sub.Text = "처음이라면 관리자 PC 에서 회사를 만들고, 직원 PC 는 초대 코드로 참가합니다.";
                break;

            case CompanyState.Joining:
                Heading.Text = c.CompanyName ?? "회사에 참가하는 중";
                Sub.Text = "";
                JoinTitle.Text = "관리자의 승인을 기다리고 있습니다";
                JoinStatus.Text = (c.JoinMessage ?? "") + "\n관리자 PC 의 Syvenia ‘회사와 PC’ 화면에서 승인하면 바로 연결됩니다.";
                break;

            default:
                Heading.Text = c.CompanyName ?? "회사";
                var online = c.Peers.Count(p => p.Online && !p.Revoked);
                var lic = c.License;
                // A plan with an expiry shows the plan and the local end date. Anything else shows
                // the free-tier label.
                string lic2() => lic?.Plan != null && lic.ExpiresAt is { } x
                    ? $"{lic.Plan} · {x.ToLocalTime():yyyy. M. d.}까지"
                    : "무료(3대까지)";
                // Without a license, the count falls back to non-revoked peers out of 3. For
                // example, 2 peers with 1 online gives "PC 2/3대 · 지금 연결 1대 · 무료(3대까지)".
                Sub.Text = $"PC {lic?.ActiveDevices ?? c.Peers.Count(p => !p.Revoked)}/{lic?.AllowedDevices ?? 3}대 · 지금 연결 {online}대 · {lic2()}"
                           + (c.IsAdmin ? " · 이 PC 는 관리자 PC" : "");
                // In the member state this replaces the earlier error text with the license's
                // Blocked text, or clears it when there is none.
                ShowError(lic?.Blocked);

                PendingBox.Visibility = c.PendingRequests.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                PendingList.ItemsSource = c.PendingRequests;

                InviteBox.Visibility = c.IsAdmin ? Visibility.Visible : Visibility.Collapsed;

                PeerList.ItemsSource = c.Peers.Select(p => new PeerRow(p, c.IsAdmin)).ToList();
                _view = c;

                // 팀 — 관리자에게만 보인다
                TeamBox.Visibility = c.IsAdmin ? Visibility.Visible : Visibility.Collapsed;
                // ToDictionary needs unique DeviceIds, and a repeated one would throw here.
                var names = c.Peers.ToDictionary(p => p.DeviceId, p => p.UserName);
                // A null Teams list is treated as empty. Teams are sorted by name, and members
                // whose device isn't a known peer show as "?".
                var rows = (c.Teams ?? new()).OrderBy(t => t.Name)
                    .Select(t => new TeamRow(t,
                        t.Members.Count == 0 ? "구성원 없음"
                            : string.Join(", ", t.Members.Select(m => names.GetValueOrDefault(m, "?")))))
                    .ToList();
                TeamList.ItemsSource = rows;
                // Paid means a plan with a future expiry and no Blocked text. It only changes the
                // empty-list hint; TeamBox visibility depends on IsAdmin alone.
                var tPaid = lic?.Plan != null && lic.ExpiresAt is { } exp2 && lic.Blocked == null
                            && exp2 > DateTimeOffset.Now;
                NoTeams.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                NoTeams.Text = tPaid
                    ? "아직 만든 팀이 없습니다. ‘팀 만들기’로 시작하세요."
                    : "팀은 Team 요금제부터 쓸 수 있습니다. 무료로는 공유 폴더를 ‘회사 전체’ 또는 ‘나만’으로 둘 수 있습니다.";
                break;
        }
    }

    void ShowError(string? msg)
    {
        Error.Text = msg ?? "";
        Error.Visibility = string.IsNullOrEmpty(msg) ? Visibility.Collapsed : Visibility.Visible;
    }

    async void OnCreate(object sender, RoutedEventArgs e)
    {
        var r = await Ipc.CallAsync("create-company", new CreateCompanyArgs(NewCompany.Text, NewUser.Text));
        Apply(r);
    }

    async void OnJoin(object sender, RoutedEventArgs e)
    {
        // The button stays disabled while the join request is in flight, so it can't be sent
        // twice.
        JoinButton.IsEnabled = false;
        var r = await Ipc.CallAsync("join-company", new JoinCompanyArgs(JoinAddress.Text, JoinCode.Text, JoinUser.Text));
        Apply(r);
        JoinButton.IsEnabled = true;
    }

    async void OnInvite(object sender, RoutedEventArgs e)
    {
        var r = await Ipc.CallAsync("create-invite", null);
        if (!r.Ok) { ShowError(r.Error); return; }
        var inv = r.As<InviteView>()!;
        InviteCode.Text = inv.Code;
        // Several addresses are joined with " / ". With none, a placeholder telling the user to
        // use this PC's IP is shown.
        InviteAddress.Text = inv.Addresses.Count > 0
            ? string.Join("  /  ", inv.Addresses)
            : "이 PC 의 IP 주소";
        // A port suffix is added only for ports other than 7444.
        if (inv.Port != AppInfo.DefaultPeerPort) InviteAddress.Text += $" (포트 {inv.Port})";
        InviteResult.Visibility = Visibility.Visible;
    }

    void OnCopyInvite(object sender, RoutedEventArgs e)
    {
        // Copies the texts as displayed, so the placeholder is copied if no address was found.
        Clipboard.SetText($"Syvenia 관리자 PC 주소: {InviteAddress.Text}\n초대 코드: {InviteCode.Text}");
    }

    async void OnApprove(object sender, RoutedEventArgs e)
    {
        // The Tag here is the RequestId string bound in the PendingList template.
        if (sender is Button { Tag: string id })
            Apply(await Ipc.CallAsync("approve", id));
    }

    async void OnReject(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string id })
            Apply(await Ipc.CallAsync("reject", id));
    }

    async void OnRevoke(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: PeerRow p }) return;
        if (MessageBox.Show(Window.GetWindow(this), $"{p.UserName}({p.P.Name}) PC 를 차단합니다. 차단하면 이 PC 는 더 이상 회사 PC 를 검색하거나 파일을 받을 수 없습니다.",
                "PC 차단", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        // Unlike OnHandoverRevoke, this doesn't call RefreshAsync, so the handover box isn't
        // redrawn here.
        Apply(await Ipc.CallAsync("revoke", p.P.DeviceId));
    }

    async void OnWake(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: PeerRow p }) return;
        var r = await Ipc.CallAsync("wake", p.P.DeviceId);
        if (!r.Ok) { ShowError(r.Error); return; }
        ShowError(null);
        // The notice stays in Sub until the next Apply of a member view overwrites it.
        Sub.Text = $"{p.UserName} PC 에 켜기 신호를 보냈습니다. 켜지기까지 1~2분 걸릴 수 있습니다. (그 PC 의 BIOS 에서 Wake-on-LAN 이 켜져 있어야 합니다)";
    }

    async void OnNewTeam(object sender, RoutedEventArgs e) => await EditTeamAsync(null);

    async void OnEditTeam(object sender, RoutedEventArgs e)
    {
        // T is the PolicyTeam that the row wraps.
        if (sender is Button { Tag: TeamRow { T: var t } }) await EditTeamAsync(t);
    }

    /// <summary>
    /// A null team means a new team. Its null Id is sent to save-team, along with the name and
    /// devices picked in the dialog.
    /// </summary>
    async Task EditTeamAsync(PolicyTeam? team)
    {
        if (_view == null) return;
        var pick = new PickDialog(team == null ? "팀 만들기" : $"‘{team.Name}’ 팀",
            "팀에 넣을 사람을 고르세요. 한 사람이 여러 팀에 들어갈 수 있습니다.",
            PickItem.From(_view, false, true),
            team?.Members ?? new(), "저장", "팀 이름", team?.Name)
        { Owner = Window.GetWindow(this) };
        // Cancelling the dialog sends nothing.
        if (pick.ShowDialog() != true) return;
        Apply(await Ipc.CallAsync("save-team", new SaveTeamArgs(team?.Id, pick.NameText, pick.Devices)));
    }

    async void OnDeleteTeam(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: TeamRow { T: var t } }) return;
        if (MessageBox.Show(Window.GetWindow(this), $"‘{t.Name}’ 팀을 지웁니다. 이 팀에게만 연 공유 폴더는 팀원이 더 이상 볼 수 없습니다.",
                "팀 지우기", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        Apply(await Ipc.CallAsync("delete-team", t.Id));
    }

    async void OnAddPeer(object sender, RoutedEventArgs e)
    {
        // The typed address is sent unchecked, and the service's reply decides what Apply shows.
        Apply(await Ipc.CallAsync("add-peer", PeerAddress.Text));
    }
}
