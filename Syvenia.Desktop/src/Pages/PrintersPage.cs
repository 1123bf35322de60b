/*
 * Shows the printer page: RefreshAsync fetches the "printers" view over Ipc, and Apply turns its
 * jobs, other PCs' printers and local printers into row records for the XAML templates. The 30-day
 * print log comes from a separate "print-log" call, which runs again only after more than 30
 * seconds. The share radio buttons apply the returned view directly. The cancel and clear-queue
 * buttons show the reply in the notice box and then refresh. The _applying flag keeps rebuilt rows
 * from sending share requests.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Syvenia.Core;

namespace Syvenia.Desktop.Pages;

/// <summary>프린터 카드의 한 줄.</summary>
public sealed record JobRow(PrintJobView J)
{
    /// <summary>
    /// FindResource throws if the key is missing from the application resources.
    /// </summary>
    static Brush R(string k) => (Brush)Application.Current.FindResource(k);

    public string Icon => J.Outgoing ? "\uE724" : "\uE896";

    public string Title => J.Outgoing
        ? $"{J.Title} → {J.Peer} · {J.Printer}"
        : $"{J.Title} — {J.Peer}님이 보냄 → {J.Printer}";

    /// <summary>
    /// The error is appended only when it is present, so a job without one shows just the time.
    /// </summary>
    public string Sub => Ipc.When(J.At) + (J.Error is { } e ? " · " + e : "");

    /// <summary>
    /// Three known state strings map to fixed brushes, and every other state string falls to
    /// orange. The failure background is a new brush built on each read.
    /// </summary>
    public Brush StateBg => J.State switch
    {
        "완료" => R("AccentSoft"),
        "실패" => new SolidColorBrush(Color.FromRgb(0xFD, 0xEC, 0xEC)),
        "취소" => R("Hover"),
        _ => R("OrangeSoft"),
    };

    public Brush StateFg => J.State switch
    {
        "완료" => R("AccentPressed"),
        "실패" => R("Red"),
        "취소" => R("Secondary"),
        _ => R("Orange"),
    };

    public Visibility CancelVisibility => J.CanCancel ? Visibility.Visible : Visibility.Collapsed;
}

/// <summary>인쇄 기록의 한 줄.</summary>
public sealed record PrintLogRow(AccessEntry E)
{
    /// <summary>
    /// Target is parsed once per row. On failure the raw Target becomes the title, and printer,
    /// pages and result stay empty, so Pages shows nothing.
    /// </summary>
    readonly (bool ok, string title, string printer, int pages, int copies, string result) _parsed =
        PrintText.TryParse(E.Target, out var title, out var printer, out var pages, out var copies, out var result)
            ? (true, title, printer, pages, copies, result)
            : (false, E.Target, "", 0, 0, "");

    public string When => E.At.ToLocalTime().ToString("M/d HH:mm");

    public string Doc => _parsed.title;

    public string Printer => _parsed.printer;

    /// <summary>
    /// For example, pages 3 with copies 2 gives "3쪽×2", while copies 1 gives "3쪽".
    /// </summary>
    public string Pages => !_parsed.ok ? ""
        : _parsed.copies > 1 ? $"{_parsed.pages}쪽×{_parsed.copies}" : $"{_parsed.pages}쪽";

    public string Result => _parsed.result;

    /// <summary>
    /// Unparsed rows have an empty Result and fall to the Secondary brush.
    /// </summary>
    public Brush ResultFg => Result switch
    {
        "출력됨" => (Brush)Application.Current.FindResource("AccentPressed"),
        "실패" => (Brush)Application.Current.FindResource("Red"),
        _ => (Brush)Application.Current.FindResource("Secondary"),
    };

    /// <summary>Syvenia 으로 받아 출력한 것인지, 보낸 것인지, 그 PC 의 Windows 가 직접 낸 것인지.</summary>
    public string Kind => E.Action switch
    {
        "print" => $"{E.Owner}님 PC 에서 받아 출력",
        "print-send" => $"{E.Owner}님 PC 에서 보냄",
        _ => $"{E.Owner}님 PC · Windows 인쇄 로그",
    };
}

/// <summary>다른 PC 의 프린터 공유 한 줄.</summary>
public sealed record OtherRow(RemotePrinter P)
{
    // 인쇄 목록에 정말 들어갔다 — "추가하는 중" 이라고도, 없는데 있다고도 하지 않는다.
    public string Sub => $"{P.Owner}님 PC ({P.PcName})" +
        (P.LocalName is { } n ? " · 인쇄 목록에 ‘" + n + "’" : " · 인쇄 목록에 추가하는 중");

    public string State => P.Online ? "연결됨" : "꺼져 있음 — 인쇄는 켜지면 나옵니다";
}

/// <summary>내가 공유하는 프린터 한 줄.</summary>
public sealed record MineRow(LocalPrinter P)
{
    public string Name => P.Name;
    public bool NotShared => !P.Shared;

    public string Sub => (P.IsDefault ? "기본 프린터 · " : "") +
        (P.Shared ? "회사 PC 와 공유 중" : "공유하지 않음");
}

/// <summary>프린터 — 인쇄 작업, 인쇄 기록, 다른 PC 의 프린터, 내 프린터 공유.</summary>
public partial class PrintersPage : UserControl, IPage
{
    /// <summary>
    /// True only while Mine's rows are replaced. The OneWay IsChecked bindings fire Checked on the
    /// new radio buttons, and SetAsync must ignore those.
    /// </summary>
    bool _applying;
    /// <summary>
    /// Set before the log request, so a failed load also waits 30 seconds. Its default
    /// DateTime.MinValue makes the first refresh load the log.
    /// </summary>
    DateTime _logAt;

    public PrintersPage()
    {
        InitializeComponent();
    }

    /// <summary>새로 다시 불러오기 — 인쇄 기록은 30초가 넘었을 때만.</summary>
    public async Task RefreshAsync()
    {
        Apply(await Ipc.CallAsync("printers"));

        if (DateTime.Now - _logAt <= TimeSpan.FromSeconds(30)) return;
        await LoadLogAsync();
    }

    async Task LoadLogAsync()
    {
        _logAt = DateTime.Now;

        var res = await Ipc.CallAsync("print-log", "30");
        if (!res.Ok) return; // 불러오지 못하면 이 칸은 그대로 둔다

        var v = res.As<PrintLogView>();
        // Only the company-wide list passes through AccessMonthReport.PrintsOnce; the single-PC
        // list is shown as is.
        var entries = v.Company ? AccessMonthReport.PrintsOnce(v.Entries) : v.Entries;

        // At most 100 rows are shown, but the empty check below uses the full count.
        Log.ItemsSource = entries.Take(100).Select(e => new PrintLogRow(e)).ToList();
        LogTitle.Text = v.Company
            ? "인쇄 기록 · 회사 PC 모두 · 최근 30일"
            : "인쇄 기록 · 이 PC · 최근 30일";

        // When the log is empty, the server notice or a default text is shown. The missing-PC line
        // is added on its own line, so a non-empty log with missing PCs shows only that line.
        var none = entries.Count == 0 ? v.Notice ?? "최근 30일 동안 Syvenia 프린터 공유로 인쇄한 기록이 없습니다." : null;
        if (v.MissingPcs.Count > 0)
            none = (none == null ? "" : none + "\n") + "꺼져 있어 기록을 못 가져온 PC: "
                 + string.Join(", ", v.MissingPcs);

        NoLog.Text = none ?? "";
        NoLog.Visibility = none == null ? Visibility.Collapsed : Visibility.Visible;

        MarkState.Text = v.PrintMark ? "출력물 표시 켜짐 (회사 규칙)" : "";
    }

    void Apply(IpcResponse res)
    {
        // On failure only the error is shown, and all lists keep their previous rows.
        if (!res.Ok) { Notice(res.Error); return; }

        var v = res.As<PrintersView>();
        Notice(v.Notice);

        _applying = true;
        Mine.ItemsSource = v.Mine.Select(p => new MineRow(p)).ToList();
        _applying = false;

        Others.ItemsSource = v.Others.Select(p => new OtherRow(p)).ToList();
        NoOthers.Visibility = v.Others.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Newest jobs first.
        Jobs.ItemsSource = v.Jobs.OrderByDescending(j => j.At).Select(j => new JobRow(j)).ToList();
        NoJobs.Visibility = v.Jobs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    void Notice(string? text)
    {
        // A null text hides the box.
        NoticeBox.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
        NoticeText.Text = text ?? "";
    }

    async void OnShare(object sender, RoutedEventArgs e) => await SetAsync(sender, true);
    async void OnUnshare(object sender, RoutedEventArgs e) => await SetAsync(sender, false);

    async Task SetAsync(object sender, bool shared)
    {
        // A request is sent only when rows are not being rebuilt, the sender carries a MineRow,
        // and the chosen state differs from the current one, so choosing the option that is
        // already active does nothing.
        if (!_applying
            && sender is RadioButton { Tag: MineRow row }
            && row.P.Shared != shared)
        {
            Apply(await Ipc.CallAsync("set-printer-share", new SetPrinterShareArgs(row.P.Name, shared)));
        }
    }

    async void OnCancel(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: JobRow row }) return;
        // The page refreshes even when the cancel fails, so the job list shows the server's state;
        // the error is shown after it, so the refresh does not hide it.
        var res = await Ipc.CallAsync("cancel-print", row.J.Id);
        await RefreshAsync();
        if (!res.Ok) Notice(res.Error);
    }

    async void OnClear(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: MineRow row }) return;

        // Yes clears the queue and restarts the spooler, No only clears, and Cancel or closing the
        // dialog stops here.
        var go = MessageBox.Show(Window.GetWindow(this),
            $"‘{row.Name}’ 의 대기 중인 인쇄를 모두 지웁니다.\n\n" +
            "[예] 지우고 윈도우 인쇄 스풀러도 다시 시작 (계속 멈춰 있을 때)\n" +
            "[아니요] 대기 중인 인쇄만 지우기",
            "대기열 정리", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (go == MessageBoxResult.Cancel) return;

        var res = await Ipc.CallAsync("clear-print-queue",
            new ClearQueueArgs(row.Name, go == MessageBoxResult.Yes));
        // On success, the "message" property of the reply data is shown, after the refresh so that
        // the refreshed view's notice does not replace it.
        await RefreshAsync();
        Notice(res.Ok ? res.Data?.GetProperty("message").GetString() : res.Error);
    }
}
