/*
 * Runs the main window: a three-second timer polls the background service through Ipc, updates the
 * network dot, company name, menu visibility and badges, then refreshes whichever page is shown.
 * Show creates pages lazily by key and caches them, so a page instance survives navigation. On
 * load, command-line arguments choose the start page and then steer that page (chat partner, tab,
 * filter, search text) before polling starts. When the service call returns no status, a banner
 * offers to start or register the service with an elevated sc script, and a second banner offers
 * company admins a restart with admin rights.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Syvenia.Core;
using Syvenia.Desktop.Pages;

namespace Syvenia.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Stopped while the window is hidden and restarted when it is shown again.
    /// </summary>
    private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Pages keyed by navigation tag. An unknown key gets a new SearchPage cached under that
    /// unknown key.
    /// </summary>
    private readonly Dictionary<string, UserControl> _pages = new();
    /// <summary>
    /// Last key passed to Show. OnElevate hands it to App.RestartElevated.
    /// </summary>
    private string _page = "search";
    /// <summary>
    /// _serviceRepairShown keeps ShowServiceRepair from running sc query on every tick during one
    /// outage. _elevateDismissed keeps the admin banner hidden for the rest of this window's life.
    /// </summary>
    private bool _serviceRepairShown, _elevateDismissed;

    public MainWindow()
    {
        InitializeComponent();
        _poll.Tick += async (_, _) => await TickAsync();
        Loaded += async (_, _) =>
        {
            // The first element is the program path. Arg returns the value after a flag, or null
            // when the flag is absent or last: ["app.exe","--page","usb"] gives "usb", and
            // ["app.exe","--page"] gives null.
            var args = Environment.GetCommandLineArgs();
            static string? Arg(string name, ref string[] a)
            {
                var i = Array.IndexOf(a, name);
                return i < 0 || i + 1 >= a.Length ? null : a[i + 1];
            }
            // Show runs first so Host.Content is set. Each later argument acts only if the start
            // page matches, so --usb-pick needs --page usb.
            Show(Arg("--page", ref args) ?? "search");
            // One tick runs before page arguments apply, so menu visibility and badges are
            // current.
            await TickAsync();
            // 채팅 알림에서 온 경우: 해당 PC 대화를 바로 연다.
            if (Arg("--chat", ref args) is { } chatWith)
            {
                await OpenMessagesAsync(chatWith);
            }
            if (Arg("--usb-pick", ref args) is { } pickIds
                && Host.Content is UsbPage up)
            {
                // Ids are ';'-separated, so "a;b" becomes ["a","b"]. A missing reason becomes an
                // empty string.
                up.Prefill(pickIds.Split(';'), Arg("--usb-reason", ref args) ?? "");
            }
            if (Arg("--scan-tab", ref args) is { } scanTab
                && Host.Content is ScanPage spg)
            {
                await spg.SelectTabAsync(scanTab);
            }
            if (Arg("--access-filter", ref args) is { } accessFilter
                && Host.Content is AccessPage apg)
            {
                apg.SelectFilter(accessFilter);
            }
            if (Arg("--work-tab", ref args) is { } workTab
                && Host.Content is WorkPage wpg)
            {
                // The --logon-fails flag alone becomes the second argument.
                await wpg.SelectTabAsync(workTab, args.Contains("--logon-fails"));
            }
            if (args.Contains("--backup-drill") && Host.Content is BackupPage bp)
            {
                await Task.Delay(1500);
                await bp.RunExternalDrillAsync();
            }
            if (Arg("--plan-tab", ref args) is { } planTab
                && Host.Content is PlanPage pp)
            {
                pp.SelectTab(planTab);
            }
            // Independent of --plan-tab, but still needs PlanPage to be the shown page.
            if (args.Contains("--plan-prefill") && Host.Content is PlanPage prefillPage)
            {
                await prefillPage.PrefillCheckAsync();
            }
            if (args.Contains("--scroll-bottom"))
            {
                // 페이지가 데이터를 받아 내용이 길어지길 잠시 기다린 뒤 맨 아래로 내림.
                await Task.Delay(1500);
                // Scrolls the first visible ScrollViewer found under Host, if there is one.
                FindScroll(Host)?.ScrollToEnd();
            }
            if (Arg("--search", ref args) is { } q
                && Host.Content is SearchPage sp)
            {
                sp.Query.Text = q;
                await sp.SearchAsync();
            }
            // Polling begins after all startup steps, unless IsVisibleChanged already started it
            // when the window became visible.
            _poll.Start();
        };

        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) _poll.Start(); else _poll.Stop();
        };
    }

    private void OnNav(object sender, RoutedEventArgs e)
    {
        // NavSearch is checked while the XAML loads, which raises Checked before the window is
        // loaded. This guard ignores that, and the Loaded handler's Show picks the first page
        // instead.
        if (!IsLoaded) return;
        // The Tag strings are the same keys Show switches on.
        if (sender is RadioButton rb && rb.Tag is string key) Show(key);
    }

    public void Show(string key)
    {
        _page = key;
        if (!_pages.TryGetValue(key, out var page))
        {
            page = key switch
            {
                "shares" => new SharesPage(),
                "company" => new CompanyPage(),
                "settings" => new SettingsPage(),
                "messages" => new MessagesPage(),
                "space" => new SpacePage(),
                "access" => new AccessPage(),
                "printers" => new PrintersPage(),
                "work" => new WorkPage(),
                "backup" => new BackupPage(),
                "check" => new CheckPage(),
                "usb" => new UsbPage(),
                "scan" => new ScanPage(),
                "destroy" => new DestroyPage(),
                "plan" => new PlanPage(),
                _ => new SearchPage()
            };
            _pages[key] = page;
        }
        // Checking the matching menu item keeps navigation in sync when Show is called from code.
        // An unknown key checks NavSearch.
        Host.Content = page;
        (key switch
        {
            "shares" => NavShares,
            "company" => NavCompany,
            "settings" => NavSettings,
            "messages" => NavMessages,
            "space" => NavSpace,
            "access" => NavAccess,
            "printers" => NavPrinters,
            "work" => NavWork,
            "backup" => NavBackup,
            "check" => NavCheck,
            "usb" => NavUsb,
            "scan" => NavScan,
            "destroy" => NavDestroy,
            "plan" => NavPlan,
            _ => NavSearch
        }).IsChecked = true;
        // Not awaited, so Show stays synchronous for its callers.
        if (page is IPage ip) _ = ip.RefreshAsync();
    }

    private async Task TickAsync()
    {
        // The "company" call doubles as the liveness check. A null Status means the service did
        // not answer, and the rest of the tick is skipped, so every badge keeps its previous
        // value.
        var res = await Ipc.CallAsync("company");
        if (res.Status is null)
        {
            NetDot.Fill = (Brush)FindResource("Orange");
            NetText.Text = "서비스 연결 안 됨";
            CompanyText.Text = "";
            ShowServiceRepair();
            return;
        }
        // Any answer hides the service banner and clears the flag, so the next outage queries the
        // service state again.
        ServiceBanner.Visibility = Visibility.Collapsed;
        _serviceRepairShown = false;
        var view = res.As<CompanyView>();
        if (view is null || view.State != CompanyState.Joined)
        {
            NetDot.Fill = (Brush)FindResource("Tertiary");
            NetText.Text = view?.State == CompanyState.Pending ? "승인 기다리는 중" : "회사 설정 전";
            CompanyText.Text = "";
        }
        else
        {
            // Revoked peers are left out of both counts. Three peers, one revoked and one offline,
            // give "PC 1/2대".
            var online = view.Peers.Count(p => p.Online && !p.Revoked);
            var total = view.Peers.Count(p => !p.Revoked);
            NetDot.Fill = (Brush)FindResource("Accent");
            NetText.Text = $"PC {online}/{total}대 연결됨";
            CompanyText.Text = view.CompanyName;
        }
        if (view?.State == CompanyState.Joined)
        {
            // Unread counts are only fetched when joined. Otherwise the badge keeps its last
            // value.
            var m = (await Ipc.CallAsync("messages")).As<MessagesView>();
            var n = m?.TotalUnread ?? 0;
            UnreadBadge.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
            UnreadCount.Text = n.ToString();
        }
        // Needs a joined admin who is not elevated and has not dismissed the banner. It also stays
        // hidden while the service banner is showing.
        ElevateBanner.Visibility = view?.State == CompanyState.Joined
            && view.IsAdmin && !App.IsElevated && !_elevateDismissed
            && ServiceBanner.Visibility != Visibility.Visible
            ? Visibility.Visible : Visibility.Collapsed;
        // When elevation is not possible, the button is hidden and the text tells the user to sign
        // in to Windows as an administrator.
        ElevateButton.Visibility = App.CanElevate ? Visibility.Visible : Visibility.Collapsed;
        if (!App.CanElevate)
        {
            ElevateText.Text =
                "PC 승인·회사 규칙·접근 기록 같은 관리 기능은 이 PC 의 관리자 계정으로 Windows 에 로그인한 뒤 "
                + "Syvenia 을 관리자 권한으로 열어야 쓸 수 있습니다.";
        }
        // Access, destroy and plan menus share one condition: joined and admin.
        NavAccess.Visibility = view?.State == CompanyState.Joined && view.IsAdmin ? Visibility.Visible : Visibility.Collapsed;
        NavDestroy.Visibility = NavAccess.Visibility;
        NavPlan.Visibility = NavAccess.Visibility;
        // The plan is fetched only when its menu is visible. A null Due hides the badge.
        var due = NavPlan.Visibility == Visibility.Visible
            ? (await Ipc.CallAsync("plan")).As<PlanView>()?.Due
            : null;
        PlanBadge.Visibility = due is null ? Visibility.Collapsed : Visibility.Visible;
        if (due is not null)
        {
            // "late" shows red with 늦음; "soon" is orange and any other level uses the accent
            // colour, both with 점검.
            PlanBadge.Background = (Brush)FindResource(due.Level switch
            {
                "late" => "Red", "soon" => "Orange", _ => "Accent"
            });
            PlanBadgeText.Text = due.Level == "late" ? "늦음" : "점검";
        }
        NavWork.Visibility = view?.State == CompanyState.Joined ? Visibility.Visible : Visibility.Collapsed;
        var usb = view?.State == CompanyState.Joined
            ? (await Ipc.CallAsync("usb")).As<UsbView>() : null;
        // The USB menu appears when USB is blocked, the user has own requests, or an admin has no
        // Notice.
        NavUsb.Visibility = usb is not null
            && (usb.Blocked || usb.Mine.Count > 0 || (usb.IsAdmin && usb.Notice is null))
            ? Visibility.Visible : Visibility.Collapsed;
        // Counts only pending inbox requests, giving 0 when the USB view is absent.
        var pendingUsb = usb?.Inbox.Count(r => r.State == UsbRequestState.Pending) ?? 0;
        UsbBadge.Visibility = pendingUsb > 0 ? Visibility.Visible : Visibility.Collapsed;
        UsbCount.Text = pendingUsb.ToString();
        var scan = view?.State == CompanyState.Joined
            ? (await Ipc.CallAsync("scan")).As<ScanView>() : null;
        NavScan.Visibility = scan is not null ? Visibility.Visible : Visibility.Collapsed;
        // Pending inbox items plus unfinished own scans: two pending and one unfinished give 3.
        var pendingScan = scan is null ? 0 : scan.Inbox.Count(i => i.State == ScanState.Pending)
                                             + scan.Mine.Count(m => !m.Done);
        ScanBadge.Visibility = pendingScan > 0 ? Visibility.Visible : Visibility.Collapsed;
        ScanCount.Text = pendingScan.ToString();
        // Pending requests come from the company view, so the badge shows 0 when it is absent.
        var pending = view?.PendingRequests.Count ?? 0;
        PendingBadge.Visibility = pending > 0 ? Visibility.Visible : Visibility.Collapsed;
        PendingCount.Text = pending.ToString();

        // Each tick ends by refreshing the shown page. SearchPage only has its transfers
        // refreshed.
        if (Host.Content is IPage refreshable && refreshable is not SearchPage)
        {
            await refreshable.RefreshAsync();
        }
        else if (Host.Content is SearchPage sp)
        {
            await sp.RefreshTransfersAsync();
        }
    }

    private static ScrollViewer? FindScroll(DependencyObject d)
    {
        // Depth-first search. A hidden ScrollViewer is skipped, but its children are still
        // searched.
        if (d is ScrollViewer sv && sv.IsVisible) return sv;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
            if (FindScroll(VisualTreeHelper.GetChild(d, i)) is { } found) return found;
        return null;
    }

    /// <summary>트레이 알림처럼 특정 화면과 그 안의 특정 탭을 함께 여는 곳.</summary>
    public async Task OpenPageAsync(string key, string? arg)
    {
        Show(key);
        // The argument becomes a filter on AccessPage or a tab on WorkPage. Other pages ignore it.
        if (arg is null) return;
        if (Host.Content is AccessPage ap) { ap.SelectFilter(arg); return; }
        if (Host.Content is WorkPage wp) await wp.SelectTabAsync(arg, false);
    }

    /// <summary>⟳ 탭 아이콘 위의 옅은 점 표시.</summary>
    public void SetBackupAlert(bool on)
    {
        BackupDot.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>채팅 알림을 눌러 특정 PC 와의 대화로 바로 들어가는 곳.</summary>
    public async Task OpenMessagesAsync(string deviceId)
    {
        Show("messages");
        // A null device id just opens the messages page.
        if (deviceId is not null && Host.Content is MessagesPage mp)
        {
            await mp.OpenAsync(deviceId);
        }
    }

    private void OnElevate(object sender, RoutedEventArgs e)
    {
        // A false result, for example after the user declines the UAC prompt, shows this hint.
        if (!App.RestartElevated(_page))
        {
            MessageBox.Show(this, "관리자 권한으로 열지 못했습니다. 사용자 계정 컨트롤 창에서 [예]를 눌러 주세요.",
                "Syvenia", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void OnElevateDismiss(object sender, RoutedEventArgs e)
    {
        _elevateDismissed = true;
        ElevateBanner.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The service executable is expected next to the desktop app.
    /// </summary>
    private static string ServiceExe => System.IO.Path.Combine(AppContext.BaseDirectory, "ValtaLio.exe");

    private static bool ServiceExists()
    {
        // sc query exits with 0 when the service is registered. Any other exit code is treated as
        // not registered.
        var psi = new ProcessStartInfo("sc.exe", "query ValtaLio") { CreateNoWindow = true, UseShellExecute = false };
        using var p = Process.Start(psi)!;
        p.WaitForExit(5000);
        return p.ExitCode == 0;
    }

    private void ShowServiceRepair()
    {
        // The banner is shown on every failed tick, but its text and button are set only once per
        // outage.
        ServiceBanner.Visibility = Visibility.Visible;
        if (_serviceRepairShown) return;
        _serviceRepairShown = true;
        var exists = ServiceExists();
        ServiceText.Text = exists
            ? "서비스가 멈춰 있습니다. 서비스가 실행 중이어야 문서 공유와 자동 업데이트가 동작합니다."
            : "이 PC 에 Syvenia 서비스가 등록되어 있지 않습니다. 등록하면 Windows 가 켜질 때 자동으로 시작됩니다.";
        ServiceButton.Content = exists ? "서비스 시작" : "서비스로 등록";
    }

    private async void OnRepairService(object sender, RoutedEventArgs e)
    {
        if (!File.Exists(ServiceExe))
        {
            ServiceText.Text = "서비스 파일을 찾을 수 없습니다. 설치 프로그램으로 다시 설치해 주세요.";
            return;
        }
        const string svc = "ValtaLio";
        // Commands are joined with " & " so each runs even if an earlier one fails. create fails
        // when the service exists, so config then updates the path and start type. The failure
        // actions restart after 5, 30 and 60 seconds and reset the failure count after 86400
        // seconds.
        var script = string.Join(" & ", new[]
        {
            $"sc create {svc} binPath= \"\\\"{ServiceExe}\\\"\" start= delayed-auto DisplayName= \"ValtaLio\"",
            $"sc config {svc} binPath= \"\\\"{ServiceExe}\\\"\" start= delayed-auto",
            "sc failure " + svc + " reset= 86400 actions= restart/5000/restart/30000/restart/60000",
            "sc start " + svc
        });
        try
        {
            ServiceButton.IsEnabled = false;
            var psi = new ProcessStartInfo("cmd.exe", "/c " + script);
            // runas with shell execute brings up the UAC prompt. Declining it throws the
            // Win32Exception caught below.
            psi.Verb = "runas";
            psi.UseShellExecute = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            using var p = Process.Start(psi)!;
            await p.WaitForExitAsync();
            // Clears the flag so the next failed tick queries the service again, then waits and
            // ticks once to update the banners.
            _serviceRepairShown = false;
            await Task.Delay(1500);
            await TickAsync();
        }
        catch (System.ComponentModel.Win32Exception)
        {
            ServiceText.Text = "관리자 권한 확인이 취소되었습니다. 다시 눌러 주세요.";
        }
        finally
        {
            // Runs on success, cancellation and error alike.
            ServiceButton.IsEnabled = true;
        }
    }
}
