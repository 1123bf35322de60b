/*
 * Starts the tray program in one of three modes chosen from the command line: a windowless month
 * report, a windowless cloud folder run or unregister, or the normal single-instance tray app. The
 * normal mode holds a named mutex and a named auto-reset event, so a second launch only wakes the
 * running copy and quits, while --replace lets a restarted copy wait for the old one to let go.
 * Balloon clicks reopen either a page or a conversation, chosen from the _balloonPage and
 * _lastFrom fields that each notifier sets. Exiting goes through ExitApp, which sets _exiting so
 * the window's Closing handler stops turning a close into a hide.
 */
using System.IO;
using System.Security.Principal;
using Syvenia.Core;
using Threading = System.Threading;

namespace Syvenia.Desktop;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Named event in the session-local namespace; a second launch sets it to ask the running
    /// instance to show its window.
    /// </summary>
    const string ShowSignalName = @"Local\Syvenia.Desktop.Show";

    Threading.Mutex? _single;
    Threading.EventWaitHandle? _showSignal;
    System.Windows.Forms.NotifyIcon? _tray;
    MainWindow? _window;
    bool _trayHintShown;
    bool _exiting;
    string? _lastFrom;
    string? _balloonPage;
    /// <summary>
    /// -1 means no unread baseline yet, so the first poll only records the count and never raises
    /// an unread balloon.
    /// </summary>
    int _lastUnread = -1;
    /// <summary>
    /// MinValue together with _lastUnread below zero marks the very first alert check, which limits
    /// startup alerts to recent ones.
    /// </summary>
    DateTimeOffset _lastAlert = DateTimeOffset.MinValue;

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        // 클라우드 전용 실행 — 창 없이 클라우드 폴더만 돌리거나 등록을 해제합니다
        if (e.Args.Contains("--cloud-only") || e.Args.Contains("--cloud-unregister"))
        {
            // With no window, the app stays alive until its own code calls Shutdown; these modes
            // return before the mutex is created, so they skip the single-instance check.
            ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
            base.OnStartup(e);
            _ = RunCloudOnlyAsync(e.Args.Contains("--cloud-unregister"));
            return;
        }

        // 근무시간 월간 보고서 — 창 없이 그 달을 파일로 쓰고 끝
        int monthIndex = Array.IndexOf(e.Args, "--month-report");
        // The report runs only when both --month-report and --report-out have a value after them;
        // otherwise startup falls through to the normal tray app.
        if (monthIndex >= 0 && monthIndex + 1 < e.Args.Length)
        {
            int outIndex = Array.IndexOf(e.Args, "--report-out");
            if (outIndex >= 0 && outIndex + 1 < e.Args.Length)
            {
                ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
                base.OnStartup(e);
                _ = WriteMonthReportAsync(e.Args[monthIndex + 1], e.Args[outIndex + 1]);
                return;
            }
        }

        // Takes ownership at once if the mutex is new; first stays false when another instance
        // already holds it.
        _single = new Threading.Mutex(true, @"Local\Syvenia.Desktop", out bool first);

        // 이미 켜져 있어도 --replace 로 다시 시작한 경우에는 기다렸다가 이어받음
        if (!first && e.Args.Contains("--replace"))
        {
            // Waits up to 15 seconds for the old instance to exit. An abandoned mutex still hands
            // ownership to this thread, so it counts as success; a timeout leaves first false, and
            // this launch just signals and quits.
            try { first = _single.WaitOne(TimeSpan.FromSeconds(15)); }
            catch (Threading.AbandonedMutexException) { first = true; }
        }

        if (!first)
        {
            // 이미 실행 중 — 켜져 있는 인스턴스의 창을 앞으로 가져옵니다
            if (Threading.EventWaitHandle.TryOpenExisting(ShowSignalName, out var signal))
                signal.Set();
            Shutdown();
            return;
        }
        base.OnStartup(e);

        // UI가 예외로 멈추지 않도록 받아서 기록만 하고 다음 화면은 계속 갑니다
        DispatcherUnhandledException += (_, args) =>
        {
            try
            {
                string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Syvenia");
                Directory.CreateDirectory(dir);
                File.AppendAllText(System.IO.Path.Combine(dir, "desktop-error.log"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {AppInfo.Version}\n{args.Exception}\n\n");
            }
            catch (Exception) { }

            // Marking the exception handled keeps the dispatcher running after the log write,
            // whether or not that write succeeded.
            args.Handled = true;
            _tray?.ShowBalloonTip(4000, "Syvenia 화면 오류",
                "화면을 그리다 오류가 났지만 계속 실행합니다. 같은 일이 반복되면 질문답변에 알려 주세요.",
                System.Windows.Forms.ToolTipIcon.Warning);
        };

        // This setting is process-wide, so every WPF window here renders without hardware
        // acceleration.
        System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;

        _showSignal = new Threading.EventWaitHandle(false, Threading.EventResetMode.AutoReset, ShowSignalName);
        // An infinite timeout and executeOnlyOnce false keep the wait registered, so every Set
        // runs the callback on a pool thread. The callback then marshals ShowWindow to the UI
        // thread.
        Threading.ThreadPool.RegisterWaitForSingleObject(_showSignal, (_, _) =>
            Dispatcher.BeginInvoke(ShowWindow), null, -1, false);

        _window = new MainWindow();
        _window.Closing += (_, args) =>
        {
            // ExitApp sets _exiting before calling Close, so a real exit is not turned into a
            // hide.
            if (_exiting) return;
            // 닫기 버튼 = 트레이로 숨기기
            args.Cancel = true;
            _window.Hide();
            // The hint balloon appears only on the first hide of the session.
            if (!_trayHintShown)
            {
                _trayHintShown = true;
                _tray?.ShowBalloonTip(3000, "Syvenia 은 계속 실행 중입니다",
                    "작업 표시줄 오른쪽 트레이 아이콘에서 다시 열 수 있습니다.", System.Windows.Forms.ToolTipIcon.Info);
            }
        };

        CreateTray();
        StartMessageWatch();

        var watchers = new Watchers();
        watchers.Balloon += (title, text, page) =>
        {
            // Clearing _lastFrom makes a click on this balloon open the page rather than a
            // conversation.
            _lastFrom = null;
            _balloonPage = page;
            _tray?.ShowBalloonTip(6000, title, text, System.Windows.Forms.ToolTipIcon.Warning);
        };
        watchers.BackupAlert += on => _window?.SetBackupAlert(on);
        watchers.Start();

        // 문서방 편집 알림을 풍선으로 보여 줍니다
        SpaceEdit.Notice += (title, text) => Dispatcher.BeginInvoke(() =>
            _tray?.ShowBalloonTip(4000, title, text, System.Windows.Forms.ToolTipIcon.None));

        // 클라우드 폴더 알림도 풍선으로 보여 주고 폴더를 시작합니다
        Syvenia.Desktop.Cloud.CloudFolder.Instance.Notice += (title, text) => Dispatcher.BeginInvoke(() =>
            _tray?.ShowBalloonTip(5000, title, text, System.Windows.Forms.ToolTipIcon.None));
        Syvenia.Desktop.Cloud.CloudFolder.Instance.Start();

        // --tray 로 시작하면 창을 띄우지 않습니다
        if (!e.Args.Contains("--tray")) ShowWindow();
    }

    /// <summary>근무시간 월간 보고서만 파일로 쓰고 끝냅니다</summary>
    async Task WriteMonthReportAsync(string month, string path)
    {
        // Any failure leaves the exit code at 1: an unreachable service, a notice in the report, a
        // month not in yyyy-MM form, or a write error.
        int code = 1;
        try
        {
            var r = await Ipc.CallAsync("access-month", new AccessMonthArgs(month));
            var rep = r.Ok ? r.As<AccessReport>() : null;
            if (rep != null && rep.Notice == null)
            {
                string company = (await Ipc.CallAsync("company")).As<CompanyView>()?.CompanyName ?? "";
                var (logon, backup, plan) = await AccessMonthReport.ExtrasAsync(
                    DateTime.ParseExact(month, "yyyy-MM", System.Globalization.CultureInfo.InvariantCulture));
                // The report is written as UTF-8 without a byte order mark.
                File.WriteAllText(path, AccessMonthReport.Build(company,
                    DateTime.ParseExact(month, "yyyy-MM", System.Globalization.CultureInfo.InvariantCulture), rep, logon, backup, plan),
                    new System.Text.UTF8Encoding(false));
                code = 0;
            }
        }
        catch (Exception) { }
        // Passes the exit code to the process so the caller can tell whether the file was written.
        Shutdown(code);
    }

    /// <summary>창 없이 클라우드 폴더만 돌리거나, 등록을 해제하고 끝냅니다</summary>
    async Task RunCloudOnlyAsync(bool unregister)
    {
        var folder = Syvenia.Desktop.Cloud.CloudFolder.Instance;
        folder.Notice += (title, text) =>
        {
            // With no tray in this mode, notices go to a log beside the cloud root folder; any
            // failure to write that log is ignored.
            try { File.AppendAllText(Path.Combine(Path.GetDirectoryName(Syvenia.Desktop.Cloud.CloudFolder.RootPath)!, "cloud-notice.log"),
                title + " | " + text + "\n"); } catch (Exception) { }
        };
        if (unregister) { await folder.UnregisterAsync(); Shutdown(); return; }
        // Nothing here calls Shutdown after Start, so under OnExplicitShutdown the process keeps
        // running the folder.
        folder.Start();
    }

    void CreateTray()
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Syvenia 열기", null, (_, _) => ShowWindow());
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add("종료", null, (_, _) => ExitApp());

        var iconStream = GetResourceStream(new Uri("pack://application:,,,/brand.ico")).Stream;
        _tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = new System.Drawing.Icon(iconStream),
            Text = "Syvenia — 사내 문서 공유",
            ContextMenuStrip = menu,
            Visible = true
        };
        _tray.BalloonTipClicked += async (_, _) =>
        {
            ShowWindow();
            // A pending page takes priority over a conversation, and either one is cleared once used.
            // SpaceEdit and CloudFolder balloons leave both fields unchanged, so clicking one of
            // them acts on whichever field was set last.
            if (_balloonPage is { } pg) { _balloonPage = null; _window?.Show(pg); }
            else if (_lastFrom is { } from && _window is not null) { _lastFrom = null; await _window.OpenMessagesAsync(from); }
        };
        _tray.MouseClick += (_, e) =>
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left) ShowWindow();
        };
    }

    /// <summary>실행 중에 들어온 쪽지를 감지해서 트레이 풍선으로 알립니다.</summary>
    void StartMessageWatch()
    {
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        timer.Tick += async (_, _) =>
        {
            var r = await Ipc.CallAsync("messages");
            // When no MessagesView can be read from the reply, the tick ends without touching
            // either baseline.
            if (r.As<MessagesView>() is not { } view) return;

            if (view.Alert is { } a && a.Stamp > _lastAlert)
            {
                // Example: on the first poll, an alert stamped 3 hours ago is shown, while one
                // stamped 20 hours ago is only recorded, so it is not shown later either.
                bool first = _lastAlert == DateTimeOffset.MinValue && _lastUnread < 0;
                _lastAlert = a.Stamp;
                // 처음 기준을 잡을 때는 12시간 안에 들어온 필독만 보여 줍니다
                if (!first || DateTimeOffset.Now - a.Stamp < TimeSpan.FromHours(12))
                {
                    _lastFrom = a.Conversation;
                    _balloonPage = null;
                    _tray?.ShowBalloonTip(8000, "필독 · " + a.Room,
                        a.From + ": " + (a.Text.Length > 120 ? a.Text[..120] + "…" : a.Text),
                        System.Windows.Forms.ToolTipIcon.Warning);
                    // Updating the count here and returning keeps the same tick from also showing
                    // an unread balloon on top of the alert.
                    _lastUnread = view.TotalUnread;
                    return;
                }
            }

            // Fires only when the total rises, for example from 2 to 3; a drop or an unchanged
            // count shows nothing. It picks the newest incoming message among unread conversations
            // and stays silent while the main window is active.
            if (_lastUnread >= 0 && view.TotalUnread > _lastUnread)
            {
                // 안 읽은 대화 중 가장 최근 것을 알립니다
                var c = view.Conversations.Where(c => c.Unread > 0 && c.Last is { Outgoing: false })
                                          .OrderByDescending(c => c.Last!.SentAt).FirstOrDefault();
                if (c is not null && !(_window?.IsActive ?? false))
                {
                    _lastFrom = c.DeviceId;
                    _balloonPage = null;
                    // A message with empty text is previewed by its file name instead.
                    string preview = c.Last!.Text.Length > 0 ? c.Last.Text : "파일 " + c.Last.FileName;
                    _tray?.ShowBalloonTip(5000, c.UserName + "님의 쪽지",
                        preview.Length > 120 ? preview[..120] + "…" : preview,
                        System.Windows.Forms.ToolTipIcon.None);
                }
            }
            _lastUnread = view.TotalUnread;
        };
        timer.Start();
    }

    void ShowWindow()
    {
        if (_window is null) return;
        _window.Show();
        if (_window.WindowState == System.Windows.WindowState.Minimized) _window.WindowState = System.Windows.WindowState.Normal;
        // 다른 창 뒤에 숨어 있어도 이 창을 맨 앞으로
        _window.Activate();
        // Turning Topmost on and straight off lifts the window above the others without leaving it
        // pinned on top.
        _window.Topmost = true;
        _window.Topmost = false;
        _window.Focus();
    }

    // ── 관리자 권한 ──

    public static bool IsElevated
    {
        get
        {
            using var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>로그인 계정이 Administrators 에 들어 있어 권한 상승해서 들어가 볼 수 있는지</summary>
    public static bool CanElevate
    {
        get
        {
            if (IsElevated) return false;
            using var id = WindowsIdentity.GetCurrent();
            string admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Value;
            // A UAC-filtered token keeps the Administrators SID only as a deny-only claim. Finding
            // it there means the user is an administrator running without elevation.
            return id.Claims.Any(c => c.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/denyonlysid"
                                      && c.Value == admins);
        }
    }

    /// <summary>관리자 모드로 새로 시작합니다(UAC 창이 한 번 뜹니다). 기존 인스턴스는 비키고 같은 화면으로 이어집니다. 취소하면 false.</summary>
    public static bool RestartElevated(string page)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = Environment.ProcessPath!,
                Arguments = "--replace --page " + page,
                UseShellExecute = true,
                Verb = "runas"
            });
        }
        catch (System.ComponentModel.Win32Exception) { return false; }   // 사용자가 취소함

        // Exiting this instance frees the mutex, which the new copy's --replace wait needs within
        // its 15 seconds.
        if (Current is App app) app.ExitApp();
        return true;
    }

    async void ExitApp()
    {
        // 끝내기 전에 열린 문서방 편집을 모두 닫습니다
        await SpaceEdit.CloseAllAsync();
        // Set only after editing sessions have closed. The window's Closing handler then lets
        // Close go through, and hiding the tray icon first keeps it from staying visible.
        _exiting = true;
        if (_tray is not null) _tray.Visible = false;
        _window?.Close();
        Shutdown();
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        // The report and cloud-only modes never create these objects, so each may be null here.
        _tray?.Dispose();
        _showSignal?.Dispose();
        _single?.Dispose();
        base.OnExit(e);
    }
}
