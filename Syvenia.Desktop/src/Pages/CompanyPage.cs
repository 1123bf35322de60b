/*
 * Shows this PC's company state and lets the user create or join a company, or, as admin, manage
 * it. Every action sends one Ipc call and passes the response to Apply. Apply redraws the page
 * from the returned CompanyView, so the page keeps no state of its own beyond its controls. Apply
 * picks one of three panels by CompanyState: setup, a waiting notice, or the member view.
 */
using System.Windows;
using System.Windows.Controls;
using Syvenia.Core;

namespace Syvenia.Desktop.Pages;

/// <summary>
/// Wraps a SearchHit as display strings for a result list; Where gives the short device and user
/// pair, while WhereFull adds the share and relative path.
/// </summary>
public sealed record HitRow(SearchHit Hit)
{
    public string Icon => Ipc.FileIcon(Hit.FileName);
    public string FileName => Hit.FileName;
    public string Where => $"{Hit.DeviceName} · {Hit.UserName}";
    public string WhereFull => $"{Hit.DeviceName}({Hit.UserName}) › {Hit.ShareName} › {Hit.RelativePath}";
    public string SizeText => Ipc.Size(Hit.Size);
    public string WhenText => Ipc.When(Hit.Modified);
}

/// <summary>회사 화면 — 이 PC 가 어떤 회사에 속해 있는가, 그리고 관리자라면 멤버와 참가 요청을 보는 곳.</summary>
public partial class CompanyPage : UserControl, IPage
{
    public CompanyPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Reloads through the same Apply path the action handlers use.
    /// </summary>
    public async Task RefreshAsync() => Apply(await Ipc.CallAsync("company"));

    void Apply(IpcResponse res)
    {
        // Failure text is shown first, but the panels are still updated if the response also
        // carries a CompanyView.
        ShowError(res.Ok ? null : res.Error);
        var c = res.As<CompanyView>();
        // Without a view the previous panels stay visible and only the error changes.
        if (c is null) return;

        SetupView.Visibility = c.State == CompanyState.None ? Visibility.Visible : Visibility.Collapsed;
        JoiningView.Visibility = c.State == CompanyState.Pending ? Visibility.Visible : Visibility.Collapsed;
        MemberView.Visibility = c.State == CompanyState.Member ? Visibility.Visible : Visibility.Collapsed;

        switch (c.State)
        {
            case CompanyState.None:
                Heading.Text = "회사와 PC";
                Sub.Text = "처음이라면 관리자 PC 에서 회사를 만들고, 직원 PC 는 초대 코드로 참가합니다.";
                break;

            case CompanyState.Pending:
                Heading.Text = c.CompanyName ?? "회사에 참가하는 중";
                Sub.Text = "";
                JoinTitle.Text = "관리자의 승인을 기다리고 있습니다";
                JoinStatus.Text = $"{c.JoinMessage}\n관리자 PC 의 Syvenia ‘회사와 PC’ 화면에서 승인하면 바로 연결됩니다.";
                break;

            default:
                Heading.Text = c.CompanyName ?? "회사";
                {
                    int onlinePc = c.Peers.Count(p => p.Online && !p.Revoked);
                    var lic = c.License;
                    // The dated label needs both Plan and ExpiresAt; a plan without an expiry, or
                    // no license at all, falls to the free three-device label.
                    string plan = lic?.Plan switch
                    {
                        { } p when lic?.ExpiresAt is { } exp => $"{p} · {exp.ToLocalTime():yyyy. M. d.}까지",
                        _ => "무료(3대까지)",
                    };
                    // Without a license the count falls back to non-revoked peers out of 3, e.g.
                    // two such peers with one online gives "PC 2/3대 · 지금 연결 1대 · 무료(3대까지)".
                    Sub.Text = $"PC {lic?.ActiveDevices ?? c.Peers.Count(p => !p.Revoked)}/{lic?.AllowedDevices ?? 3}대 · " +
                               $"지금 연결 {onlinePc}대 · {plan}" +
                               (c.IsAdmin ? " · 이 PC 는 관리자 PC" : "");
                    // This overwrites the error set at the top of Apply, so that message clears
                    // when the license has no block.
                    ShowError(lic?.Blocked);   // 기능 제한이 걸려 있으면 바로 보여준다 — 관리자가 가장 먼저 알아야 한다.

                    PendingBox.Visibility = c.PendingRequests.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                    PendingList.ItemsSource = c.PendingRequests;
                    InviteBox.Visibility = c.IsAdmin ? Visibility.Visible : Visibility.Collapsed;

                    PeerList.ItemsSource = c.Peers.Select(p => new PeerRow(p, c.IsAdmin)).ToList();
                }
                break;
        }
    }

    void ShowError(string? msg)
    {
        Error.Text = msg ?? "";
        Error.Visibility = string.IsNullOrEmpty(msg) ? Visibility.Collapsed : Visibility.Visible;
    }

    async void OnCreate(object sender, RoutedEventArgs e) =>
        Apply(await Ipc.CallAsync("create-company", new CreateCompanyArgs(NewCompany.Text, NewUser.Text)));

    async void OnJoin(object sender, RoutedEventArgs e)
    {
        // The button stays disabled while the join call runs, so the request cannot be sent twice
        // at once.
        JoinButton.IsEnabled = false;
        Apply(await Ipc.CallAsync("join-company", new JoinCompanyArgs(JoinAddress.Text, JoinCode.Text, JoinUser.Text)));
        JoinButton.IsEnabled = true;
    }

    async void OnInvite(object sender, RoutedEventArgs e)
    {
        var res = await Ipc.CallAsync("create-invite");
        if (!res.Ok) { ShowError(res.Error); return; }
        var inv = res.As<InviteView>()!;
        InviteCode.Text = inv.Code;
        InviteAddress.Text = inv.Addresses.Count > 0 ? string.Join("  /  ", inv.Addresses) : "이 PC 의 IP 주소";
        // Only a port other than 7444 is added to the address text.
        if (inv.Port != 7444) InviteAddress.Text += $" (포트 {inv.Port})";
        InviteResult.Visibility = Visibility.Visible;
    }

    void OnCopyInvite(object sender, RoutedEventArgs e) =>
        Clipboard.SetText($"Syvenia 관리자 PC 주소: {InviteAddress.Text}\n초대 코드: {InviteCode.Text}");

    async void OnApprove(object sender, RoutedEventArgs e)
    {
        // Approve and reject take the request id from the button's Tag.
        if (sender is Button { Tag: string id }) Apply(await Ipc.CallAsync("approve", id));
    }

    async void OnReject(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string id }) Apply(await Ipc.CallAsync("reject", id));
    }

    async void OnRevoke(object sender, RoutedEventArgs e)
    {
        // The row comes from the button's Tag, and the revoke is sent only after the user confirms
        // with OK.
        if (sender is not Button { Tag: PeerRow row }) return;
        if (MessageBox.Show(Window.GetWindow(this),
            $"{row.UserName}({row.P.Name}) PC 를 차단합니다. 차단하면 이 PC 는 더 이상 회사 PC 를 검색하거나 파일을 받을 수 없습니다.",
            "PC 차단", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        Apply(await Ipc.CallAsync("revoke", row.P.DeviceId));
    }

    async void OnAddPeer(object sender, RoutedEventArgs e) =>
        Apply(await Ipc.CallAsync("add-peer", PeerAddress.Text));
}
